namespace Core
{
	//	Ed25519 signature check (RFC 8032) by BouncyCastle
	static class Ed25519Verifier
	{
		internal static bool Verify(byte[] signature, int signatureOffset, byte[] message, int messageOffset, int messageLength, byte[] publicKey, int publicKeyOffset)
		{
			return Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, signatureOffset, publicKey, publicKeyOffset, message, messageOffset, messageLength);
		}
	}
}
