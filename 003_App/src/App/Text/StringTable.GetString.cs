/*
 * Holds 353 static getters, GetString2181 through GetString2533, and each one returns the entry in
 * the matching slot of the shared static array bar. When that slot is null, the getter returns
 * whatever DecodeAndCache gives back for three integers: the slot number, a start and a length.
 * The array bar and the helper DecodeAndCache are declared in another part of the partial
 * StringTable class, and they are the only state these getters share. Each call's start plus its
 * length equals the next getter's start, so the runs cover positions 10083 up to 18278 in order,
 * with no gaps and no overlaps. No getter needs another to have run first.
 */
namespace App.Text
{
	internal partial class StringTable
	{
		/// <summary>
		/// Every member here is static, so callers need no StringTable instance. Because the class
		/// is internal, public on these getters still limits them to the same assembly and any
		/// assembly it grants internal access to. Reading bar[2181] needs bar to be non-null and
		/// longer than 2181. Otherwise the array access throws before DecodeAndCache is reached.
		/// </summary>
		public static string GetString2181()
		{
			// The ?? operator reads bar[2181] once. A non-null entry is returned unchanged and the
			// helper is skipped, so once a slot holds a value, later calls cost one array read. On
			// null, DecodeAndCache gets 2181, 10083 and 4, and its result is returned as is. This
			// line writes nothing to bar, so filling the slot is left to the helper.
			return StringTable.bar[2181] ?? StringTable.DecodeAndCache(2181, 10083, 4);
		}

		public static string GetString2182()
		{
			// The start 10087 is 10083 + 4 from GetString2181. Every start in this part is the
			// previous start plus the previous length. Lengthening any one entry therefore means
			// moving the start of every later getter by the same amount.
			return StringTable.bar[2182] ?? StringTable.DecodeAndCache(2182, 10087, 4);
		}

		public static string GetString2183()
		{
			return StringTable.bar[2183] ?? StringTable.DecodeAndCache(2183, 10091, 4);
		}

		public static string GetString2184()
		{
			// Slots 2181 to 2186 all use length 4, so their starts step 10083, 10087, 10091,
			// 10095, 10099, 10103. The run of GetString2186 ends at 10107, where GetString2187
			// starts.
			return StringTable.bar[2184] ?? StringTable.DecodeAndCache(2184, 10095, 4);
		}

		public static string GetString2185()
		{
			return StringTable.bar[2185] ?? StringTable.DecodeAndCache(2185, 10099, 4);
		}

		public static string GetString2186()
		{
			return StringTable.bar[2186] ?? StringTable.DecodeAndCache(2186, 10103, 4);
		}

		public static string GetString2187()
		{
			// Length 23 breaks the run of fours. 10107 + 23 = 10130, exactly where GetString2188
			// begins, so this getter's run takes positions 10107 through 10129.
			return StringTable.bar[2187] ?? StringTable.DecodeAndCache(2187, 10107, 23);
		}

		public static string GetString2188()
		{
			return StringTable.bar[2188] ?? StringTable.DecodeAndCache(2188, 10130, 4);
		}

		public static string GetString2189()
		{
			// The slot read and the first argument are both 2189, as in every getter in this part.
			// If the two ever differed, the null test would look at one slot while the helper was
			// told about another.
			return StringTable.bar[2189] ?? StringTable.DecodeAndCache(2189, 10134, 33);
		}

		public static string GetString2190()
		{
			// Nothing between the null test and the helper call takes a lock. Two threads that
			// both find bar[2190] null can each call DecodeAndCache(2190, 10167, 31). Any promise
			// of a single call per slot would have to come from the helper.
			return StringTable.bar[2190] ?? StringTable.DecodeAndCache(2190, 10167, 31);
		}

		public static string GetString2191()
		{
			return StringTable.bar[2191] ?? StringTable.DecodeAndCache(2191, 10198, 23);
		}

		public static string GetString2192()
		{
			return StringTable.bar[2192] ?? StringTable.DecodeAndCache(2192, 10221, 38);
		}

		public static string GetString2193()
		{
			return StringTable.bar[2193] ?? StringTable.DecodeAndCache(2193, 10259, 11);
		}

		public static string GetString2194()
		{
			// GetString2194 and GetString2195 each take 2: 10270 + 2 = 10272 and 10272 + 2 =
			// 10274. These two short neighbours share no position, and GetString2196 begins at
			// 10274.
			return StringTable.bar[2194] ?? StringTable.DecodeAndCache(2194, 10270, 2);
		}

		public static string GetString2195()
		{
			return StringTable.bar[2195] ?? StringTable.DecodeAndCache(2195, 10272, 2);
		}

		public static string GetString2196()
		{
			return StringTable.bar[2196] ?? StringTable.DecodeAndCache(2196, 10274, 9);
		}

		public static string GetString2197()
		{
			return StringTable.bar[2197] ?? StringTable.DecodeAndCache(2197, 10283, 2);
		}

		public static string GetString2198()
		{
			return StringTable.bar[2198] ?? StringTable.DecodeAndCache(2198, 10285, 10);
		}

		public static string GetString2199()
		{
			// Length 3 here: 10295 + 3 = 10298, the start passed by GetString2200. An odd length
			// leaves the chain intact because each start only needs to equal the previous start
			// plus length.
			return StringTable.bar[2199] ?? StringTable.DecodeAndCache(2199, 10295, 3);
		}

		public static string GetString2200()
		{
			// 10298 + 39 = 10337 hands over to GetString2201. A maintainer inserting a new getter
			// between these two must either give it length 0 at 10337 or shift 10337 and every
			// start after it.
			return StringTable.bar[2200] ?? StringTable.DecodeAndCache(2200, 10298, 39);
		}

		public static string GetString2201()
		{
			return StringTable.bar[2201] ?? StringTable.DecodeAndCache(2201, 10337, 35);
		}

		public static string GetString2202()
		{
			return StringTable.bar[2202] ?? StringTable.DecodeAndCache(2202, 10372, 34);
		}

		public static string GetString2203()
		{
			return StringTable.bar[2203] ?? StringTable.DecodeAndCache(2203, 10406, 30);
		}

		public static string GetString2204()
		{
			return StringTable.bar[2204] ?? StringTable.DecodeAndCache(2204, 10436, 28);
		}

		public static string GetString2205()
		{
			// 10464 + 24 = 10488, where GetString2206 starts. The length here is a count of
			// positions from the start, not an end position, so the last position this getter
			// covers is 10487.
			return StringTable.bar[2205] ?? StringTable.DecodeAndCache(2205, 10464, 24);
		}

		public static string GetString2206()
		{
			return StringTable.bar[2206] ?? StringTable.DecodeAndCache(2206, 10488, 32);
		}

		public static string GetString2207()
		{
			return StringTable.bar[2207] ?? StringTable.DecodeAndCache(2207, 10520, 26);
		}

		public static string GetString2208()
		{
			return StringTable.bar[2208] ?? StringTable.DecodeAndCache(2208, 10546, 19);
		}

		public static string GetString2209()
		{
			return StringTable.bar[2209] ?? StringTable.DecodeAndCache(2209, 10565, 22);
		}

		public static string GetString2210()
		{
			// Slot 2210 covers 10587 through 10601, since 10587 + 15 = 10602. GetString2211 begins
			// exactly there with length 20.
			return StringTable.bar[2210] ?? StringTable.DecodeAndCache(2210, 10587, 15);
		}

		public static string GetString2211()
		{
			return StringTable.bar[2211] ?? StringTable.DecodeAndCache(2211, 10602, 20);
		}

