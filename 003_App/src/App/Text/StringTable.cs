/*
 * Turns one shared UTF-8 byte buffer into strings on demand, with one numbered getter per string.
 * Each getter first checks its own slot in a parallel cache array. Only when that slot is still
 * null does it ask the shared decoder to turn a fixed byte range into a string, store it in the
 * slot and return it. The byte ranges sit back to back from byte 0 to byte 3231, so before any
 * getter runs, the buffer must hold at least that many bytes and the cache must have at least 376
 * slots. After the first call for a slot, later calls return the stored string without reading the
 * buffer again.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace App.Text
{
    /// <summary>
    /// Every member is static, so instances carry no data. All getters read and write the same two
    /// static arrays, and they differ only in the slot number, start offset and byte count they
    /// pass to the decoder.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
    internal class StringTable
    {
        /// <summary>
        /// Holds the UTF-8 bytes of every string, laid end to end with no separators or length
        /// prefixes, so the boundaries exist only in the offset and length pairs written into the
        /// getters. The field starts as null. Until it is assigned, any cache miss makes
        /// Encoding.UTF8.GetString throw ArgumentNullException. Its length must reach 3231 (3228 +
        /// 3, the end of the last range), or the later getters throw ArgumentOutOfRangeException on
        /// their first call.
        /// </summary>
        internal static byte[] EncodedData;

        /// <summary>
        /// Holds decoded strings, indexed by the number in each getter's name. A null entry means
        /// the string has not been decoded yet, and any non-null entry is returned as it is. The
        /// field starts as null: while it is null, every getter throws NullReferenceException on
        /// its first lookup. It must have at least 376 elements (slots 0 to 375); with fewer, the
        /// highest getters throw IndexOutOfRangeException.
        /// </summary>
        internal static string[] Cache;

        /// <summary>
        /// Decodes length bytes starting at offset, stores the result in slot index and returns it.
        /// It does not check the slot itself; the getters reach it only through their ?? operator,
        /// that is, only when their slot is null. A range that splits a multi-byte UTF-8 sequence
        /// does not throw: Encoding.UTF8 replaces the broken bytes with the replacement character.
        /// </summary>
        private static string DecodeAndCache(int index, int offset, int length)
        {
            // Byte count and character count can differ. A three-byte range can decode to one
            // character or to as many as three, so the returned string's Length need not equal
            // length.
            string text = Encoding.UTF8.GetString(EncodedData, offset, length);
            // Storing before returning is what makes the next call for this slot a cache hit. If
            // two threads miss on the same slot at the same time, each decodes and stores its own
            // string. Both get the same characters, and whichever store happens last stays in the
            // array.
            Cache[index] = text;
            // The caller gets the same reference that now sits in the cache, so later hits return
            // that same object, apart from the two-thread case above.
            return text;
        }

        public static string GetText000()
        {
            // A zero-byte range. GetString with a count of 0 still returns a non-null string, so
            // the slot fills on the first call and the ?? check skips decoding afterwards, just as
            // for the other slots. Because no bytes are read, sharing offset 0 with GetText001
            // involves no overlap.
            return Cache[0] ?? DecodeAndCache(0, 0, 0);
        }

        public static string GetText001()
        {
            // Reads bytes 0 and 1. Each range starts where the previous one ends: 0 + 0 gives 0
            // here, then 0 + 2 gives 2 for GetText002. Resizing any one range therefore shifts
            // every offset after it.
            return Cache[1] ?? DecodeAndCache(1, 0, 2);
        }

        public static string GetText002()
        {
            // Reads offset 2 and the four bytes after it, bytes 2 through 6. 2 + 5 = 7 is where
            // GetText003 begins.
            return Cache[2] ?? DecodeAndCache(2, 2, 5);
        }

        public static string GetText003()
        {
            // Reads ten bytes, 7 through 16. 7 + 10 = 17 is the next start.
            return Cache[3] ?? DecodeAndCache(3, 7, 10);
        }

        public static string GetText004()
        {
            // One of the longer ranges: 76 bytes from 17 through 92, ending just before 93, where
            // GetText005 begins. Only this slice is decoded; the rest of the buffer is not read.
            return Cache[4] ?? DecodeAndCache(4, 17, 76);
        }

        public static string GetText005()
        {
            // 93 + 63 = 156, which is GetText006's offset.
            return Cache[5] ?? DecodeAndCache(5, 93, 63);
        }

        public static string GetText006()
        {
            // The slot read, the slot written and the number in the name are all 6. If a getter
            // passed a different index to the decoder, it would fill another getter's slot, leave
            // its own slot null and decode again on every call.
            return Cache[6] ?? DecodeAndCache(6, 156, 10);
        }

        public static string GetText007()
        {
            return Cache[7] ?? DecodeAndCache(7, 166, 9);
        }

        public static string GetText008()
        {
            return Cache[8] ?? DecodeAndCache(8, 175, 2);
        }

        public static string GetText009()
        {
            // A one-byte range at 177 decodes to exactly one character. That is either a
            // single-byte UTF-8 character or, if the byte is part of a longer sequence, the
            // replacement character.
            return Cache[9] ?? DecodeAndCache(9, 177, 1);
        }

        public static string GetText010()
        {
            return Cache[10] ?? DecodeAndCache(10, 178, 4);
        }

        public static string GetText011()
        {
            return Cache[11] ?? DecodeAndCache(11, 182, 1);
        }

        public static string GetText012()
        {
            return Cache[12] ?? DecodeAndCache(12, 183, 1);
        }

        public static string GetText013()
        {
            // Reads eight bytes, 184 through 191. The next range starts at 192.
            return Cache[13] ?? DecodeAndCache(13, 184, 8);
        }

        public static string GetText014()
        {
            return Cache[14] ?? DecodeAndCache(14, 192, 2);
        }

        public static string GetText015()
        {
            return Cache[15] ?? DecodeAndCache(15, 194, 4);
        }

        public static string GetText016()
        {
            return Cache[16] ?? DecodeAndCache(16, 198, 4);
        }

        public static string GetText017()
        {
            // Reads six bytes from 202, so GetText018 starts at 208.
            return Cache[17] ?? DecodeAndCache(17, 202, 6);
        }

        public static string GetText018()
        {
            return Cache[18] ?? DecodeAndCache(18, 208, 8);
        }

        public static string GetText019()
        {
            return Cache[19] ?? DecodeAndCache(19, 216, 4);
        }

        public static string GetText020()
        {
            // 220 + 9 = 229, GetText021's offset.
            return Cache[20] ?? DecodeAndCache(20, 220, 9);
        }

        public static string GetText021()
        {
            return Cache[21] ?? DecodeAndCache(21, 229, 4);
        }

        public static string GetText022()
        {
            return Cache[22] ?? DecodeAndCache(22, 233, 3);
        }

        public static string GetText023()
        {
            return Cache[23] ?? DecodeAndCache(23, 236, 4);
        }

        public static string GetText024()
        {
            // 240 + 5 = 245. The next two ranges are four and then five bytes, giving 249 and 254.
            return Cache[24] ?? DecodeAndCache(24, 240, 5);
        }

        public static string GetText025()
        {
            return Cache[25] ?? DecodeAndCache(25, 245, 4);
        }

        public static string GetText026()
        {
            return Cache[26] ?? DecodeAndCache(26, 249, 5);
        }

        public static string GetText027()
        {
            // From slot 27 through slot 39 every range is three bytes, so the offsets step by 3
            // from 254 to 290. Within that run, offset = 254 + 3 × (slot − 27). For example, slot
            // 33 gives 254 + 18 = 272, which matches GetText033.
            return Cache[27] ?? DecodeAndCache(27, 254, 3);
        }

        public static string GetText028()
        {
            return Cache[28] ?? DecodeAndCache(28, 257, 3);
        }

        public static string GetText029()
        {
            return Cache[29] ?? DecodeAndCache(29, 260, 3);
        }

        public static string GetText030()
        {
            return Cache[30] ?? DecodeAndCache(30, 263, 3);
        }

        public static string GetText031()
        {
            return Cache[31] ?? DecodeAndCache(31, 266, 3);
        }

        public static string GetText032()
        {
            return Cache[32] ?? DecodeAndCache(32, 269, 3);
        }

        public static string GetText033()
        {
            return Cache[33] ?? DecodeAndCache(33, 272, 3);
        }

        public static string GetText034()
        {
            return Cache[34] ?? DecodeAndCache(34, 275, 3);
        }

        public static string GetText035()
        {
            return Cache[35] ?? DecodeAndCache(35, 278, 3);
        }

        public static string GetText036()
        {
            return Cache[36] ?? DecodeAndCache(36, 281, 3);
        }

        public static string GetText037()
        {
            return Cache[37] ?? DecodeAndCache(37, 284, 3);
        }

        public static string GetText038()
        {
            return Cache[38] ?? DecodeAndCache(38, 287, 3);
        }

        public static string GetText039()
        {
            return Cache[39] ?? DecodeAndCache(39, 290, 3);
        }

        public static string GetText040()
        {
            // A one-byte range at 293 ends the run of three-byte ranges, so GetText041 starts at
            // 294 rather than 296.
            return Cache[40] ?? DecodeAndCache(40, 293, 1);
        }

        public static string GetText041()
        {
            return Cache[41] ?? DecodeAndCache(41, 294, 3);
        }

        public static string GetText042()
        {
            return Cache[42] ?? DecodeAndCache(42, 297, 1);
        }

        public static string GetText043()
        {
            // Reads 23 bytes from 298 through 320. The next start is 321.
            return Cache[43] ?? DecodeAndCache(43, 298, 23);
        }

        public static string GetText044()
        {
            return Cache[44] ?? DecodeAndCache(44, 321, 31);
        }

        public static string GetText045()
        {
            return Cache[45] ?? DecodeAndCache(45, 352, 3);
        }

        public static string GetText046()
        {
            return Cache[46] ?? DecodeAndCache(46, 355, 17);
        }

        public static string GetText047()
        {
            return Cache[47] ?? DecodeAndCache(47, 372, 13);
        }

        public static string GetText048()
        {
            // 385 + 38 = 423, the start of GetText049.
            return Cache[48] ?? DecodeAndCache(48, 385, 38);
        }

        public static string GetText049()
        {
            return Cache[49] ?? DecodeAndCache(49, 423, 21);
        }

        public static string GetText050()
        {
            return Cache[50] ?? DecodeAndCache(50, 444, 24);
        }

        public static string GetText051()
        {
            return Cache[51] ?? DecodeAndCache(51, 468, 32);
        }

        public static string GetText052()
        {
            // Reads a single byte at 500, then GetText053 continues at 501.
            return Cache[52] ?? DecodeAndCache(52, 500, 1);
        }

        public static string GetText053()
        {
            return Cache[53] ?? DecodeAndCache(53, 501, 21);
        }

        public static string GetText054()
        {
            return Cache[54] ?? DecodeAndCache(54, 522, 15);
        }

        public static string GetText055()
        {
            return Cache[55] ?? DecodeAndCache(55, 537, 23);
        }

        public static string GetText056()
        {
            return Cache[56] ?? DecodeAndCache(56, 560, 8);
        }

        public static string GetText057()
        {
            // Slots 57 and 58 are both 30 bytes long: 568 + 30 = 598, and 598 + 30 = 628.
            return Cache[57] ?? DecodeAndCache(57, 568, 30);
        }

        public static string GetText058()
        {
            return Cache[58] ?? DecodeAndCache(58, 598, 30);
        }

        public static string GetText059()
        {
            return Cache[59] ?? DecodeAndCache(59, 628, 26);
        }

        public static string GetText060()
        {
            return Cache[60] ?? DecodeAndCache(60, 654, 16);
        }

        public static string GetText061()
        {
            return Cache[61] ?? DecodeAndCache(61, 670, 5);
        }

        public static string GetText062()
        {
            return Cache[62] ?? DecodeAndCache(62, 675, 19);
        }

        public static string GetText063()
        {
            return Cache[63] ?? DecodeAndCache(63, 694, 22);
        }

        public static string GetText064()
        {
            // Reads 161 bytes, 716 through 876; GetText065 starts at 877. The slice is decoded
            // once, and after that it is served from slot 64.
            return Cache[64] ?? DecodeAndCache(64, 716, 161);
        }

        public static string GetText065()
        {
            return Cache[65] ?? DecodeAndCache(65, 877, 5);
        }

        public static string GetText066()
        {
            return Cache[66] ?? DecodeAndCache(66, 882, 1);
        }

        public static string GetText067()
        {
            // Reads 60 bytes starting right after the single byte at 882. 883 + 60 = 943.
            return Cache[67] ?? DecodeAndCache(67, 883, 60);
        }

        public static string GetText068()
        {
            return Cache[68] ?? DecodeAndCache(68, 943, 24);
        }

        public static string GetText069()
        {
            return Cache[69] ?? DecodeAndCache(69, 967, 25);
        }

        public static string GetText070()
        {
            // 992 + 47 = 1039, the start of GetText071.
            return Cache[70] ?? DecodeAndCache(70, 992, 47);
        }

        public static string GetText071()
        {
            return Cache[71] ?? DecodeAndCache(71, 1039, 20);
        }

        public static string GetText072()
        {
            return Cache[72] ?? DecodeAndCache(72, 1059, 30);
        }

        public static string GetText073()
        {
            return Cache[73] ?? DecodeAndCache(73, 1089, 27);
        }

        public static string GetText074()
        {
            return Cache[74] ?? DecodeAndCache(74, 1116, 26);
        }

        public static string GetText075()
        {
            // 1142 + 30 = 1172. Ranges in this stretch run from about 20 to 33 bytes.
            return Cache[75] ?? DecodeAndCache(75, 1142, 30);
        }

        public static string GetText076()
        {
            return Cache[76] ?? DecodeAndCache(76, 1172, 33);
        }

        public static string GetText077()
        {
            return Cache[77] ?? DecodeAndCache(77, 1205, 26);
        }

        public static string GetText078()
        {
            return Cache[78] ?? DecodeAndCache(78, 1231, 32);
        }

        public static string GetText079()
        {
            return Cache[79] ?? DecodeAndCache(79, 1263, 26);
        }

        public static string GetText080()
        {
            return Cache[80] ?? DecodeAndCache(80, 1289, 27);
        }

        public static string GetText081()
        {
            return Cache[81] ?? DecodeAndCache(81, 1316, 25);
        }

        public static string GetText082()
        {
            return Cache[82] ?? DecodeAndCache(82, 1341, 24);
        }

        public static string GetText083()
        {
            return Cache[83] ?? DecodeAndCache(83, 1365, 21);
        }

        public static string GetText084()
        {
            return Cache[84] ?? DecodeAndCache(84, 1386, 19);
        }

        public static string GetText085()
        {
            // Reads 42 bytes from 1405, ending before 1447, where GetText086 starts.
            return Cache[85] ?? DecodeAndCache(85, 1405, 42);
        }

        public static string GetText086()
        {
            return Cache[86] ?? DecodeAndCache(86, 1447, 26);
        }

        public static string GetText087()
        {
            return Cache[87] ?? DecodeAndCache(87, 1473, 22);
        }

        public static string GetText088()
        {
            // 1495 + 31 = 1526.
            return Cache[88] ?? DecodeAndCache(88, 1495, 31);
        }

        public static string GetText089()
        {
            return Cache[89] ?? DecodeAndCache(89, 1526, 29);
        }

        public static string GetText090()
        {
            return Cache[90] ?? DecodeAndCache(90, 1555, 33);
        }

        public static string GetText091()
        {
            return Cache[91] ?? DecodeAndCache(91, 1588, 30);
        }

        public static string GetText092()
        {
            return Cache[92] ?? DecodeAndCache(92, 1618, 30);
        }

        public static string GetText093()
        {
            return Cache[93] ?? DecodeAndCache(93, 1648, 8);
        }

        public static string GetText094()
        {
            return Cache[94] ?? DecodeAndCache(94, 1656, 18);
        }

        public static string GetText095()
        {
            return Cache[95] ?? DecodeAndCache(95, 1674, 13);
        }

        public static string GetText096()
        {
            return Cache[96] ?? DecodeAndCache(96, 1687, 20);
        }

        public static string GetText097()
        {
            return Cache[97] ?? DecodeAndCache(97, 1707, 17);
        }

        public static string GetText098()
        {
            return Cache[98] ?? DecodeAndCache(98, 1724, 20);
        }

        public static string GetText099()
        {
            // Reads a two-byte range at 1744, so GetText100 starts at 1746.
            return Cache[99] ?? DecodeAndCache(99, 1744, 2);
        }

        public static string GetText100()
        {
            return Cache[100] ?? DecodeAndCache(100, 1746, 10);
        }

        public static string GetText101()
        {
            return Cache[101] ?? DecodeAndCache(101, 1756, 14);
        }

        public static string GetText102()
        {
            // 1770 + 10 = 1780. The next two ranges are nine bytes each, giving 1789 and 1798.
            return Cache[102] ?? DecodeAndCache(102, 1770, 10);
        }

        public static string GetText103()
        {
            return Cache[103] ?? DecodeAndCache(103, 1780, 9);
        }

        public static string GetText104()
        {
            return Cache[104] ?? DecodeAndCache(104, 1789, 9);
        }

        public static string GetText105()
        {
            return Cache[105] ?? DecodeAndCache(105, 1798, 6);
        }

        public static string GetText106()
        {
            return Cache[106] ?? DecodeAndCache(106, 1804, 2);
        }

        public static string GetText107()
        {
            return Cache[107] ?? DecodeAndCache(107, 1806, 17);
        }

        public static string GetText108()
        {
            // Reads eleven bytes from 1823, so the next range starts at 1834.
            return Cache[108] ?? DecodeAndCache(108, 1823, 11);
        }

        public static string GetText109()
        {
            return Cache[109] ?? DecodeAndCache(109, 1834, 7);
        }

        public static string GetText110()
        {
            return Cache[110] ?? DecodeAndCache(110, 1841, 3);
        }

        public static string GetText111()
        {
            return Cache[111] ?? DecodeAndCache(111, 1844, 6);
        }

        public static string GetText112()
        {
            // 1850 + 55 = 1905, the start of GetText113.
            return Cache[112] ?? DecodeAndCache(112, 1850, 55);
        }

        public static string GetText113()
        {
            return Cache[113] ?? DecodeAndCache(113, 1905, 6);
        }

        public static string GetText114()
        {
            return Cache[114] ?? DecodeAndCache(114, 1911, 23);
        }

        public static string GetText115()
        {
            return Cache[115] ?? DecodeAndCache(115, 1934, 6);
        }

        public static string GetText116()
        {
            // The largest range in the table: 190 bytes from 1940 through 2129, with GetText117
            // continuing at 2130. Because caching is per slot, the first call pays for a 190-byte
            // decode and every later call costs only an array read.
            return Cache[116] ?? DecodeAndCache(116, 1940, 190);
        }

        public static string GetText117()
        {
            return Cache[117] ?? DecodeAndCache(117, 2130, 6);
        }

        public static string GetText118()
        {
            // 2136 + 44 = 2180. The ranges before and after this one are six bytes each.
            return Cache[118] ?? DecodeAndCache(118, 2136, 44);
        }

        public static string GetText119()
        {
            return Cache[119] ?? DecodeAndCache(119, 2180, 6);
        }

        public static string GetText120()
        {
            // Reads 71 bytes, 2186 through 2256. The next start is 2257.
            return Cache[120] ?? DecodeAndCache(120, 2186, 71);
        }

        public static string GetText121()
        {
            return Cache[121] ?? DecodeAndCache(121, 2257, 7);
        }

        public static string GetText122()
        {
            return Cache[122] ?? DecodeAndCache(122, 2264, 8);
        }

        public static string GetText123()
        {
            return Cache[123] ?? DecodeAndCache(123, 2272, 9);
        }

        public static string GetText124()
        {
            return Cache[124] ?? DecodeAndCache(124, 2281, 35);
        }

        public static string GetText125()
        {
            // 2316 + 53 = 2369. GetText126 then reads 54 bytes, ending at 2423.
            return Cache[125] ?? DecodeAndCache(125, 2316, 53);
        }

        public static string GetText126()
        {
            return Cache[126] ?? DecodeAndCache(126, 2369, 54);
        }

        public static string GetText127()
        {
            return Cache[127] ?? DecodeAndCache(127, 2423, 11);
        }

        public static string GetText128()
        {
            return Cache[128] ?? DecodeAndCache(128, 2434, 11);
        }

        public static string GetText129()
        {
            return Cache[129] ?? DecodeAndCache(129, 2445, 12);
        }

        public static string GetText130()
        {
            return Cache[130] ?? DecodeAndCache(130, 2457, 7);
        }

        public static string GetText131()
        {
            return Cache[131] ?? DecodeAndCache(131, 2464, 7);
        }

        public static string GetText132()
        {
            return Cache[132] ?? DecodeAndCache(132, 2471, 19);
        }

        public static string GetText133()
        {
            return Cache[133] ?? DecodeAndCache(133, 2490, 14);
        }

        public static string GetText134()
        {
            // Reads five bytes from 2504; 2504 + 5 = 2509.
            return Cache[134] ?? DecodeAndCache(134, 2504, 5);
        }

        public static string GetText135()
        {
            return Cache[135] ?? DecodeAndCache(135, 2509, 7);
        }

        public static string GetText136()
        {
            return Cache[136] ?? DecodeAndCache(136, 2516, 7);
        }

        public static string GetText137()
        {
            return Cache[137] ?? DecodeAndCache(137, 2523, 10);
        }

        public static string GetText138()
        {
            return Cache[138] ?? DecodeAndCache(138, 2533, 8);
        }

        public static string GetText139()
        {
            // Reads one byte at 2541. From slot 140 to the end, the ranges are mostly three bytes,
            // with some two-byte ranges and one single-byte range at slot 370.
            return Cache[139] ?? DecodeAndCache(139, 2541, 1);
        }

        public static string GetText140()
        {
            return Cache[140] ?? DecodeAndCache(140, 2542, 3);
        }

        public static string GetText141()
        {
            return Cache[141] ?? DecodeAndCache(141, 2545, 3);
        }

        public static string GetText142()
        {
            return Cache[142] ?? DecodeAndCache(142, 2548, 3);
        }

        public static string GetText143()
        {
            // A two-byte range at 2551 puts GetText144 at 2553 instead of 2554. Each shorter range
            // moves all later offsets one byte earlier than a pure run of threes would.
            return Cache[143] ?? DecodeAndCache(143, 2551, 2);
        }

        public static string GetText144()
        {
            return Cache[144] ?? DecodeAndCache(144, 2553, 3);
        }

        public static string GetText145()
        {
            return Cache[145] ?? DecodeAndCache(145, 2556, 3);
        }

        public static string GetText146()
        {
            return Cache[146] ?? DecodeAndCache(146, 2559, 3);
        }

        public static string GetText147()
        {
            return Cache[147] ?? DecodeAndCache(147, 2562, 3);
        }

        public static string GetText148()
        {
            return Cache[148] ?? DecodeAndCache(148, 2565, 3);
        }

        public static string GetText149()
        {
            return Cache[149] ?? DecodeAndCache(149, 2568, 3);
        }

        public static string GetText150()
        {
            return Cache[150] ?? DecodeAndCache(150, 2571, 3);
        }

        public static string GetText151()
        {
            return Cache[151] ?? DecodeAndCache(151, 2574, 3);
        }

        public static string GetText152()
        {
            // Reads two bytes at 2577, so the next start is 2579. GetText154 then reads another
            // two-byte range at 2582.
            return Cache[152] ?? DecodeAndCache(152, 2577, 2);
        }

        public static string GetText153()
        {
            return Cache[153] ?? DecodeAndCache(153, 2579, 3);
        }

        public static string GetText154()
        {
            return Cache[154] ?? DecodeAndCache(154, 2582, 2);
        }

        public static string GetText155()
        {
            return Cache[155] ?? DecodeAndCache(155, 2584, 3);
        }

        public static string GetText156()
        {
            return Cache[156] ?? DecodeAndCache(156, 2587, 3);
        }

        public static string GetText157()
        {
            return Cache[157] ?? DecodeAndCache(157, 2590, 3);
        }

        public static string GetText158()
        {
            return Cache[158] ?? DecodeAndCache(158, 2593, 3);
        }

        public static string GetText159()
        {
            return Cache[159] ?? DecodeAndCache(159, 2596, 3);
        }

        public static string GetText160()
        {
            return Cache[160] ?? DecodeAndCache(160, 2599, 3);
        }

        public static string GetText161()
        {
            return Cache[161] ?? DecodeAndCache(161, 2602, 3);
        }

        public static string GetText162()
        {
            return Cache[162] ?? DecodeAndCache(162, 2605, 3);
        }

        public static string GetText163()
        {
            return Cache[163] ?? DecodeAndCache(163, 2608, 3);
        }

        public static string GetText164()
        {
            return Cache[164] ?? DecodeAndCache(164, 2611, 3);
        }

        public static string GetText165()
        {
            return Cache[165] ?? DecodeAndCache(165, 2614, 3);
        }

        public static string GetText166()
        {
            return Cache[166] ?? DecodeAndCache(166, 2617, 3);
        }

        public static string GetText167()
        {
            return Cache[167] ?? DecodeAndCache(167, 2620, 3);
        }

        public static string GetText168()
        {
            // Reads two bytes at 2623; 2623 + 2 = 2625.
            return Cache[168] ?? DecodeAndCache(168, 2623, 2);
        }

        public static string GetText169()
        {
            return Cache[169] ?? DecodeAndCache(169, 2625, 3);
        }

        public static string GetText170()
        {
            return Cache[170] ?? DecodeAndCache(170, 2628, 3);
        }

        public static string GetText171()
        {
            return Cache[171] ?? DecodeAndCache(171, 2631, 2);
        }

        public static string GetText172()
        {
            return Cache[172] ?? DecodeAndCache(172, 2633, 3);
        }

        public static string GetText173()
        {
            return Cache[173] ?? DecodeAndCache(173, 2636, 3);
        }

        public static string GetText174()
        {
            return Cache[174] ?? DecodeAndCache(174, 2639, 3);
        }

        public static string GetText175()
        {
            return Cache[175] ?? DecodeAndCache(175, 2642, 3);
        }

        public static string GetText176()
        {
            return Cache[176] ?? DecodeAndCache(176, 2645, 3);
        }

        public static string GetText177()
        {
            return Cache[177] ?? DecodeAndCache(177, 2648, 3);
        }

        public static string GetText178()
        {
            return Cache[178] ?? DecodeAndCache(178, 2651, 3);
        }

        public static string GetText179()
        {
            return Cache[179] ?? DecodeAndCache(179, 2654, 3);
        }

        public static string GetText180()
        {
            // Reads two bytes at 2657, after the three-byte run 2633 through 2656.
            return Cache[180] ?? DecodeAndCache(180, 2657, 2);
        }

        public static string GetText181()
        {
            return Cache[181] ?? DecodeAndCache(181, 2659, 3);
        }

        public static string GetText182()
        {
            return Cache[182] ?? DecodeAndCache(182, 2662, 3);
        }

        public static string GetText183()
        {
            return Cache[183] ?? DecodeAndCache(183, 2665, 3);
        }

        public static string GetText184()
        {
            return Cache[184] ?? DecodeAndCache(184, 2668, 3);
        }

        public static string GetText185()
        {
            return Cache[185] ?? DecodeAndCache(185, 2671, 3);
        }

        public static string GetText186()
        {
            return Cache[186] ?? DecodeAndCache(186, 2674, 3);
        }

        public static string GetText187()
        {
            return Cache[187] ?? DecodeAndCache(187, 2677, 3);
        }

        public static string GetText188()
        {
            return Cache[188] ?? DecodeAndCache(188, 2680, 3);
        }

        public static string GetText189()
        {
            return Cache[189] ?? DecodeAndCache(189, 2683, 3);
        }

        public static string GetText190()
        {
            // Reads two bytes at 2686. The next three-byte run starts at 2688.
            return Cache[190] ?? DecodeAndCache(190, 2686, 2);
        }

        public static string GetText191()
        {
            return Cache[191] ?? DecodeAndCache(191, 2688, 3);
        }

        public static string GetText192()
        {
            return Cache[192] ?? DecodeAndCache(192, 2691, 3);
        }

        public static string GetText193()
        {
            return Cache[193] ?? DecodeAndCache(193, 2694, 3);
        }

        public static string GetText194()
        {
            return Cache[194] ?? DecodeAndCache(194, 2697, 3);
        }

        public static string GetText195()
        {
            return Cache[195] ?? DecodeAndCache(195, 2700, 3);
        }

        public static string GetText196()
        {
            // Inside the run that starts at 2688 (slot 191), offset = 2688 + 3 × (slot − 191).
            // Slot 196 gives 2688 + 15 = 2703, as written here.
            return Cache[196] ?? DecodeAndCache(196, 2703, 3);
        }

        public static string GetText197()
        {
            return Cache[197] ?? DecodeAndCache(197, 2706, 3);
        }

        public static string GetText198()
        {
            return Cache[198] ?? DecodeAndCache(198, 2709, 3);
        }

        public static string GetText199()
        {
            return Cache[199] ?? DecodeAndCache(199, 2712, 3);
        }

        public static string GetText200()
        {
            return Cache[200] ?? DecodeAndCache(200, 2715, 3);
        }

        public static string GetText201()
        {
            return Cache[201] ?? DecodeAndCache(201, 2718, 3);
        }

        public static string GetText202()
        {
            return Cache[202] ?? DecodeAndCache(202, 2721, 3);
        }

        public static string GetText203()
        {
            return Cache[203] ?? DecodeAndCache(203, 2724, 3);
        }

        public static string GetText204()
        {
            return Cache[204] ?? DecodeAndCache(204, 2727, 3);
        }

        public static string GetText205()
        {
            return Cache[205] ?? DecodeAndCache(205, 2730, 3);
        }

        public static string GetText206()
        {
            return Cache[206] ?? DecodeAndCache(206, 2733, 3);
        }

        public static string GetText207()
        {
            return Cache[207] ?? DecodeAndCache(207, 2736, 3);
        }

        public static string GetText208()
        {
            return Cache[208] ?? DecodeAndCache(208, 2739, 3);
        }

        public static string GetText209()
        {
            return Cache[209] ?? DecodeAndCache(209, 2742, 3);
        }

        public static string GetText210()
        {
            return Cache[210] ?? DecodeAndCache(210, 2745, 3);
        }

        public static string GetText211()
        {
            return Cache[211] ?? DecodeAndCache(211, 2748, 3);
        }

        public static string GetText212()
        {
            return Cache[212] ?? DecodeAndCache(212, 2751, 3);
        }

        public static string GetText213()
        {
            return Cache[213] ?? DecodeAndCache(213, 2754, 3);
        }

        public static string GetText214()
        {
            return Cache[214] ?? DecodeAndCache(214, 2757, 3);
        }

        public static string GetText215()
        {
            return Cache[215] ?? DecodeAndCache(215, 2760, 3);
        }

        public static string GetText216()
        {
            return Cache[216] ?? DecodeAndCache(216, 2763, 3);
        }

        public static string GetText217()
        {
            // A two-byte range at 2766 separates two long runs of three-byte ranges.
            return Cache[217] ?? DecodeAndCache(217, 2766, 2);
        }

        public static string GetText218()
        {
            return Cache[218] ?? DecodeAndCache(218, 2768, 3);
        }

        public static string GetText219()
        {
            return Cache[219] ?? DecodeAndCache(219, 2771, 3);
        }

        public static string GetText220()
        {
            return Cache[220] ?? DecodeAndCache(220, 2774, 3);
        }

        public static string GetText221()
        {
            return Cache[221] ?? DecodeAndCache(221, 2777, 3);
        }

        public static string GetText222()
        {
            return Cache[222] ?? DecodeAndCache(222, 2780, 3);
        }

        public static string GetText223()
        {
            return Cache[223] ?? DecodeAndCache(223, 2783, 3);
        }

        public static string GetText224()
        {
            return Cache[224] ?? DecodeAndCache(224, 2786, 3);
        }

        public static string GetText225()
        {
            return Cache[225] ?? DecodeAndCache(225, 2789, 3);
        }

        public static string GetText226()
        {
            return Cache[226] ?? DecodeAndCache(226, 2792, 3);
        }

        public static string GetText227()
        {
            return Cache[227] ?? DecodeAndCache(227, 2795, 3);
        }

        public static string GetText228()
        {
            return Cache[228] ?? DecodeAndCache(228, 2798, 3);
        }

        public static string GetText229()
        {
            return Cache[229] ?? DecodeAndCache(229, 2801, 3);
        }

        public static string GetText230()
        {
            return Cache[230] ?? DecodeAndCache(230, 2804, 3);
        }

        public static string GetText231()
        {
            return Cache[231] ?? DecodeAndCache(231, 2807, 3);
        }

        public static string GetText232()
        {
            return Cache[232] ?? DecodeAndCache(232, 2810, 3);
        }

        public static string GetText233()
        {
            return Cache[233] ?? DecodeAndCache(233, 2813, 3);
        }

        public static string GetText234()
        {
            return Cache[234] ?? DecodeAndCache(234, 2816, 3);
        }

        public static string GetText235()
        {
            return Cache[235] ?? DecodeAndCache(235, 2819, 3);
        }

        public static string GetText236()
        {
            // Slot 236: 2768 + 3 × (236 − 218) = 2768 + 54 = 2822, which matches the offset passed
            // here.
            return Cache[236] ?? DecodeAndCache(236, 2822, 3);
        }

        public static string GetText237()
        {
            return Cache[237] ?? DecodeAndCache(237, 2825, 3);
        }

        public static string GetText238()
        {
            return Cache[238] ?? DecodeAndCache(238, 2828, 3);
        }

        public static string GetText239()
        {
            return Cache[239] ?? DecodeAndCache(239, 2831, 3);
        }

        public static string GetText240()
        {
            return Cache[240] ?? DecodeAndCache(240, 2834, 3);
        }

        public static string GetText241()
        {
            return Cache[241] ?? DecodeAndCache(241, 2837, 3);
        }

        public static string GetText242()
        {
            return Cache[242] ?? DecodeAndCache(242, 2840, 3);
        }

        public static string GetText243()
        {
            return Cache[243] ?? DecodeAndCache(243, 2843, 3);
        }

        public static string GetText244()
        {
            return Cache[244] ?? DecodeAndCache(244, 2846, 3);
        }

        public static string GetText245()
        {
            return Cache[245] ?? DecodeAndCache(245, 2849, 3);
        }

        public static string GetText246()
        {
            return Cache[246] ?? DecodeAndCache(246, 2852, 3);
        }

        public static string GetText247()
        {
            return Cache[247] ?? DecodeAndCache(247, 2855, 3);
        }

        public static string GetText248()
        {
            return Cache[248] ?? DecodeAndCache(248, 2858, 3);
        }

        public static string GetText249()
        {
            return Cache[249] ?? DecodeAndCache(249, 2861, 3);
        }

        public static string GetText250()
        {
            return Cache[250] ?? DecodeAndCache(250, 2864, 3);
        }

        public static string GetText251()
        {
            return Cache[251] ?? DecodeAndCache(251, 2867, 3);
        }

        public static string GetText252()
        {
            return Cache[252] ?? DecodeAndCache(252, 2870, 3);
        }

        public static string GetText253()
        {
            return Cache[253] ?? DecodeAndCache(253, 2873, 3);
        }

        public static string GetText254()
        {
            return Cache[254] ?? DecodeAndCache(254, 2876, 3);
        }

        public static string GetText255()
        {
            return Cache[255] ?? DecodeAndCache(255, 2879, 3);
        }

        public static string GetText256()
        {
            return Cache[256] ?? DecodeAndCache(256, 2882, 3);
        }

        public static string GetText257()
        {
            return Cache[257] ?? DecodeAndCache(257, 2885, 3);
        }

        public static string GetText258()
        {
            // Reads two bytes at 2888; GetText259 resumes at 2890.
            return Cache[258] ?? DecodeAndCache(258, 2888, 2);
        }

        public static string GetText259()
        {
            return Cache[259] ?? DecodeAndCache(259, 2890, 3);
        }

        public static string GetText260()
        {
            return Cache[260] ?? DecodeAndCache(260, 2893, 3);
        }

        public static string GetText261()
        {
            return Cache[261] ?? DecodeAndCache(261, 2896, 3);
        }

        public static string GetText262()
        {
            return Cache[262] ?? DecodeAndCache(262, 2899, 3);
        }

        public static string GetText263()
        {
            return Cache[263] ?? DecodeAndCache(263, 2902, 3);
        }

        public static string GetText264()
        {
            return Cache[264] ?? DecodeAndCache(264, 2905, 3);
        }

        public static string GetText265()
        {
            return Cache[265] ?? DecodeAndCache(265, 2908, 3);
        }

        public static string GetText266()
        {
            return Cache[266] ?? DecodeAndCache(266, 2911, 3);
        }

        public static string GetText267()
        {
            return Cache[267] ?? DecodeAndCache(267, 2914, 3);
        }

        public static string GetText268()
        {
            return Cache[268] ?? DecodeAndCache(268, 2917, 3);
        }

        public static string GetText269()
        {
            return Cache[269] ?? DecodeAndCache(269, 2920, 3);
        }

        public static string GetText270()
        {
            return Cache[270] ?? DecodeAndCache(270, 2923, 3);
        }

        public static string GetText271()
        {
            return Cache[271] ?? DecodeAndCache(271, 2926, 3);
        }

        public static string GetText272()
        {
            // Reads two bytes at 2929, then three-byte ranges from 2931.
            return Cache[272] ?? DecodeAndCache(272, 2929, 2);
        }

        public static string GetText273()
        {
            return Cache[273] ?? DecodeAndCache(273, 2931, 3);
        }

        public static string GetText274()
        {
            return Cache[274] ?? DecodeAndCache(274, 2934, 3);
        }

        public static string GetText275()
        {
            return Cache[275] ?? DecodeAndCache(275, 2937, 3);
        }

        public static string GetText276()
        {
            return Cache[276] ?? DecodeAndCache(276, 2940, 3);
        }

        public static string GetText277()
        {
            return Cache[277] ?? DecodeAndCache(277, 2943, 3);
        }

        public static string GetText278()
        {
            return Cache[278] ?? DecodeAndCache(278, 2946, 3);
        }

        public static string GetText279()
        {
            return Cache[279] ?? DecodeAndCache(279, 2949, 3);
        }

        public static string GetText280()
        {
            // Reads two bytes at 2952; 2952 + 2 = 2954 starts the run for slot 281.
            return Cache[280] ?? DecodeAndCache(280, 2952, 2);
        }

        public static string GetText281()
        {
            return Cache[281] ?? DecodeAndCache(281, 2954, 3);
        }

        public static string GetText282()
        {
            return Cache[282] ?? DecodeAndCache(282, 2957, 3);
        }

        public static string GetText283()
        {
            return Cache[283] ?? DecodeAndCache(283, 2960, 3);
        }

        public static string GetText284()
        {
            return Cache[284] ?? DecodeAndCache(284, 2963, 3);
        }

        public static string GetText285()
        {
            return Cache[285] ?? DecodeAndCache(285, 2966, 3);
        }

        public static string GetText286()
        {
            return Cache[286] ?? DecodeAndCache(286, 2969, 3);
        }

        public static string GetText287()
        {
            return Cache[287] ?? DecodeAndCache(287, 2972, 3);
        }

        public static string GetText288()
        {
            return Cache[288] ?? DecodeAndCache(288, 2975, 3);
        }

        public static string GetText289()
        {
            return Cache[289] ?? DecodeAndCache(289, 2978, 3);
        }

        public static string GetText290()
        {
            return Cache[290] ?? DecodeAndCache(290, 2981, 3);
        }

        public static string GetText291()
        {
            return Cache[291] ?? DecodeAndCache(291, 2984, 3);
        }

        public static string GetText292()
        {
            return Cache[292] ?? DecodeAndCache(292, 2987, 3);
        }

        public static string GetText293()
        {
            return Cache[293] ?? DecodeAndCache(293, 2990, 3);
        }

        public static string GetText294()
        {
            return Cache[294] ?? DecodeAndCache(294, 2993, 3);
        }

        public static string GetText295()
        {
            return Cache[295] ?? DecodeAndCache(295, 2996, 3);
        }

        public static string GetText296()
        {
            return Cache[296] ?? DecodeAndCache(296, 2999, 3);
        }

        public static string GetText297()
        {
            return Cache[297] ?? DecodeAndCache(297, 3002, 3);
        }

        public static string GetText298()
        {
            return Cache[298] ?? DecodeAndCache(298, 3005, 3);
        }

        public static string GetText299()
        {
            return Cache[299] ?? DecodeAndCache(299, 3008, 3);
        }

        public static string GetText300()
        {
            // Within the run from slot 281 through slot 324, offset = 2954 + 3 × (slot − 281).
            // Slot 300 gives 2954 + 57 = 3011, matching this call.
            return Cache[300] ?? DecodeAndCache(300, 3011, 3);
        }

        public static string GetText301()
        {
            return Cache[301] ?? DecodeAndCache(301, 3014, 3);
        }

        public static string GetText302()
        {
            return Cache[302] ?? DecodeAndCache(302, 3017, 3);
        }

        public static string GetText303()
        {
            return Cache[303] ?? DecodeAndCache(303, 3020, 3);
        }

        public static string GetText304()
        {
            return Cache[304] ?? DecodeAndCache(304, 3023, 3);
        }

        public static string GetText305()
        {
            return Cache[305] ?? DecodeAndCache(305, 3026, 3);
        }

        public static string GetText306()
        {
            return Cache[306] ?? DecodeAndCache(306, 3029, 3);
        }

        public static string GetText307()
        {
            return Cache[307] ?? DecodeAndCache(307, 3032, 3);
        }

        public static string GetText308()
        {
            return Cache[308] ?? DecodeAndCache(308, 3035, 3);
        }

        public static string GetText309()
        {
            return Cache[309] ?? DecodeAndCache(309, 3038, 3);
        }

        public static string GetText310()
        {
            return Cache[310] ?? DecodeAndCache(310, 3041, 3);
        }

        public static string GetText311()
        {
            return Cache[311] ?? DecodeAndCache(311, 3044, 3);
        }

        public static string GetText312()
        {
            return Cache[312] ?? DecodeAndCache(312, 3047, 3);
        }

        public static string GetText313()
        {
            return Cache[313] ?? DecodeAndCache(313, 3050, 3);
        }

        public static string GetText314()
        {
            return Cache[314] ?? DecodeAndCache(314, 3053, 3);
        }

        public static string GetText315()
        {
            return Cache[315] ?? DecodeAndCache(315, 3056, 3);
        }

        public static string GetText316()
        {
            // 3059 + 3 = 3062, GetText317's offset.
            return Cache[316] ?? DecodeAndCache(316, 3059, 3);
        }

        public static string GetText317()
        {
            return Cache[317] ?? DecodeAndCache(317, 3062, 3);
        }

        public static string GetText318()
        {
            return Cache[318] ?? DecodeAndCache(318, 3065, 3);
        }

        public static string GetText319()
        {
            return Cache[319] ?? DecodeAndCache(319, 3068, 3);
        }

        public static string GetText320()
        {
            return Cache[320] ?? DecodeAndCache(320, 3071, 3);
        }

        public static string GetText321()
        {
            return Cache[321] ?? DecodeAndCache(321, 3074, 3);
        }

        public static string GetText322()
        {
            return Cache[322] ?? DecodeAndCache(322, 3077, 3);
        }

        public static string GetText323()
        {
            return Cache[323] ?? DecodeAndCache(323, 3080, 3);
        }

        public static string GetText324()
        {
            return Cache[324] ?? DecodeAndCache(324, 3083, 3);
        }

        public static string GetText325()
        {
            // Reads two bytes at 3086, so the next start is 3088.
            return Cache[325] ?? DecodeAndCache(325, 3086, 2);
        }

        public static string GetText326()
        {
            return Cache[326] ?? DecodeAndCache(326, 3088, 3);
        }

        public static string GetText327()
        {
            return Cache[327] ?? DecodeAndCache(327, 3091, 3);
        }

        public static string GetText328()
        {
            return Cache[328] ?? DecodeAndCache(328, 3094, 3);
        }

        public static string GetText329()
        {
            return Cache[329] ?? DecodeAndCache(329, 3097, 3);
        }

        public static string GetText330()
        {
            return Cache[330] ?? DecodeAndCache(330, 3100, 3);
        }

        public static string GetText331()
        {
            return Cache[331] ?? DecodeAndCache(331, 3103, 3);
        }

        public static string GetText332()
        {
            return Cache[332] ?? DecodeAndCache(332, 3106, 3);
        }

        public static string GetText333()
        {
            return Cache[333] ?? DecodeAndCache(333, 3109, 3);
        }

        public static string GetText334()
        {
            // Reads two bytes at 3112, so the next start is 3114.
            return Cache[334] ?? DecodeAndCache(334, 3112, 2);
        }

        public static string GetText335()
        {
            return Cache[335] ?? DecodeAndCache(335, 3114, 3);
        }

        public static string GetText336()
        {
            return Cache[336] ?? DecodeAndCache(336, 3117, 3);
        }

        public static string GetText337()
        {
            return Cache[337] ?? DecodeAndCache(337, 3120, 3);
        }

        public static string GetText338()
        {
            return Cache[338] ?? DecodeAndCache(338, 3123, 3);
        }

        public static string GetText339()
        {
            return Cache[339] ?? DecodeAndCache(339, 3126, 3);
        }

        public static string GetText340()
        {
            return Cache[340] ?? DecodeAndCache(340, 3129, 3);
        }

        public static string GetText341()
        {
            return Cache[341] ?? DecodeAndCache(341, 3132, 3);
        }

        public static string GetText342()
        {
            return Cache[342] ?? DecodeAndCache(342, 3135, 3);
        }

        public static string GetText343()
        {
            return Cache[343] ?? DecodeAndCache(343, 3138, 3);
        }

        public static string GetText344()
        {
            // Reads two bytes at 3141, so the next start is 3143.
            return Cache[344] ?? DecodeAndCache(344, 3141, 2);
        }

        public static string GetText345()
        {
            return Cache[345] ?? DecodeAndCache(345, 3143, 3);
        }

        public static string GetText346()
        {
            return Cache[346] ?? DecodeAndCache(346, 3146, 3);
        }

        public static string GetText347()
        {
            return Cache[347] ?? DecodeAndCache(347, 3149, 3);
        }

        public static string GetText348()
        {
            return Cache[348] ?? DecodeAndCache(348, 3152, 3);
        }

        public static string GetText349()
        {
            return Cache[349] ?? DecodeAndCache(349, 3155, 3);
        }

        public static string GetText350()
        {
            // Reads two bytes at 3158. GetText356 reads another two at 3175.
            return Cache[350] ?? DecodeAndCache(350, 3158, 2);
        }

        public static string GetText351()
        {
            return Cache[351] ?? DecodeAndCache(351, 3160, 3);
        }

        public static string GetText352()
        {
            return Cache[352] ?? DecodeAndCache(352, 3163, 3);
        }

        public static string GetText353()
        {
            return Cache[353] ?? DecodeAndCache(353, 3166, 3);
        }

        public static string GetText354()
        {
            return Cache[354] ?? DecodeAndCache(354, 3169, 3);
        }

        public static string GetText355()
        {
            return Cache[355] ?? DecodeAndCache(355, 3172, 3);
        }

        public static string GetText356()
        {
            return Cache[356] ?? DecodeAndCache(356, 3175, 2);
        }

        public static string GetText357()
        {
            return Cache[357] ?? DecodeAndCache(357, 3177, 3);
        }

        public static string GetText358()
        {
            return Cache[358] ?? DecodeAndCache(358, 3180, 3);
        }

        public static string GetText359()
        {
            return Cache[359] ?? DecodeAndCache(359, 3183, 3);
        }

        public static string GetText360()
        {
            return Cache[360] ?? DecodeAndCache(360, 3186, 3);
        }

        public static string GetText361()
        {
            // 3189 + 3 = 3192. Three-byte ranges continue up to the single byte at 3216.
            return Cache[361] ?? DecodeAndCache(361, 3189, 3);
        }

        public static string GetText362()
        {
            return Cache[362] ?? DecodeAndCache(362, 3192, 3);
        }

        public static string GetText363()
        {
            return Cache[363] ?? DecodeAndCache(363, 3195, 3);
        }

        public static string GetText364()
        {
            return Cache[364] ?? DecodeAndCache(364, 3198, 3);
        }

        public static string GetText365()
        {
            return Cache[365] ?? DecodeAndCache(365, 3201, 3);
        }

        public static string GetText366()
        {
            return Cache[366] ?? DecodeAndCache(366, 3204, 3);
        }

        public static string GetText367()
        {
            return Cache[367] ?? DecodeAndCache(367, 3207, 3);
        }

        public static string GetText368()
        {
            return Cache[368] ?? DecodeAndCache(368, 3210, 3);
        }

        public static string GetText369()
        {
            return Cache[369] ?? DecodeAndCache(369, 3213, 3);
        }

        public static string GetText370()
        {
            // The only single-byte range after slot 139: one byte at 3216, so GetText371 starts at
            // 3217.
            return Cache[370] ?? DecodeAndCache(370, 3216, 1);
        }

        public static string GetText371()
        {
            return Cache[371] ?? DecodeAndCache(371, 3217, 3);
        }

        public static string GetText372()
        {
            return Cache[372] ?? DecodeAndCache(372, 3220, 3);
        }

        public static string GetText373()
        {
            // Reads two bytes at 3223, leaving 3225 and 3228 for the last two getters.
            return Cache[373] ?? DecodeAndCache(373, 3223, 2);
        }

        public static string GetText374()
        {
            return Cache[374] ?? DecodeAndCache(374, 3225, 3);
        }

        public static string GetText375()
        {
            // The last range ends at 3228 + 3 = 3231, the smallest buffer length that lets every
            // getter succeed. Slot 375 is the highest, so the cache needs 376 elements. A new
            // string would take a range starting at 3231 and slot 376, with both arrays grown to
            // match.
            return Cache[375] ?? DecodeAndCache(375, 3228, 3);
        }
    }
}
