namespace App.Cryptography
{
	using System;
	/// <summary>
	/// FNV-1a hash of a string.
	/// </summary>
	sealed class FnvHasher
	{
		/// <summary>
		/// A null string hashes to 0; empty hashes to the offset basis 2166136261.
		/// </summary>
		internal static uint ComputeHash(String s)
		{
			uint hash = 0;
			if (s != null)
			{
				hash = 2166136261;
				for (int i = 0; i < s.Length; i++)
				{
					// uint arithmetic wraps modulo 2^32 when unchecked.
					hash = ((s[i]) ^ hash) * 16777619;
				}
			}
			return hash;
		}
	}
}
