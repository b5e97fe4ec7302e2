using App.Strings;

namespace App.Signing.Sha
{
	// PKCS#1 v1.5 signing with SHA256

	internal class Sha256Pkcs1Signature : Ciphers.ServerKeyMessage
	{
		/// <summary>
		/// Replaces the default digest prefix, hash length and hasher so the base class pads and
		/// checks 32-byte SHA-256 digests.
		/// </summary>
		public Sha256Pkcs1Signature() : base()
		{
			MessageType = StringTable.CachedText232();
			// Initialize OID and padding for SHA256
			byte[] prefix = { 0x00, 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60,
				0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01,
				0x05, 0x00, 0x04, 0x20 };
			DigestPrefix = prefix;
			PrefixLength = DigestPrefix.Length;
			HashLength = 32;
			Hasher = new System.Security.Cryptography.SHA256CryptoServiceProvider();
		}
	}
}