		public static string GetString2212()
		{
			return StringTable.bar[2212] ?? StringTable.DecodeAndCache(2212, 10622, 27);
		}

		public static string GetString2213()
		{
			return StringTable.bar[2213] ?? StringTable.DecodeAndCache(2213, 10649, 21);
		}

		public static string GetString2214()
		{
			return StringTable.bar[2214] ?? StringTable.DecodeAndCache(2214, 10670, 18);
		}

		public static string GetString2215()
		{
			return StringTable.bar[2215] ?? StringTable.DecodeAndCache(2215, 10688, 28);
		}

		public static string GetString2216()
		{
			return StringTable.bar[2216] ?? StringTable.DecodeAndCache(2216, 10716, 35);
		}

		public static string GetString2217()
		{
			return StringTable.bar[2217] ?? StringTable.DecodeAndCache(2217, 10751, 25);
		}

		public static string GetString2218()
		{
			// GetString2218 and GetString2219 both take 10 but start at 10776 and 10786. Equal
			// lengths do not make their starts interchangeable: swapping them would hand each
			// getter the other's run.
			return StringTable.bar[2218] ?? StringTable.DecodeAndCache(2218, 10776, 10);
		}

		public static string GetString2219()
		{
			return StringTable.bar[2219] ?? StringTable.DecodeAndCache(2219, 10786, 10);
		}

		public static string GetString2220()
		{
			// 10796 + 12 = 10808. With GetString2221 at length 10 the chain reaches 10818, and
			// GetString2222 picks it up from there.
			return StringTable.bar[2220] ?? StringTable.DecodeAndCache(2220, 10796, 12);
		}

		public static string GetString2221()
		{
			return StringTable.bar[2221] ?? StringTable.DecodeAndCache(2221, 10808, 10);
		}

		public static string GetString2222()
		{
			return StringTable.bar[2222] ?? StringTable.DecodeAndCache(2222, 10818, 19);
		}

		public static string GetString2223()
		{
			return StringTable.bar[2223] ?? StringTable.DecodeAndCache(2223, 10837, 12);
		}

		public static string GetString2224()
		{
			return StringTable.bar[2224] ?? StringTable.DecodeAndCache(2224, 10849, 20);
		}

		public static string GetString2225()
		{
			return StringTable.bar[2225] ?? StringTable.DecodeAndCache(2225, 10869, 14);
		}

		public static string GetString2226()
		{
			// Length 5 from 10883 ends the run at 10888. That is where GetString2227 starts, and
			// 2227 and 2228 then take 25 each to reach 10938.
			return StringTable.bar[2226] ?? StringTable.DecodeAndCache(2226, 10883, 5);
		}

		public static string GetString2227()
		{
			return StringTable.bar[2227] ?? StringTable.DecodeAndCache(2227, 10888, 25);
		}

		public static string GetString2228()
		{
			return StringTable.bar[2228] ?? StringTable.DecodeAndCache(2228, 10913, 25);
		}

		public static string GetString2229()
		{
			// 10938 + 49 = 10987, the start of GetString2230. A longer length here would overlap
			// the run of GetString2230 unless every later start moved too.
			return StringTable.bar[2229] ?? StringTable.DecodeAndCache(2229, 10938, 49);
		}

		public static string GetString2230()
		{
			return StringTable.bar[2230] ?? StringTable.DecodeAndCache(2230, 10987, 10);
		}

		public static string GetString2231()
		{
			return StringTable.bar[2231] ?? StringTable.DecodeAndCache(2231, 10997, 10);
		}

		public static string GetString2232()
		{
			// 11007 + 13 = 11020. After it, slots 2233 and 2234 take 5 each and slots 2235 and
			// 2236 take 4 each, so the chain steps 11020, 11025, 11030, 11034, 11038.
			return StringTable.bar[2232] ?? StringTable.DecodeAndCache(2232, 11007, 13);
		}

		public static string GetString2233()
		{
			return StringTable.bar[2233] ?? StringTable.DecodeAndCache(2233, 11020, 5);
		}

		public static string GetString2234()
		{
			return StringTable.bar[2234] ?? StringTable.DecodeAndCache(2234, 11025, 5);
		}

		public static string GetString2235()
		{
			return StringTable.bar[2235] ?? StringTable.DecodeAndCache(2235, 11030, 4);
		}

		public static string GetString2236()
		{
			return StringTable.bar[2236] ?? StringTable.DecodeAndCache(2236, 11034, 4);
		}

		public static string GetString2237()
		{
			return StringTable.bar[2237] ?? StringTable.DecodeAndCache(2237, 11038, 5);
		}

		public static string GetString2238()
		{
			return StringTable.bar[2238] ?? StringTable.DecodeAndCache(2238, 11043, 5);
		}

		public static string GetString2239()
		{
			// At 50 positions this run goes from 11048 to 11097. GetString2240 therefore starts at
			// 11098.
			return StringTable.bar[2239] ?? StringTable.DecodeAndCache(2239, 11048, 50);
		}

		public static string GetString2240()
		{
			return StringTable.bar[2240] ?? StringTable.DecodeAndCache(2240, 11098, 4);
		}

		public static string GetString2241()
		{
			return StringTable.bar[2241] ?? StringTable.DecodeAndCache(2241, 11102, 4);
		}

		public static string GetString2242()
		{
			return StringTable.bar[2242] ?? StringTable.DecodeAndCache(2242, 11106, 5);
		}

		public static string GetString2243()
		{
			return StringTable.bar[2243] ?? StringTable.DecodeAndCache(2243, 11111, 2);
		}

		public static string GetString2244()
		{
			// A length of 1 still moves the chain by one: 11113 + 1 = 11114, where GetString2245
			// begins. Slot 2244 is the first single-position entry in this part.
			return StringTable.bar[2244] ?? StringTable.DecodeAndCache(2244, 11113, 1);
		}

		public static string GetString2245()
		{
			return StringTable.bar[2245] ?? StringTable.DecodeAndCache(2245, 11114, 11);
		}

		public static string GetString2246()
		{
			return StringTable.bar[2246] ?? StringTable.DecodeAndCache(2246, 11125, 4);
		}

		public static string GetString2247()
		{
			return StringTable.bar[2247] ?? StringTable.DecodeAndCache(2247, 11129, 5);
		}

		public static string GetString2248()
		{
			return StringTable.bar[2248] ?? StringTable.DecodeAndCache(2248, 11134, 5);
		}

		public static string GetString2249()
		{
			return StringTable.bar[2249] ?? StringTable.DecodeAndCache(2249, 11139, 14);
		}

		public static string GetString2250()
		{
			return StringTable.bar[2250] ?? StringTable.DecodeAndCache(2250, 11153, 11);
		}

		public static string GetString2251()
		{
			return StringTable.bar[2251] ?? StringTable.DecodeAndCache(2251, 11164, 5);
		}

		public static string GetString2252()
		{
			// 11169 + 36 = 11205. The next four getters, slots 2253 to 2256, take 4 each and reach
			// 11221, where GetString2257 starts with length 27.
			return StringTable.bar[2252] ?? StringTable.DecodeAndCache(2252, 11169, 36);
		}

		public static string GetString2253()
		{
			return StringTable.bar[2253] ?? StringTable.DecodeAndCache(2253, 11205, 4);
		}

		public static string GetString2254()
		{
			return StringTable.bar[2254] ?? StringTable.DecodeAndCache(2254, 11209, 4);
		}

		public static string GetString2255()
		{
			return StringTable.bar[2255] ?? StringTable.DecodeAndCache(2255, 11213, 4);
		}

