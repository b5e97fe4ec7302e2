#region Using Directives

using System;

#endregion

namespace SolvaFen.Client
{
	/// <summary>
	/// Type of authentication required by the server
	/// </summary>
	public enum Authentications
	{
		/// <summary>No authentication</summary>
		None = 0x00,
		/// <summary>Password and public key</summary>
		Both = 0x01,
		/// <summary>Password authentication</summary>
		Password = 0x02,
		/// <summary>Secure shell key field</summary>
		PublicKey = 0x04,
		/// <summary>PKI certificate field</summary>
		Certificate = PublicKey,

	}
}
