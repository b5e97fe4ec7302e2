/*
 * Same setup as the P-256 variant, but with a P-384 key and SHA-384, so the hash size is 48 bytes.
 * FormatPublicKey adds its own fixed 8-byte header before the raw peer key so it can be parsed as
 * an EccPublicBlob.
 */
using System;
using System.Security.Cryptography;
using App.Data;

namespace Ciphers;

internal class EcdhP384Agreement : EcdhKeyAgreement
{
	internal EcdhP384Agreement()
	{
		Agreement = new ECDiffieHellmanCng(CngKey.Create(CngAlgorithm.ECDiffieHellmanP384));
		Agreement.KeyDerivationFunction = ECDiffieHellmanKeyDerivationFunction.Hash;
		Agreement.HashAlgorithm = CngAlgorithm.Sha384;
		Hasher = new SHA384CryptoServiceProvider();
	}

	internal override byte[] FormatPublicKey(ref byte[] publicKey)
	{
		byte[] array = new byte[publicKey.Length + 8];
		array[0] = 69;
		array[1] = 67;
		array[2] = 75;
		array[3] = 51;
		array[4] = 48;
		array[5] = 0;
		array[6] = 0;
		array[7] = 0;
		Array.Copy(publicKey, 0, array, 8, publicKey.Length);
		return array;
	}
}
