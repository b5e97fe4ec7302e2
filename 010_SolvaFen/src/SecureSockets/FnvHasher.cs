/*
 * Computes a 32-bit FNV-1a hash over a string's UTF-16 code units, and returns 0 for null.
 */
namespace SecureSockets
{
	sealed class FnvHasher
	{
		internal static uint ComputeHash(string text)
		{
			uint num = 0u;
			if (text != null)
			{
				num = 2166136261u;
				for (int i = 0; i < text.Length; i++)
				{
					num = ((uint)text[i] ^ num) * 16777619u;
				}
			}
			return num;
		}
	}
}