		public static string GetString2256()
		{
			return StringTable.bar[2256] ?? StringTable.DecodeAndCache(2256, 11217, 4);
		}

		public static string GetString2257()
		{
			return StringTable.bar[2257] ?? StringTable.DecodeAndCache(2257, 11221, 27);
		}

		public static string GetString2258()
		{
			return StringTable.bar[2258] ?? StringTable.DecodeAndCache(2258, 11248, 4);
		}

		public static string GetString2259()
		{
			return StringTable.bar[2259] ?? StringTable.DecodeAndCache(2259, 11252, 4);
		}

		public static string GetString2260()
		{
			// At 109 this run is longer than any before it in this part. 11256 + 109 = 11365 hands
			// over to GetString2261.
			return StringTable.bar[2260] ?? StringTable.DecodeAndCache(2260, 11256, 109);
		}

		public static string GetString2261()
		{
			return StringTable.bar[2261] ?? StringTable.DecodeAndCache(2261, 11365, 8);
		}

		public static string GetString2262()
		{
			return StringTable.bar[2262] ?? StringTable.DecodeAndCache(2262, 11373, 4);
		}

		public static string GetString2263()
		{
			return StringTable.bar[2263] ?? StringTable.DecodeAndCache(2263, 11377, 28);
		}

		public static string GetString2264()
		{
			return StringTable.bar[2264] ?? StringTable.DecodeAndCache(2264, 11405, 5);
		}

		public static string GetString2265()
		{
			// From 11410, the lengths 4, 5, 5, 5, 5 for slots 2265 to 2269 give starts 11410,
			// 11414, 11419, 11424, 11429, and the run of slot 2269 ends at 11434.
			return StringTable.bar[2265] ?? StringTable.DecodeAndCache(2265, 11410, 4);
		}

		public static string GetString2266()
		{
			return StringTable.bar[2266] ?? StringTable.DecodeAndCache(2266, 11414, 5);
		}

		public static string GetString2267()
		{
			return StringTable.bar[2267] ?? StringTable.DecodeAndCache(2267, 11419, 5);
		}

		public static string GetString2268()
		{
			return StringTable.bar[2268] ?? StringTable.DecodeAndCache(2268, 11424, 5);
		}

		public static string GetString2269()
		{
			return StringTable.bar[2269] ?? StringTable.DecodeAndCache(2269, 11429, 5);
		}

		public static string GetString2270()
		{
			// Slot 2270 takes a single position, 11434, so GetString2271 starts at 11435 and runs
			// 48 positions to 11482.
			return StringTable.bar[2270] ?? StringTable.DecodeAndCache(2270, 11434, 1);
		}

		public static string GetString2271()
		{
			return StringTable.bar[2271] ?? StringTable.DecodeAndCache(2271, 11435, 48);
		}

		public static string GetString2272()
		{
			return StringTable.bar[2272] ?? StringTable.DecodeAndCache(2272, 11483, 4);
		}

		public static string GetString2273()
		{
			return StringTable.bar[2273] ?? StringTable.DecodeAndCache(2273, 11487, 5);
		}

		public static string GetString2274()
		{
			return StringTable.bar[2274] ?? StringTable.DecodeAndCache(2274, 11492, 4);
		}

		public static string GetString2275()
		{
			// Length 6 breaks a run of fours: 11496 + 6 = 11502. Slots 2276 to 2278 then take 4
			// each and reach 11514, where GetString2279 again takes 6.
			return StringTable.bar[2275] ?? StringTable.DecodeAndCache(2275, 11496, 6);
		}

		public static string GetString2276()
		{
			return StringTable.bar[2276] ?? StringTable.DecodeAndCache(2276, 11502, 4);
		}

		public static string GetString2277()
		{
			return StringTable.bar[2277] ?? StringTable.DecodeAndCache(2277, 11506, 4);
		}

		public static string GetString2278()
		{
			return StringTable.bar[2278] ?? StringTable.DecodeAndCache(2278, 11510, 4);
		}

		public static string GetString2279()
		{
			return StringTable.bar[2279] ?? StringTable.DecodeAndCache(2279, 11514, 6);
		}

		public static string GetString2280()
		{
			return StringTable.bar[2280] ?? StringTable.DecodeAndCache(2280, 11520, 18);
		}

		public static string GetString2281()
		{
			return StringTable.bar[2281] ?? StringTable.DecodeAndCache(2281, 11538, 12);
		}

		public static string GetString2282()
		{
			// 11550 + 3 = 11553. If this getter's length changed, GetString2283 and every later
			// getter down to GetString2533 would need new starts.
			return StringTable.bar[2282] ?? StringTable.DecodeAndCache(2282, 11550, 3);
		}

		public static string GetString2283()
		{
			return StringTable.bar[2283] ?? StringTable.DecodeAndCache(2283, 11553, 21);
		}

		public static string GetString2284()
		{
			return StringTable.bar[2284] ?? StringTable.DecodeAndCache(2284, 11574, 18);
		}

		public static string GetString2285()
		{
			return StringTable.bar[2285] ?? StringTable.DecodeAndCache(2285, 11592, 22);
		}

		public static string GetString2286()
		{
			// 11614 + 40 = 11654, where GetString2287 starts. Nothing here checks that the length
			// fits whatever the helper reads from, so that rule is kept only by the numbers
			// themselves.
			return StringTable.bar[2286] ?? StringTable.DecodeAndCache(2286, 11614, 40);
		}

		public static string GetString2287()
		{
			return StringTable.bar[2287] ?? StringTable.DecodeAndCache(2287, 11654, 25);
		}

		public static string GetString2288()
		{
			return StringTable.bar[2288] ?? StringTable.DecodeAndCache(2288, 11679, 27);
		}

		public static string GetString2289()
		{
			return StringTable.bar[2289] ?? StringTable.DecodeAndCache(2289, 11706, 12);
		}

		public static string GetString2290()
		{
			return StringTable.bar[2290] ?? StringTable.DecodeAndCache(2290, 11718, 10);
		}

		public static string GetString2291()
		{
			return StringTable.bar[2291] ?? StringTable.DecodeAndCache(2291, 11728, 28);
		}

		public static string GetString2292()
		{
			return StringTable.bar[2292] ?? StringTable.DecodeAndCache(2292, 11756, 30);
		}

		public static string GetString2293()
		{
			return StringTable.bar[2293] ?? StringTable.DecodeAndCache(2293, 11786, 24);
		}

		public static string GetString2294()
		{
			return StringTable.bar[2294] ?? StringTable.DecodeAndCache(2294, 11810, 25);
		}

		public static string GetString2295()
		{
			return StringTable.bar[2295] ?? StringTable.DecodeAndCache(2295, 11835, 21);
		}

		public static string GetString2296()
		{
			// A length of 4 from 11856 ends at 11860, and GetString2297 continues with 17. Short
			// and long entries alternate freely, because only the running sum matters.
			return StringTable.bar[2296] ?? StringTable.DecodeAndCache(2296, 11856, 4);
		}

		public static string GetString2297()
		{
			return StringTable.bar[2297] ?? StringTable.DecodeAndCache(2297, 11860, 17);
		}

		public static string GetString2298()
		{
			return StringTable.bar[2298] ?? StringTable.DecodeAndCache(2298, 11877, 21);
		}

		public static string GetString2299()
		{
			return StringTable.bar[2299] ?? StringTable.DecodeAndCache(2299, 11898, 24);
		}

