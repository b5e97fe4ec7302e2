/*
 * Sets the base agreement to a new P-256 CNG key whose derived material is a SHA-256 hash. The
 * matching SHA256 hasher's 32-byte size drives the size fields in the base class. FormatPublicKey
 * puts a fixed 8-byte header in front of the raw peer key so FromByteArray accepts it as an
 * EccPublicBlob, the reverse of the 8 bytes GetPublicKeyBytes removes.
 */
using System;
using System.Security.Cryptography;
using App.Data;

namespace Ciphers;

internal class EcdhP256Agreement : EcdhKeyAgreement
{
	internal EcdhP256Agreement()
	{
		Agreement = new ECDiffieHellmanCng(CngKey.Create(CngAlgorithm.ECDiffieHellmanP256));
		Agreement.KeyDerivationFunction = ECDiffieHellmanKeyDerivationFunction.Hash;
		Agreement.HashAlgorithm = CngAlgorithm.Sha256;
		Hasher = new SHA256CryptoServiceProvider();
	}

	internal override byte[] FormatPublicKey(ref byte[] publicKey)
	{
		byte[] array = new byte[publicKey.Length + 8];
		array[0] = 69;
		array[1] = 67;
		array[2] = 75;
		array[3] = 49;
		array[4] = 32;
		array[5] = 0;
		array[6] = 0;
		array[7] = 0;
		Array.Copy(publicKey, 0, array, 8, publicKey.Length);
		return array;
	}
}
