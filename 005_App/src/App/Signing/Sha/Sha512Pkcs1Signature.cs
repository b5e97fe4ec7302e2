using App.Strings;

namespace App.Signing.Sha
{
	// PKCS#1 v1.5 signing with SHA512
	internal class Sha512Pkcs1Signature : Ciphers.ServerKeyMessage
	{
		/// <summary>
		/// Same as the SHA-256 variant but with a 64-byte digest. HashLength must equal the
		/// hasher's output size for the base class's verify loops to line up.
		/// </summary>
		public Sha512Pkcs1Signature() : base()
		{
			MessageType = StringTable.CachedText231();

			// Initialize OID and padding for SHA512
			byte[] prefix = { 0x00, 0x30, 0x51, 0x30, 0x0d, 0x06, 0x09, 0x60,
	       			0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03,
	       			0x05, 0x00, 0x04, 0x40};
			DigestPrefix = prefix;
			PrefixLength = DigestPrefix.Length;
			HashLength = 64;
			Hasher = new System.Security.Cryptography.SHA512CryptoServiceProvider();
		}
	}
}