		public static string GetString2300()
		{
			// 11922 + 24 = 11946. Slots 2299 and 2300 share length 24 but cover 11898 to 11921 and
			// 11922 to 11945, two runs that touch without overlapping.
			return StringTable.bar[2300] ?? StringTable.DecodeAndCache(2300, 11922, 24);
		}

		public static string GetString2301()
		{
			return StringTable.bar[2301] ?? StringTable.DecodeAndCache(2301, 11946, 38);
		}

		public static string GetString2302()
		{
			return StringTable.bar[2302] ?? StringTable.DecodeAndCache(2302, 11984, 5);
		}

		public static string GetString2303()
		{
			return StringTable.bar[2303] ?? StringTable.DecodeAndCache(2303, 11989, 34);
		}

		public static string GetString2304()
		{
			return StringTable.bar[2304] ?? StringTable.DecodeAndCache(2304, 12023, 18);
		}

		public static string GetString2305()
		{
			return StringTable.bar[2305] ?? StringTable.DecodeAndCache(2305, 12041, 6);
		}

		public static string GetString2306()
		{
			return StringTable.bar[2306] ?? StringTable.DecodeAndCache(2306, 12047, 33);
		}

		public static string GetString2307()
		{
			// 12080 + 73 = 12153, the start used by GetString2308. The 73-position run of slot
			// 2307 is the second longest so far in this part, after slot 2260.
			return StringTable.bar[2307] ?? StringTable.DecodeAndCache(2307, 12080, 73);
		}

		public static string GetString2308()
		{
			return StringTable.bar[2308] ?? StringTable.DecodeAndCache(2308, 12153, 23);
		}

		public static string GetString2309()
		{
			return StringTable.bar[2309] ?? StringTable.DecodeAndCache(2309, 12176, 54);
		}

		public static string GetString2310()
		{
			// From 12230, length 8 reaches 12238 for GetString2311. The same slot-start-length
			// pattern holds, so adding a getter for an unused slot needs both a free index in bar
			// and an unused run.
			return StringTable.bar[2310] ?? StringTable.DecodeAndCache(2310, 12230, 8);
		}

		public static string GetString2311()
		{
			return StringTable.bar[2311] ?? StringTable.DecodeAndCache(2311, 12238, 22);
		}

		public static string GetString2312()
		{
			return StringTable.bar[2312] ?? StringTable.DecodeAndCache(2312, 12260, 28);
		}

		public static string GetString2313()
		{
			return StringTable.bar[2313] ?? StringTable.DecodeAndCache(2313, 12288, 23);
		}

		public static string GetString2314()
		{
			return StringTable.bar[2314] ?? StringTable.DecodeAndCache(2314, 12311, 29);
		}

		public static string GetString2315()
		{
			return StringTable.bar[2315] ?? StringTable.DecodeAndCache(2315, 12340, 32);
		}

		public static string GetString2316()
		{
			return StringTable.bar[2316] ?? StringTable.DecodeAndCache(2316, 12372, 26);
		}

		public static string GetString2317()
		{
			return StringTable.bar[2317] ?? StringTable.DecodeAndCache(2317, 12398, 44);
		}

		public static string GetString2318()
		{
			return StringTable.bar[2318] ?? StringTable.DecodeAndCache(2318, 12442, 34);
		}

		public static string GetString2319()
		{
			return StringTable.bar[2319] ?? StringTable.DecodeAndCache(2319, 12476, 32);
		}

		public static string GetString2320()
		{
			return StringTable.bar[2320] ?? StringTable.DecodeAndCache(2320, 12508, 29);
		}

		public static string GetString2321()
		{
			return StringTable.bar[2321] ?? StringTable.DecodeAndCache(2321, 12537, 35);
		}

		public static string GetString2322()
		{
			// 12572 + 69 = 12641. Two getters later, slot 2325 takes 78 from 12703 and ends at
			// 12781, where GetString2326 begins.
			return StringTable.bar[2322] ?? StringTable.DecodeAndCache(2322, 12572, 69);
		}

		public static string GetString2323()
		{
			return StringTable.bar[2323] ?? StringTable.DecodeAndCache(2323, 12641, 30);
		}

		public static string GetString2324()
		{
			return StringTable.bar[2324] ?? StringTable.DecodeAndCache(2324, 12671, 32);
		}

		public static string GetString2325()
		{
			return StringTable.bar[2325] ?? StringTable.DecodeAndCache(2325, 12703, 78);
		}

		public static string GetString2326()
		{
			return StringTable.bar[2326] ?? StringTable.DecodeAndCache(2326, 12781, 37);
		}

		public static string GetString2327()
		{
			return StringTable.bar[2327] ?? StringTable.DecodeAndCache(2327, 12818, 16);
		}

		public static string GetString2328()
		{
			return StringTable.bar[2328] ?? StringTable.DecodeAndCache(2328, 12834, 22);
		}

		public static string GetString2329()
		{
			return StringTable.bar[2329] ?? StringTable.DecodeAndCache(2329, 12856, 10);
		}

		public static string GetString2330()
		{
			return StringTable.bar[2330] ?? StringTable.DecodeAndCache(2330, 12866, 7);
		}

		public static string GetString2331()
		{
			// Slot 2331 covers 12873 to 12876. Slots 2337 to 2341 later alternate between 5 and 4
			// in the same way, from 12940 to 12963.
			return StringTable.bar[2331] ?? StringTable.DecodeAndCache(2331, 12873, 4);
		}

		public static string GetString2332()
		{
			return StringTable.bar[2332] ?? StringTable.DecodeAndCache(2332, 12877, 8);
		}

		public static string GetString2333()
		{
			return StringTable.bar[2333] ?? StringTable.DecodeAndCache(2333, 12885, 14);
		}

		public static string GetString2334()
		{
			return StringTable.bar[2334] ?? StringTable.DecodeAndCache(2334, 12899, 17);
		}

		public static string GetString2335()
		{
			return StringTable.bar[2335] ?? StringTable.DecodeAndCache(2335, 12916, 16);
		}

		public static string GetString2336()
		{
			return StringTable.bar[2336] ?? StringTable.DecodeAndCache(2336, 12932, 8);
		}

		public static string GetString2337()
		{
			return StringTable.bar[2337] ?? StringTable.DecodeAndCache(2337, 12940, 5);
		}

		public static string GetString2338()
		{
			return StringTable.bar[2338] ?? StringTable.DecodeAndCache(2338, 12945, 4);
		}

		public static string GetString2339()
		{
			return StringTable.bar[2339] ?? StringTable.DecodeAndCache(2339, 12949, 5);
		}

		public static string GetString2340()
		{
			return StringTable.bar[2340] ?? StringTable.DecodeAndCache(2340, 12954, 5);
		}

		public static string GetString2341()
		{
			return StringTable.bar[2341] ?? StringTable.DecodeAndCache(2341, 12959, 4);
		}

		public static string GetString2342()
		{
			return StringTable.bar[2342] ?? StringTable.DecodeAndCache(2342, 12963, 41);
		}

		public static string GetString2343()
		{
			return StringTable.bar[2343] ?? StringTable.DecodeAndCache(2343, 13004, 24);
		}

		public static string GetString2344()
		{
			// 13028 + 65 = 13093. GetString2345 takes 4 up to 13097, and GetString2346 then takes
			// 144 and ends at 13241.
			return StringTable.bar[2344] ?? StringTable.DecodeAndCache(2344, 13028, 65);
		}

		public static string GetString2345()
		{
			return StringTable.bar[2345] ?? StringTable.DecodeAndCache(2345, 13093, 4);
		}

		public static string GetString2346()
		{
			return StringTable.bar[2346] ?? StringTable.DecodeAndCache(2346, 13097, 144);
		}

