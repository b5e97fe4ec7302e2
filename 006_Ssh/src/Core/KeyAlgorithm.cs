/*
 * Base for signature key types. Every operation defaults to failing, with false from reads and
 * verification and null from blobs and Sign, so a subclass supports only what it overrides. Name
 * stays none until a subclass sets it.
 */
using System.Security.Cryptography;
namespace Ssh.Core
{
	/// <summary>
	/// Base class for signature keys.
	/// </summary>
	internal abstract class KeyAlgorithm
	{
		internal string Name;
		internal const int SignFlagBase = 1;
		/// <summary>
		/// DssKey.Sign tests this bit to return bare r and s.
		/// </summary>
		internal const int SignFlagExtended = 2;
		internal KeyAlgorithm()
		{
			Name = "none";
		}
		internal virtual bool VerifySignature(ref byte[] data, ref byte[] signature)
		{
			return false;
		}
		internal virtual bool ReadPublicKey(ref SshBuffer buffer)
		{
			return false;
		}
		internal virtual bool ReadAgentKey(ref SshBuffer buffer)
		{
			return false;
		}
		internal virtual bool ReadPrivateKey(ref SshBuffer buffer)
		{
			return false;
		}
		internal virtual SshBuffer GetPublicBlob()
		{
			return null;
		}
		internal virtual SshBuffer GetAgentBlob()
		{
			return null;
		}
		internal virtual SshBuffer GetPrivateBlob()
		{
			return null;
		}
		internal virtual byte[] Sign(ref byte[] data, int offset, int count, int flags)
		{
			return null;
		}
	}
}
