/*
 * Enumerates the two SSH key kinds: RSA and DSA.
 */
using System.Security.Cryptography;
using System.Security.Permissions;

namespace SolvaFen.Security.Cryptography
{
	public enum SSHKeyTypes
	{
		/// <summary>
		/// Implicitly zero, so an unassigned SSHKeyTypes value reads as RSAKey.
		/// </summary>
		RSAKey,
		DSAKey
	}
}