		public static string GetString2347()
		{
			return StringTable.bar[2347] ?? StringTable.DecodeAndCache(2347, 13241, 45);
		}

		public static string GetString2348()
		{
			return StringTable.bar[2348] ?? StringTable.DecodeAndCache(2348, 13286, 17);
		}

		public static string GetString2349()
		{
			// Length 2 from 13303 and, for slot 2351, length 1 from 13320 are among the smallest
			// runs here. Both still advance the chain exactly by their length.
			return StringTable.bar[2349] ?? StringTable.DecodeAndCache(2349, 13303, 2);
		}

		public static string GetString2350()
		{
			return StringTable.bar[2350] ?? StringTable.DecodeAndCache(2350, 13305, 15);
		}

		public static string GetString2351()
		{
			return StringTable.bar[2351] ?? StringTable.DecodeAndCache(2351, 13320, 1);
		}

		public static string GetString2352()
		{
			return StringTable.bar[2352] ?? StringTable.DecodeAndCache(2352, 13321, 14);
		}

		public static string GetString2353()
		{
			return StringTable.bar[2353] ?? StringTable.DecodeAndCache(2353, 13335, 14);
		}

		public static string GetString2354()
		{
			return StringTable.bar[2354] ?? StringTable.DecodeAndCache(2354, 13349, 21);
		}

		public static string GetString2355()
		{
			return StringTable.bar[2355] ?? StringTable.DecodeAndCache(2355, 13370, 11);
		}

		public static string GetString2356()
		{
			return StringTable.bar[2356] ?? StringTable.DecodeAndCache(2356, 13381, 15);
		}

		public static string GetString2357()
		{
			return StringTable.bar[2357] ?? StringTable.DecodeAndCache(2357, 13396, 30);
		}

		public static string GetString2358()
		{
			// 264 is the longest length in this part: 13426 + 264 = 13690, where GetString2359
			// starts. GetString2359 then takes 113 and reaches 13803.
			return StringTable.bar[2358] ?? StringTable.DecodeAndCache(2358, 13426, 264);
		}

		public static string GetString2359()
		{
			return StringTable.bar[2359] ?? StringTable.DecodeAndCache(2359, 13690, 113);
		}

		public static string GetString2360()
		{
			return StringTable.bar[2360] ?? StringTable.DecodeAndCache(2360, 13803, 12);
		}

		public static string GetString2361()
		{
			return StringTable.bar[2361] ?? StringTable.DecodeAndCache(2361, 13815, 12);
		}

		public static string GetString2362()
		{
			return StringTable.bar[2362] ?? StringTable.DecodeAndCache(2362, 13827, 11);
		}

		public static string GetString2363()
		{
			return StringTable.bar[2363] ?? StringTable.DecodeAndCache(2363, 13838, 19);
		}

		public static string GetString2364()
		{
			return StringTable.bar[2364] ?? StringTable.DecodeAndCache(2364, 13857, 19);
		}

		public static string GetString2365()
		{
			// Slots 2363 to 2365 each take 19 from 13838, so their starts step 13838, 13857,
			// 13876. Their chain ends at 13895, where GetString2366 begins.
			return StringTable.bar[2365] ?? StringTable.DecodeAndCache(2365, 13876, 19);
		}

		public static string GetString2366()
		{
			return StringTable.bar[2366] ?? StringTable.DecodeAndCache(2366, 13895, 41);
		}

		public static string GetString2367()
		{
			return StringTable.bar[2367] ?? StringTable.DecodeAndCache(2367, 13936, 12);
		}

		public static string GetString2368()
		{
			return StringTable.bar[2368] ?? StringTable.DecodeAndCache(2368, 13948, 8);
		}

		public static string GetString2369()
		{
			return StringTable.bar[2369] ?? StringTable.DecodeAndCache(2369, 13956, 44);
		}

		public static string GetString2370()
		{
			// Slots 2369 and 2370 take 44 each: 13956 + 44 = 14000 and 14000 + 44 = 14044.
			// GetString2371 then takes 72 and ends at 14116.
			return StringTable.bar[2370] ?? StringTable.DecodeAndCache(2370, 14000, 44);
		}

		public static string GetString2371()
		{
			return StringTable.bar[2371] ?? StringTable.DecodeAndCache(2371, 14044, 72);
		}

		public static string GetString2372()
		{
			return StringTable.bar[2372] ?? StringTable.DecodeAndCache(2372, 14116, 162);
		}

		public static string GetString2373()
		{
			// Three long runs come in a row: 14116 + 162 = 14278 for slot 2372, 14278 + 184 =
			// 14462 for this one, and 14462 + 145 = 14607 for slot 2374.
			return StringTable.bar[2373] ?? StringTable.DecodeAndCache(2373, 14278, 184);
		}

		public static string GetString2374()
		{
			return StringTable.bar[2374] ?? StringTable.DecodeAndCache(2374, 14462, 145);
		}

		public static string GetString2375()
		{
			return StringTable.bar[2375] ?? StringTable.DecodeAndCache(2375, 14607, 26);
		}

		public static string GetString2376()
		{
			return StringTable.bar[2376] ?? StringTable.DecodeAndCache(2376, 14633, 9);
		}

		public static string GetString2377()
		{
			return StringTable.bar[2377] ?? StringTable.DecodeAndCache(2377, 14642, 33);
		}

		public static string GetString2378()
		{
			return StringTable.bar[2378] ?? StringTable.DecodeAndCache(2378, 14675, 23);
		}

		public static string GetString2379()
		{
			return StringTable.bar[2379] ?? StringTable.DecodeAndCache(2379, 14698, 16);
		}

		public static string GetString2380()
		{
			return StringTable.bar[2380] ?? StringTable.DecodeAndCache(2380, 14714, 32);
		}

		public static string GetString2381()
		{
			return StringTable.bar[2381] ?? StringTable.DecodeAndCache(2381, 14746, 36);
		}

		public static string GetString2382()
		{
			return StringTable.bar[2382] ?? StringTable.DecodeAndCache(2382, 14782, 24);
		}

		public static string GetString2383()
		{
			return StringTable.bar[2383] ?? StringTable.DecodeAndCache(2383, 14806, 32);
		}

		public static string GetString2384()
		{
			return StringTable.bar[2384] ?? StringTable.DecodeAndCache(2384, 14838, 32);
		}

		public static string GetString2385()
		{
			return StringTable.bar[2385] ?? StringTable.DecodeAndCache(2385, 14870, 30);
		}

		public static string GetString2386()
		{
			return StringTable.bar[2386] ?? StringTable.DecodeAndCache(2386, 14900, 30);
		}

		public static string GetString2387()
		{
			return StringTable.bar[2387] ?? StringTable.DecodeAndCache(2387, 14930, 29);
		}

		public static string GetString2388()
		{
			// Slots 2385 to 2391 take lengths 30, 30, 29, 29, 30, 30, 30 starting at 14870. They
			// therefore reach 14900, 14930, 14959, 14988, 15018, 15048 and finally 15078.
			return StringTable.bar[2388] ?? StringTable.DecodeAndCache(2388, 14959, 29);
		}

		public static string GetString2389()
		{
			return StringTable.bar[2389] ?? StringTable.DecodeAndCache(2389, 14988, 30);
		}

		public static string GetString2390()
		{
			return StringTable.bar[2390] ?? StringTable.DecodeAndCache(2390, 15018, 30);
		}

		public static string GetString2391()
		{
			return StringTable.bar[2391] ?? StringTable.DecodeAndCache(2391, 15048, 30);
		}

