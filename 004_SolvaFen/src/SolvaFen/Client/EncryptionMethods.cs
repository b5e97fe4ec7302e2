#region Using Directives


#endregion

namespace SolvaFen.Client
{
	/// <summary>
	/// Encryption algorithm to use
	/// </summary>
	public enum EncryptionMethods
	{
		/// <summary>Client decides.</summary>
		Auto = 0,
		/// <summary>DES</summary> 
		Des = 2,
		/// <summary>Triple DES</summary>
		TripleDes = 3,
		/// <summary>Blowfish</summary>
		Blowfish = 6,
		/// <summary>AES</summary>
		Aes = 7,
		/// <summary>AES 128</summary>
		Aes128 = 8,
		/// <summary>AES 192</summary>
		Aes192 = 9,
		/// <summary>AES 256</summary>
		Aes256 = 10,
		/// <summary>No encryption</summary>
		None = 11,
	};
}
