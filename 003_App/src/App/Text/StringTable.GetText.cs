/*
 * Each public getter returns the string held at its own index in the static array bar, and calls
 * DecodeAndCache with that same index and two further numbers only when the slot is null. The
 * getters share bar with the rest of the partial class and need no order among themselves. The
 * second number of each call equals the previous call's second plus third number, so the numbers
 * run on without gap or overlap.
 */
using System.Runtime.CompilerServices;

namespace App.Text
{
	internal partial class StringTable
	{
		/// <summary>
		/// The index is used both for the lookup and as DecodeAndCache's first argument, so the two
		/// must match. A non-null entry at 2534 is returned at once without the call.
		/// </summary>
		public static string GetText2534()
		{
			return StringTable.bar[2534] ?? StringTable.DecodeAndCache(2534, 18278, 39);
		}

		/// <summary>
		/// 18317 is 18278 + 39, carried on from GetText2534.
		/// </summary>
		public static string GetText2535()
		{
			return StringTable.bar[2535] ?? StringTable.DecodeAndCache(2535, 18317, 28);
		}

		public static string GetText2536()
		{
			// 18345 is 18317 + 28, and this call's third number, 3, is the smallest here.
			return StringTable.bar[2536] ?? StringTable.DecodeAndCache(2536, 18345, 3);
		}

		public static string GetText2537()
		{
			return StringTable.bar[2537] ?? StringTable.DecodeAndCache(2537, 18348, 8);
		}

		public static string GetText2538()
		{
			return StringTable.bar[2538] ?? StringTable.DecodeAndCache(2538, 18356, 8);
		}

		public static string GetText2539()
		{
			return StringTable.bar[2539] ?? StringTable.DecodeAndCache(2539, 18364, 6);
		}

		public static string GetText2540()
		{
			return StringTable.bar[2540] ?? StringTable.DecodeAndCache(2540, 18370, 6);
		}

		public static string GetText2541()
		{
			return StringTable.bar[2541] ?? StringTable.DecodeAndCache(2541, 18376, 6);
		}

		public static string GetText2542()
		{
			return StringTable.bar[2542] ?? StringTable.DecodeAndCache(2542, 18382, 5);
		}

		public static string GetText2543()
		{
			return StringTable.bar[2543] ?? StringTable.DecodeAndCache(2543, 18387, 36);
		}

		public static string GetText2544()
		{
			return StringTable.bar[2544] ?? StringTable.DecodeAndCache(2544, 18423, 29);
		}

		public static string GetText2545()
		{
			return StringTable.bar[2545] ?? StringTable.DecodeAndCache(2545, 18452, 39);
		}

		public static string GetText2546()
		{
			return StringTable.bar[2546] ?? StringTable.DecodeAndCache(2546, 18491, 10);
		}

		public static string GetText2547()
		{
			return StringTable.bar[2547] ?? StringTable.DecodeAndCache(2547, 18501, 10);
		}

		public static string GetText2548()
		{
			return StringTable.bar[2548] ?? StringTable.DecodeAndCache(2548, 18511, 10);
		}

		public static string GetText2549()
		{
			return StringTable.bar[2549] ?? StringTable.DecodeAndCache(2549, 18521, 9);
		}

		public static string GetText2550()
		{
			return StringTable.bar[2550] ?? StringTable.DecodeAndCache(2550, 18530, 22);
		}

		public static string GetText2551()
		{
			return StringTable.bar[2551] ?? StringTable.DecodeAndCache(2551, 18552, 22);
		}

		public static string GetText2552()
		{
			return StringTable.bar[2552] ?? StringTable.DecodeAndCache(2552, 18574, 22);
		}

		public static string GetText2553()
		{
			return StringTable.bar[2553] ?? StringTable.DecodeAndCache(2553, 18596, 9);
		}

		/// <summary>
		/// 18605 is 18596 + 9 from GetText2553, and 2554 is the highest index these getters read.
		/// </summary>
		public static string GetText2554()
		{
			return StringTable.bar[2554] ?? StringTable.DecodeAndCache(2554, 18605, 9);
		}
	}
}