		public static string GetString2392()
		{
			return StringTable.bar[2392] ?? StringTable.DecodeAndCache(2392, 15078, 15);
		}

		public static string GetString2393()
		{
			return StringTable.bar[2393] ?? StringTable.DecodeAndCache(2393, 15093, 38);
		}

		public static string GetString2394()
		{
			return StringTable.bar[2394] ?? StringTable.DecodeAndCache(2394, 15131, 12);
		}

		public static string GetString2395()
		{
			return StringTable.bar[2395] ?? StringTable.DecodeAndCache(2395, 15143, 33);
		}

		public static string GetString2396()
		{
			return StringTable.bar[2396] ?? StringTable.DecodeAndCache(2396, 15176, 14);
		}

		public static string GetString2397()
		{
			return StringTable.bar[2397] ?? StringTable.DecodeAndCache(2397, 15190, 9);
		}

		public static string GetString2398()
		{
			return StringTable.bar[2398] ?? StringTable.DecodeAndCache(2398, 15199, 16);
		}

		public static string GetString2399()
		{
			// 15215 + 24 = 15239. Slot 2400 also takes 24 and reaches 15263, where GetString2401
			// starts with 26.
			return StringTable.bar[2399] ?? StringTable.DecodeAndCache(2399, 15215, 24);
		}

		public static string GetString2400()
		{
			return StringTable.bar[2400] ?? StringTable.DecodeAndCache(2400, 15239, 24);
		}

		public static string GetString2401()
		{
			return StringTable.bar[2401] ?? StringTable.DecodeAndCache(2401, 15263, 26);
		}

		public static string GetString2402()
		{
			return StringTable.bar[2402] ?? StringTable.DecodeAndCache(2402, 15289, 8);
		}

		public static string GetString2403()
		{
			return StringTable.bar[2403] ?? StringTable.DecodeAndCache(2403, 15297, 20);
		}

		public static string GetString2404()
		{
			return StringTable.bar[2404] ?? StringTable.DecodeAndCache(2404, 15317, 21);
		}

		public static string GetString2405()
		{
			return StringTable.bar[2405] ?? StringTable.DecodeAndCache(2405, 15338, 7);
		}

		public static string GetString2406()
		{
			return StringTable.bar[2406] ?? StringTable.DecodeAndCache(2406, 15345, 38);
		}

		public static string GetString2407()
		{
			return StringTable.bar[2407] ?? StringTable.DecodeAndCache(2407, 15383, 23);
		}

		public static string GetString2408()
		{
			return StringTable.bar[2408] ?? StringTable.DecodeAndCache(2408, 15406, 18);
		}

		public static string GetString2409()
		{
			return StringTable.bar[2409] ?? StringTable.DecodeAndCache(2409, 15424, 38);
		}

		public static string GetString2410()
		{
			return StringTable.bar[2410] ?? StringTable.DecodeAndCache(2410, 15462, 9);
		}

		public static string GetString2411()
		{
			// Slot 2411 covers 15471 to 15474. Its neighbours take 9 from 15462 and 25 from 15475,
			// so the sums stay exact across mixed lengths.
			return StringTable.bar[2411] ?? StringTable.DecodeAndCache(2411, 15471, 4);
		}

		public static string GetString2412()
		{
			return StringTable.bar[2412] ?? StringTable.DecodeAndCache(2412, 15475, 25);
		}

		public static string GetString2413()
		{
			return StringTable.bar[2413] ?? StringTable.DecodeAndCache(2413, 15500, 29);
		}

		public static string GetString2414()
		{
			return StringTable.bar[2414] ?? StringTable.DecodeAndCache(2414, 15529, 26);
		}

		public static string GetString2415()
		{
			return StringTable.bar[2415] ?? StringTable.DecodeAndCache(2415, 15555, 44);
		}

		public static string GetString2416()
		{
			return StringTable.bar[2416] ?? StringTable.DecodeAndCache(2416, 15599, 4);
		}

		public static string GetString2417()
		{
			return StringTable.bar[2417] ?? StringTable.DecodeAndCache(2417, 15603, 11);
		}

		public static string GetString2418()
		{
			return StringTable.bar[2418] ?? StringTable.DecodeAndCache(2418, 15614, 22);
		}

		public static string GetString2419()
		{
			return StringTable.bar[2419] ?? StringTable.DecodeAndCache(2419, 15636, 17);
		}

		public static string GetString2420()
		{
			return StringTable.bar[2420] ?? StringTable.DecodeAndCache(2420, 15653, 15);
		}

		public static string GetString2421()
		{
			return StringTable.bar[2421] ?? StringTable.DecodeAndCache(2421, 15668, 11);
		}

		public static string GetString2422()
		{
			return StringTable.bar[2422] ?? StringTable.DecodeAndCache(2422, 15679, 13);
		}

		public static string GetString2423()
		{
			return StringTable.bar[2423] ?? StringTable.DecodeAndCache(2423, 15692, 15);
		}

		public static string GetString2424()
		{
			return StringTable.bar[2424] ?? StringTable.DecodeAndCache(2424, 15707, 21);
		}

		public static string GetString2425()
		{
			return StringTable.bar[2425] ?? StringTable.DecodeAndCache(2425, 15728, 9);
		}

		public static string GetString2426()
		{
			return StringTable.bar[2426] ?? StringTable.DecodeAndCache(2426, 15737, 26);
		}

		public static string GetString2427()
		{
			return StringTable.bar[2427] ?? StringTable.DecodeAndCache(2427, 15763, 29);
		}

		public static string GetString2428()
		{
			return StringTable.bar[2428] ?? StringTable.DecodeAndCache(2428, 15792, 30);
		}

		public static string GetString2429()
		{
			// 15822 + 51 = 15873, where GetString2430 starts. A getter whose slot is already
			// filled ignores these numbers entirely, so a wrong start here only shows up on a call
			// where bar[2429] is null.
			return StringTable.bar[2429] ?? StringTable.DecodeAndCache(2429, 15822, 51);
		}

		public static string GetString2430()
		{
			return StringTable.bar[2430] ?? StringTable.DecodeAndCache(2430, 15873, 39);
		}

		public static string GetString2431()
		{
			return StringTable.bar[2431] ?? StringTable.DecodeAndCache(2431, 15912, 27);
		}

		public static string GetString2432()
		{
			return StringTable.bar[2432] ?? StringTable.DecodeAndCache(2432, 15939, 25);
		}

		public static string GetString2433()
		{
			return StringTable.bar[2433] ?? StringTable.DecodeAndCache(2433, 15964, 55);
		}

		public static string GetString2434()
		{
			return StringTable.bar[2434] ?? StringTable.DecodeAndCache(2434, 16019, 28);
		}

		public static string GetString2435()
		{
			return StringTable.bar[2435] ?? StringTable.DecodeAndCache(2435, 16047, 23);
		}

		public static string GetString2436()
		{
			return StringTable.bar[2436] ?? StringTable.DecodeAndCache(2436, 16070, 39);
		}

		public static string GetString2437()
		{
			return StringTable.bar[2437] ?? StringTable.DecodeAndCache(2437, 16109, 48);
		}

		public static string GetString2438()
		{
			return StringTable.bar[2438] ?? StringTable.DecodeAndCache(2438, 16157, 47);
		}

		public static string GetString2439()
		{
			return StringTable.bar[2439] ?? StringTable.DecodeAndCache(2439, 16204, 45);
		}

		public static string GetString2440()
		{
			return StringTable.bar[2440] ?? StringTable.DecodeAndCache(2440, 16249, 59);
		}

		public static string GetString2441()
		{
			return StringTable.bar[2441] ?? StringTable.DecodeAndCache(2441, 16308, 36);
		}

		public static string GetString2442()
		{
			return StringTable.bar[2442] ?? StringTable.DecodeAndCache(2442, 16344, 40);
		}

		public static string GetString2443()
		{
			// Slot 2443 starts at 16384 and takes 45, ending at 16428. GetString2444 begins at
			// 16429.
			return StringTable.bar[2443] ?? StringTable.DecodeAndCache(2443, 16384, 45);
		}

		public static string GetString2444()
		{
			return StringTable.bar[2444] ?? StringTable.DecodeAndCache(2444, 16429, 44);
		}

		public static string GetString2445()
		{
			return StringTable.bar[2445] ?? StringTable.DecodeAndCache(2445, 16473, 40);
		}

		public static string GetString2446()
		{
			return StringTable.bar[2446] ?? StringTable.DecodeAndCache(2446, 16513, 45);
		}

		public static string GetString2447()
		{
			return StringTable.bar[2447] ?? StringTable.DecodeAndCache(2447, 16558, 41);
		}

		public static string GetString2448()
		{
			return StringTable.bar[2448] ?? StringTable.DecodeAndCache(2448, 16599, 17);
		}

		public static string GetString2449()
		{
			return StringTable.bar[2449] ?? StringTable.DecodeAndCache(2449, 16616, 23);
		}

		public static string GetString2450()
		{
			return StringTable.bar[2450] ?? StringTable.DecodeAndCache(2450, 16639, 25);
		}

		public static string GetString2451()
		{
			return StringTable.bar[2451] ?? StringTable.DecodeAndCache(2451, 16664, 28);
		}

		public static string GetString2452()
		{
			return StringTable.bar[2452] ?? StringTable.DecodeAndCache(2452, 16692, 31);
		}

		public static string GetString2453()
		{
			// Slots 2452 and 2453 take 31 each: 16692 + 31 = 16723 and 16723 + 31 = 16754. The
			// start 16754 is then used by GetString2454.
			return StringTable.bar[2453] ?? StringTable.DecodeAndCache(2453, 16723, 31);
		}

		public static string GetString2454()
		{
			return StringTable.bar[2454] ?? StringTable.DecodeAndCache(2454, 16754, 38);
		}

		public static string GetString2455()
		{
			return StringTable.bar[2455] ?? StringTable.DecodeAndCache(2455, 16792, 36);
		}

		public static string GetString2456()
		{
			return StringTable.bar[2456] ?? StringTable.DecodeAndCache(2456, 16828, 28);
		}

		public static string GetString2457()
		{
			return StringTable.bar[2457] ?? StringTable.DecodeAndCache(2457, 16856, 29);
		}

		public static string GetString2458()
		{
			return StringTable.bar[2458] ?? StringTable.DecodeAndCache(2458, 16885, 20);
		}

		public static string GetString2459()
		{
			return StringTable.bar[2459] ?? StringTable.DecodeAndCache(2459, 16905, 20);
		}

		public static string GetString2460()
		{
			return StringTable.bar[2460] ?? StringTable.DecodeAndCache(2460, 16925, 43);
		}

		public static string GetString2461()
		{
			return StringTable.bar[2461] ?? StringTable.DecodeAndCache(2461, 16968, 13);
		}

		public static string GetString2462()
		{
			return StringTable.bar[2462] ?? StringTable.DecodeAndCache(2462, 16981, 21);
		}

		public static string GetString2463()
		{
			return StringTable.bar[2463] ?? StringTable.DecodeAndCache(2463, 17002, 21);
		}

		public static string GetString2464()
		{
			// Slots 2462 to 2464 each take 21, stepping 16981, 17002, 17023, and the run of slot
			// 2464 ends at 17044. Slots 2465 and 2466 then take 9 each to reach 17062.
			return StringTable.bar[2464] ?? StringTable.DecodeAndCache(2464, 17023, 21);
		}

		public static string GetString2465()
		{
			return StringTable.bar[2465] ?? StringTable.DecodeAndCache(2465, 17044, 9);
		}

		public static string GetString2466()
		{
			return StringTable.bar[2466] ?? StringTable.DecodeAndCache(2466, 17053, 9);
		}

		public static string GetString2467()
		{
			return StringTable.bar[2467] ?? StringTable.DecodeAndCache(2467, 17062, 44);
		}

		public static string GetString2468()
		{
			return StringTable.bar[2468] ?? StringTable.DecodeAndCache(2468, 17106, 12);
		}

		public static string GetString2469()
		{
			return StringTable.bar[2469] ?? StringTable.DecodeAndCache(2469, 17118, 12);
		}

		public static string GetString2470()
		{
			// Lengths 12, 12, 24 repeat three times across slots 2468 to 2476. From 17106 this
			// gives 17118, 17130, 17154, then 17166, 17178, 17202, then 17214, 17226, 17250.
			return StringTable.bar[2470] ?? StringTable.DecodeAndCache(2470, 17130, 24);
		}

		public static string GetString2471()
		{
			return StringTable.bar[2471] ?? StringTable.DecodeAndCache(2471, 17154, 12);
		}

		public static string GetString2472()
		{
			return StringTable.bar[2472] ?? StringTable.DecodeAndCache(2472, 17166, 12);
		}

		public static string GetString2473()
		{
			return StringTable.bar[2473] ?? StringTable.DecodeAndCache(2473, 17178, 24);
		}

		public static string GetString2474()
		{
			return StringTable.bar[2474] ?? StringTable.DecodeAndCache(2474, 17202, 12);
		}

		public static string GetString2475()
		{
			return StringTable.bar[2475] ?? StringTable.DecodeAndCache(2475, 17214, 12);
		}

		public static string GetString2476()
		{
			return StringTable.bar[2476] ?? StringTable.DecodeAndCache(2476, 17226, 24);
		}

		public static string GetString2477()
		{
			return StringTable.bar[2477] ?? StringTable.DecodeAndCache(2477, 17250, 17);
		}

		public static string GetString2478()
		{
			return StringTable.bar[2478] ?? StringTable.DecodeAndCache(2478, 17267, 17);
		}

		public static string GetString2479()
		{
			// Slots 2477 to 2479 each take 17 from 17250, giving starts 17250, 17267, 17284. The
			// chain reaches 17301, where GetString2480 takes 29.
			return StringTable.bar[2479] ?? StringTable.DecodeAndCache(2479, 17284, 17);
		}

		public static string GetString2480()
		{
			return StringTable.bar[2480] ?? StringTable.DecodeAndCache(2480, 17301, 29);
		}

		public static string GetString2481()
		{
			return StringTable.bar[2481] ?? StringTable.DecodeAndCache(2481, 17330, 10);
		}

		public static string GetString2482()
		{
			return StringTable.bar[2482] ?? StringTable.DecodeAndCache(2482, 17340, 14);
		}

		public static string GetString2483()
		{
			return StringTable.bar[2483] ?? StringTable.DecodeAndCache(2483, 17354, 6);
		}

		public static string GetString2484()
		{
			return StringTable.bar[2484] ?? StringTable.DecodeAndCache(2484, 17360, 40);
		}

		public static string GetString2485()
		{
			return StringTable.bar[2485] ?? StringTable.DecodeAndCache(2485, 17400, 31);
		}

		public static string GetString2486()
		{
			return StringTable.bar[2486] ?? StringTable.DecodeAndCache(2486, 17431, 15);
		}

		public static string GetString2487()
		{
			return StringTable.bar[2487] ?? StringTable.DecodeAndCache(2487, 17446, 31);
		}

		public static string GetString2488()
		{
			return StringTable.bar[2488] ?? StringTable.DecodeAndCache(2488, 17477, 27);
		}

		public static string GetString2489()
		{
			return StringTable.bar[2489] ?? StringTable.DecodeAndCache(2489, 17504, 15);
		}

		public static string GetString2490()
		{
			return StringTable.bar[2490] ?? StringTable.DecodeAndCache(2490, 17519, 11);
		}

		public static string GetString2491()
		{
			return StringTable.bar[2491] ?? StringTable.DecodeAndCache(2491, 17530, 14);
		}

		public static string GetString2492()
		{
			return StringTable.bar[2492] ?? StringTable.DecodeAndCache(2492, 17544, 10);
		}

		public static string GetString2493()
		{
			return StringTable.bar[2493] ?? StringTable.DecodeAndCache(2493, 17554, 33);
		}

		public static string GetString2494()
		{
			return StringTable.bar[2494] ?? StringTable.DecodeAndCache(2494, 17587, 6);
		}

		public static string GetString2495()
		{
			return StringTable.bar[2495] ?? StringTable.DecodeAndCache(2495, 17593, 18);
		}

		public static string GetString2496()
		{
			return StringTable.bar[2496] ?? StringTable.DecodeAndCache(2496, 17611, 7);
		}

		public static string GetString2497()
		{
			return StringTable.bar[2497] ?? StringTable.DecodeAndCache(2497, 17618, 24);
		}

		public static string GetString2498()
		{
			return StringTable.bar[2498] ?? StringTable.DecodeAndCache(2498, 17642, 8);
		}

		public static string GetString2499()
		{
			// 17650 + 54 = 17704. GetString2500 then takes 4 and reaches 17708.
			return StringTable.bar[2499] ?? StringTable.DecodeAndCache(2499, 17650, 54);
		}

		public static string GetString2500()
		{
			return StringTable.bar[2500] ?? StringTable.DecodeAndCache(2500, 17704, 4);
		}

		public static string GetString2501()
		{
			return StringTable.bar[2501] ?? StringTable.DecodeAndCache(2501, 17708, 26);
		}

		public static string GetString2502()
		{
			return StringTable.bar[2502] ?? StringTable.DecodeAndCache(2502, 17734, 27);
		}

		public static string GetString2503()
		{
			return StringTable.bar[2503] ?? StringTable.DecodeAndCache(2503, 17761, 34);
		}

		public static string GetString2504()
		{
			return StringTable.bar[2504] ?? StringTable.DecodeAndCache(2504, 17795, 36);
		}

		public static string GetString2505()
		{
			return StringTable.bar[2505] ?? StringTable.DecodeAndCache(2505, 17831, 29);
		}

		public static string GetString2506()
		{
			// Slots 2505 and 2506 take 29 each from 17831, ending at 17889. Slots 2511 and 2512
			// later repeat the same pair of 29s from 17948 to 18006.
			return StringTable.bar[2506] ?? StringTable.DecodeAndCache(2506, 17860, 29);
		}

		public static string GetString2507()
		{
			return StringTable.bar[2507] ?? StringTable.DecodeAndCache(2507, 17889, 9);
		}

		public static string GetString2508()
		{
			return StringTable.bar[2508] ?? StringTable.DecodeAndCache(2508, 17898, 12);
		}

		public static string GetString2509()
		{
			return StringTable.bar[2509] ?? StringTable.DecodeAndCache(2509, 17910, 13);
		}

		public static string GetString2510()
		{
			return StringTable.bar[2510] ?? StringTable.DecodeAndCache(2510, 17923, 25);
		}

		public static string GetString2511()
		{
			return StringTable.bar[2511] ?? StringTable.DecodeAndCache(2511, 17948, 29);
		}

		public static string GetString2512()
		{
			return StringTable.bar[2512] ?? StringTable.DecodeAndCache(2512, 17977, 29);
		}

		public static string GetString2513()
		{
			return StringTable.bar[2513] ?? StringTable.DecodeAndCache(2513, 18006, 13);
		}

		public static string GetString2514()
		{
			// Slots 2514 to 2518 each take one position, 18019 through 18023. GetString2519
			// therefore starts at 18024.
			return StringTable.bar[2514] ?? StringTable.DecodeAndCache(2514, 18019, 1);
		}

		public static string GetString2515()
		{
			return StringTable.bar[2515] ?? StringTable.DecodeAndCache(2515, 18020, 1);
		}

		public static string GetString2516()
		{
			return StringTable.bar[2516] ?? StringTable.DecodeAndCache(2516, 18021, 1);
		}

		public static string GetString2517()
		{
			return StringTable.bar[2517] ?? StringTable.DecodeAndCache(2517, 18022, 1);
		}

		public static string GetString2518()
		{
			return StringTable.bar[2518] ?? StringTable.DecodeAndCache(2518, 18023, 1);
		}

		public static string GetString2519()
		{
			return StringTable.bar[2519] ?? StringTable.DecodeAndCache(2519, 18024, 7);
		}

		public static string GetString2520()
		{
			return StringTable.bar[2520] ?? StringTable.DecodeAndCache(2520, 18031, 8);
		}

		public static string GetString2521()
		{
			return StringTable.bar[2521] ?? StringTable.DecodeAndCache(2521, 18039, 8);
		}

		public static string GetString2522()
		{
			// Slots 2522 and 2523 take 2 each: 18047 to 18049 to 18051. GetString2524 then takes 7
			// to reach 18058.
			return StringTable.bar[2522] ?? StringTable.DecodeAndCache(2522, 18047, 2);
		}

		public static string GetString2523()
		{
			return StringTable.bar[2523] ?? StringTable.DecodeAndCache(2523, 18049, 2);
		}

		public static string GetString2524()
		{
			return StringTable.bar[2524] ?? StringTable.DecodeAndCache(2524, 18051, 7);
		}

		public static string GetString2525()
		{
			return StringTable.bar[2525] ?? StringTable.DecodeAndCache(2525, 18058, 8);
		}

		public static string GetString2526()
		{
			return StringTable.bar[2526] ?? StringTable.DecodeAndCache(2526, 18066, 11);
		}

		public static string GetString2527()
		{
			return StringTable.bar[2527] ?? StringTable.DecodeAndCache(2527, 18077, 27);
		}

		public static string GetString2528()
		{
			return StringTable.bar[2528] ?? StringTable.DecodeAndCache(2528, 18104, 4);
		}

		public static string GetString2529()
		{
			return StringTable.bar[2529] ?? StringTable.DecodeAndCache(2529, 18108, 3);
		}

		public static string GetString2530()
		{
			// 18111 + 45 = 18156. Slots 2531 and 2532 then take 41 and 32 and reach 18229.
			return StringTable.bar[2530] ?? StringTable.DecodeAndCache(2530, 18111, 45);
		}

		public static string GetString2531()
		{
			return StringTable.bar[2531] ?? StringTable.DecodeAndCache(2531, 18156, 41);
		}

		public static string GetString2532()
		{
			return StringTable.bar[2532] ?? StringTable.DecodeAndCache(2532, 18197, 32);
		}

		public static string GetString2533()
		{
			// This is the last getter in this part, and its run ends at 18229 + 49 = 18278.
			// Continuing the chain would mean a start of 18278 and slot 2534, which needs bar to
			// be longer than 2534.
			return StringTable.bar[2533] ?? StringTable.DecodeAndCache(2533, 18229, 49);
		}
	}
}
