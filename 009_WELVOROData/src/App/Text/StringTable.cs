/*
 * Serves a fixed set of strings out of one shared UTF-8 byte array, decoding each string only when
 * it is first requested and keeping it for later calls. Each LiteralN accessor pairs slot N of
 * Cache with a byte range (offset, length) in EncodedData. It returns the slot when it is
 * non-null; otherwise it calls DecodeAndCache, which decodes that range, stores the string in the
 * slot and returns it. The ranges sit end to end from byte 0 up to byte 6467, with no gaps or
 * overlaps. So EncodedData must hold at least 6467 bytes, Cache at least 355 slots, and both must
 * be assigned before the first accessor call.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace App.Text;

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal partial class StringTable
{
	/// <summary>
	/// Holds the UTF-8 bytes of every string back to back, and each accessor reads only its own
	/// slice. It is not assigned in this class body and must be non-null before the first cache
	/// miss, or Encoding.GetString throws ArgumentNullException. A slice that runs past the end of
	/// the array throws ArgumentOutOfRangeException; the ranges used below need at least 6467
	/// bytes.
	/// </summary>
	internal static byte[] EncodedData;

	/// <summary>
	/// Stores decoded strings by index, and slot N belongs to LiteralN alone. Indices 0 through 354
	/// are used, so the array needs at least 355 elements or the lookup throws
	/// IndexOutOfRangeException. A null slot means the string has not been decoded yet, and nothing
	/// here clears a filled slot, so later calls skip decoding. If the array itself is null, every
	/// accessor throws NullReferenceException.
	/// </summary>
	internal static string[] Cache;

	/// <summary>
	/// Runs on a cache miss: it decodes length bytes from offset, stores the string in slot index
	/// and returns it, so each caller can write the lookup and the fallback as one ?? expression.
	/// It takes no lock. Two threads that miss the same slot at once each decode and each store;
	/// the strings are equal in content and the last store wins, but the two callers may hold
	/// different string instances.
	/// </summary>
	private static string DecodeAndCache(int index, int offset, int length)
	{
		// Length counts bytes, not characters, so a multi-byte UTF-8 sequence yields fewer chars
		// than length. Bytes that are not valid UTF-8 become U+FFFD, because Encoding.UTF8 uses a
		// replacement fallback instead of throwing. For example, offset 50 and length 5 read bytes
		// 50 through 54.
		string value = Encoding.UTF8.GetString(EncodedData, offset, length);
		// The string is stored before returning so the next call with this index hits the cache. A
		// zero-length slice would store the empty string, which is non-null and therefore also
		// counts as cached.
		Cache[index] = value;
		// Returns the reference just stored, so this caller and later hits share one instance
		// unless another thread overwrote the slot in between.
		return value;
	}

	/// <summary>
	/// Slot 0 covers bytes 0 through 49, the first 50 bytes of EncodedData. Every accessor below
	/// repeats this shape with its own slot number and byte range.
	/// </summary>
	public static string Literal0()
	{
		// On a hit, the ?? operator skips DecodeAndCache entirely, so EncodedData is read only by
		// a call that finds the slot still null.
		return Cache[0] ?? DecodeAndCache(0, 0, 50);
	}

	public static string Literal1()
	{
		// Offset 50 is where slot 0 ends (0 + 50), so these 5 bytes are 50 through 54. Each later
		// offset likewise equals the previous offset plus the previous length.
		return Cache[1] ?? DecodeAndCache(1, 50, 5);
	}

	public static string Literal2()
	{
		// Starts at 55 = 50 + 5 and spans 36 bytes, so it ends at 90, just before slot 3 at 91.
		return Cache[2] ?? DecodeAndCache(2, 55, 36);
	}

	public static string Literal3()
	{
		// Reads 7 bytes, 91 through 97; slot 4 then begins at 98 = 91 + 7.
		return Cache[3] ?? DecodeAndCache(3, 91, 7);
	}

	public static string Literal4()
	{
		return Cache[4] ?? DecodeAndCache(4, 98, 40);
	}

	public static string Literal5()
	{
		// Example: the first call finds Cache[5] null, decodes bytes 138 through 170 (33 bytes)
		// and stores the result. The second call returns Cache[5] without touching EncodedData.
		return Cache[5] ?? DecodeAndCache(5, 138, 33);
	}

	public static string Literal6()
	{
		// 55 bytes from 171 run through 225, which is why slot 7 starts at 226.
		return Cache[6] ?? DecodeAndCache(6, 171, 55);
	}

	public static string Literal7()
	{
		return Cache[7] ?? DecodeAndCache(7, 226, 5);
	}

	public static string Literal8()
	{
		// The index passed to DecodeAndCache and the Cache index read here must agree. If they
		// differed, a miss would fill another slot and this one would stay null, so every call
		// would decode again.
		return Cache[8] ?? DecodeAndCache(8, 231, 44);
	}

	public static string Literal9()
	{
		return Cache[9] ?? DecodeAndCache(9, 275, 23);
	}

	public static string Literal10()
	{
		// Three bytes at 298 give at most three characters, and only one if they form a single
		// three-byte UTF-8 sequence.
		return Cache[10] ?? DecodeAndCache(10, 298, 3);
	}

	public static string Literal11()
	{
		return Cache[11] ?? DecodeAndCache(11, 301, 9);
	}

	public static string Literal12()
	{
		return Cache[12] ?? DecodeAndCache(12, 310, 12);
	}

	public static string Literal13()
	{
		return Cache[13] ?? DecodeAndCache(13, 322, 10);
	}

	public static string Literal14()
	{
		return Cache[14] ?? DecodeAndCache(14, 332, 13);
	}

	public static string Literal15()
	{
		return Cache[15] ?? DecodeAndCache(15, 345, 12);
	}

	public static string Literal16()
	{
		return Cache[16] ?? DecodeAndCache(16, 357, 14);
	}

	public static string Literal17()
	{
		return Cache[17] ?? DecodeAndCache(17, 371, 15);
	}

	public static string Literal18()
	{
		return Cache[18] ?? DecodeAndCache(18, 386, 14);
	}

	public static string Literal19()
	{
		return Cache[19] ?? DecodeAndCache(19, 400, 18);
	}

	public static string Literal20()
	{
		return Cache[20] ?? DecodeAndCache(20, 418, 15);
	}

	public static string Literal21()
	{
		return Cache[21] ?? DecodeAndCache(21, 433, 14);
	}

	public static string Literal22()
	{
		return Cache[22] ?? DecodeAndCache(22, 447, 12);
	}

	public static string Literal23()
	{
		return Cache[23] ?? DecodeAndCache(23, 459, 16);
	}

	public static string Literal24()
	{
		return Cache[24] ?? DecodeAndCache(24, 475, 18);
	}

	public static string Literal25()
	{
		return Cache[25] ?? DecodeAndCache(25, 493, 19);
	}

	public static string Literal26()
	{
		return Cache[26] ?? DecodeAndCache(26, 512, 15);
	}

	public static string Literal27()
	{
		return Cache[27] ?? DecodeAndCache(27, 527, 18);
	}

	public static string Literal28()
	{
		return Cache[28] ?? DecodeAndCache(28, 545, 14);
	}

	public static string Literal29()
	{
		return Cache[29] ?? DecodeAndCache(29, 559, 13);
	}

	public static string Literal30()
	{
		return Cache[30] ?? DecodeAndCache(30, 572, 12);
	}

	public static string Literal31()
	{
		return Cache[31] ?? DecodeAndCache(31, 584, 14);
	}

	public static string Literal32()
	{
		// 20 bytes from 598 to 617; slot 33 picks up at 618.
		return Cache[32] ?? DecodeAndCache(32, 598, 20);
	}

	public static string Literal33()
	{
		return Cache[33] ?? DecodeAndCache(33, 618, 6);
	}

	public static string Literal34()
	{
		return Cache[34] ?? DecodeAndCache(34, 624, 4);
	}

	public static string Literal35()
	{
		return Cache[35] ?? DecodeAndCache(35, 628, 7);
	}

	public static string Literal36()
	{
		return Cache[36] ?? DecodeAndCache(36, 635, 26);
	}

	public static string Literal37()
	{
		return Cache[37] ?? DecodeAndCache(37, 661, 26);
	}

	public static string Literal38()
	{
		// Two bytes at 687 and 688, ending right where the one-byte slot 39 begins.
		return Cache[38] ?? DecodeAndCache(38, 687, 2);
	}

	public static string Literal39()
	{
		// A single byte at 689 always decodes to one character: either an ASCII character or, if
		// the byte is not valid on its own, U+FFFD.
		return Cache[39] ?? DecodeAndCache(39, 689, 1);
	}

	public static string Literal40()
	{
		return Cache[40] ?? DecodeAndCache(40, 690, 53);
	}

	public static string Literal41()
	{
		// At 115 bytes, 743 through 857, this is the longest slice in the table, so it produces
		// the longest string in chars only if its bytes are mostly single-byte characters.
		return Cache[41] ?? DecodeAndCache(41, 743, 115);
	}

	public static string Literal42()
	{
		return Cache[42] ?? DecodeAndCache(42, 858, 39);
	}

	public static string Literal43()
	{
		return Cache[43] ?? DecodeAndCache(43, 897, 10);
	}

	public static string Literal44()
	{
		return Cache[44] ?? DecodeAndCache(44, 907, 44);
	}

	public static string Literal45()
	{
		// 67 bytes from 951 through 1017, ending one byte before slot 46 at 1018.
		return Cache[45] ?? DecodeAndCache(45, 951, 67);
	}

	public static string Literal46()
	{
		// Slots 46 and 47 both span 41 bytes, at 1018 and 1059. Equal lengths say nothing about
		// equal content, since each slice is decoded separately.
		return Cache[46] ?? DecodeAndCache(46, 1018, 41);
	}

	public static string Literal47()
	{
		return Cache[47] ?? DecodeAndCache(47, 1059, 41);
	}

	public static string Literal48()
	{
		// 91 bytes from 1100 up to 1190; slot 49 follows at 1191 = 1100 + 91.
		return Cache[48] ?? DecodeAndCache(48, 1100, 91);
	}

	public static string Literal49()
	{
		return Cache[49] ?? DecodeAndCache(49, 1191, 4);
	}

	public static string Literal50()
	{
		return Cache[50] ?? DecodeAndCache(50, 1195, 58);
	}

	public static string Literal51()
	{
		return Cache[51] ?? DecodeAndCache(51, 1253, 29);
	}

	public static string Literal52()
	{
		return Cache[52] ?? DecodeAndCache(52, 1282, 49);
	}

	public static string Literal53()
	{
		return Cache[53] ?? DecodeAndCache(53, 1331, 30);
	}

	public static string Literal54()
	{
		return Cache[54] ?? DecodeAndCache(54, 1361, 19);
	}

	public static string Literal55()
	{
		return Cache[55] ?? DecodeAndCache(55, 1380, 10);
	}

	public static string Literal56()
	{
		return Cache[56] ?? DecodeAndCache(56, 1390, 16);
	}

	public static string Literal57()
	{
		return Cache[57] ?? DecodeAndCache(57, 1406, 19);
	}

	public static string Literal58()
	{
		return Cache[58] ?? DecodeAndCache(58, 1425, 24);
	}

	public static string Literal59()
	{
		return Cache[59] ?? DecodeAndCache(59, 1449, 8);
	}

	public static string Literal60()
	{
		// Bytes 1457 through 1468; the 12-byte length sets where slot 61 starts, 1469.
		return Cache[60] ?? DecodeAndCache(60, 1457, 12);
	}

	public static string Literal61()
	{
		return Cache[61] ?? DecodeAndCache(61, 1469, 13);
	}

	public static string Literal62()
	{
		return Cache[62] ?? DecodeAndCache(62, 1482, 9);
	}

	public static string Literal63()
	{
		return Cache[63] ?? DecodeAndCache(63, 1491, 13);
	}

	public static string Literal64()
	{
		return Cache[64] ?? DecodeAndCache(64, 1504, 16);
	}

	public static string Literal65()
	{
		return Cache[65] ?? DecodeAndCache(65, 1520, 23);
	}

	public static string Literal66()
	{
		return Cache[66] ?? DecodeAndCache(66, 1543, 8);
	}

	public static string Literal67()
	{
		return Cache[67] ?? DecodeAndCache(67, 1551, 15);
	}

	public static string Literal68()
	{
		return Cache[68] ?? DecodeAndCache(68, 1566, 17);
	}

	public static string Literal69()
	{
		return Cache[69] ?? DecodeAndCache(69, 1583, 14);
	}

	public static string Literal70()
	{
		return Cache[70] ?? DecodeAndCache(70, 1597, 13);
	}

	public static string Literal71()
	{
		return Cache[71] ?? DecodeAndCache(71, 1610, 14);
	}

	public static string Literal72()
	{
		// One byte at 1624, so slot 73 begins at 1625.
		return Cache[72] ?? DecodeAndCache(72, 1624, 1);
	}

	public static string Literal73()
	{
		return Cache[73] ?? DecodeAndCache(73, 1625, 22);
	}

	public static string Literal74()
	{
		return Cache[74] ?? DecodeAndCache(74, 1647, 41);
	}

	public static string Literal75()
	{
		return Cache[75] ?? DecodeAndCache(75, 1688, 7);
	}

	public static string Literal76()
	{
		return Cache[76] ?? DecodeAndCache(76, 1695, 14);
	}

	public static string Literal77()
	{
		return Cache[77] ?? DecodeAndCache(77, 1709, 2);
	}

	public static string Literal78()
	{
		return Cache[78] ?? DecodeAndCache(78, 1711, 22);
	}

	public static string Literal79()
	{
		return Cache[79] ?? DecodeAndCache(79, 1733, 11);
	}

	public static string Literal80()
	{
		return Cache[80] ?? DecodeAndCache(80, 1744, 16);
	}

	public static string Literal81()
	{
		return Cache[81] ?? DecodeAndCache(81, 1760, 12);
	}

	public static string Literal82()
	{
		// Covers bytes 1772 through 1816 (45 bytes), leaving 1817 for the 4-byte slot 83.
		return Cache[82] ?? DecodeAndCache(82, 1772, 45);
	}

	public static string Literal83()
	{
		return Cache[83] ?? DecodeAndCache(83, 1817, 4);
	}

	public static string Literal84()
	{
		return Cache[84] ?? DecodeAndCache(84, 1821, 1);
	}

	public static string Literal85()
	{
		// Starts at 1822, right after the one-byte slot 84 at 1821, and spans 57 bytes to 1878.
		return Cache[85] ?? DecodeAndCache(85, 1822, 57);
	}

	public static string Literal86()
	{
		return Cache[86] ?? DecodeAndCache(86, 1879, 10);
	}

	public static string Literal87()
	{
		return Cache[87] ?? DecodeAndCache(87, 1889, 10);
	}

	public static string Literal88()
	{
		return Cache[88] ?? DecodeAndCache(88, 1899, 6);
	}

	public static string Literal89()
	{
		return Cache[89] ?? DecodeAndCache(89, 1905, 6);
	}

	public static string Literal90()
	{
		return Cache[90] ?? DecodeAndCache(90, 1911, 11);
	}

	public static string Literal91()
	{
		return Cache[91] ?? DecodeAndCache(91, 1922, 7);
	}

	public static string Literal92()
	{
		// 55 bytes at 1929, through 1983; slot 93 starts at 1984.
		return Cache[92] ?? DecodeAndCache(92, 1929, 55);
	}

	public static string Literal93()
	{
		return Cache[93] ?? DecodeAndCache(93, 1984, 16);
	}

	public static string Literal94()
	{
		return Cache[94] ?? DecodeAndCache(94, 2000, 34);
	}

	public static string Literal95()
	{
		return Cache[95] ?? DecodeAndCache(95, 2034, 15);
	}

	public static string Literal96()
	{
		return Cache[96] ?? DecodeAndCache(96, 2049, 7);
	}

	public static string Literal97()
	{
		return Cache[97] ?? DecodeAndCache(97, 2056, 7);
	}

	public static string Literal98()
	{
		return Cache[98] ?? DecodeAndCache(98, 2063, 18);
	}

	public static string Literal99()
	{
		return Cache[99] ?? DecodeAndCache(99, 2081, 2);
	}

	public static string Literal100()
	{
		// Bytes 2083 through 2106; 2083 itself is the end of the 2-byte slot 99 at 2081.
		return Cache[100] ?? DecodeAndCache(100, 2083, 24);
	}

	public static string Literal101()
	{
		return Cache[101] ?? DecodeAndCache(101, 2107, 16);
	}

	public static string Literal102()
	{
		return Cache[102] ?? DecodeAndCache(102, 2123, 3);
	}

	public static string Literal103()
	{
		return Cache[103] ?? DecodeAndCache(103, 2126, 7);
	}

	public static string Literal104()
	{
		return Cache[104] ?? DecodeAndCache(104, 2133, 13);
	}

	public static string Literal105()
	{
		return Cache[105] ?? DecodeAndCache(105, 2146, 14);
	}

	public static string Literal106()
	{
		return Cache[106] ?? DecodeAndCache(106, 2160, 10);
	}

	public static string Literal107()
	{
		return Cache[107] ?? DecodeAndCache(107, 2170, 15);
	}

	public static string Literal108()
	{
		return Cache[108] ?? DecodeAndCache(108, 2185, 10);
	}

	public static string Literal109()
	{
		// 60 bytes from 2195 through 2254, so slot 110 begins at 2255.
		return Cache[109] ?? DecodeAndCache(109, 2195, 60);
	}

	public static string Literal110()
	{
		return Cache[110] ?? DecodeAndCache(110, 2255, 36);
	}

	public static string Literal111()
	{
		// 76 bytes from 2291 through 2366; slot 112 follows at 2367 with 71 bytes.
		return Cache[111] ?? DecodeAndCache(111, 2291, 76);
	}

	public static string Literal112()
	{
		return Cache[112] ?? DecodeAndCache(112, 2367, 71);
	}

	public static string Literal113()
	{
		// Opens a run of twelve 3-byte slices, slots 113 through 124, at offsets 2438, 2441 and so
		// on, each three bytes past the last.
		return Cache[113] ?? DecodeAndCache(113, 2438, 3);
	}

	public static string Literal114()
	{
		return Cache[114] ?? DecodeAndCache(114, 2441, 3);
	}

	public static string Literal115()
	{
		return Cache[115] ?? DecodeAndCache(115, 2444, 3);
	}

	public static string Literal116()
	{
		return Cache[116] ?? DecodeAndCache(116, 2447, 3);
	}

	public static string Literal117()
	{
		return Cache[117] ?? DecodeAndCache(117, 2450, 3);
	}

	public static string Literal118()
	{
		return Cache[118] ?? DecodeAndCache(118, 2453, 3);
	}

	public static string Literal119()
	{
		return Cache[119] ?? DecodeAndCache(119, 2456, 3);
	}

	public static string Literal120()
	{
		return Cache[120] ?? DecodeAndCache(120, 2459, 3);
	}

	public static string Literal121()
	{
		return Cache[121] ?? DecodeAndCache(121, 2462, 3);
	}

	public static string Literal122()
	{
		return Cache[122] ?? DecodeAndCache(122, 2465, 3);
	}

	public static string Literal123()
	{
		return Cache[123] ?? DecodeAndCache(123, 2468, 3);
	}

	public static string Literal124()
	{
		// Last of the 3-byte run: 2471 through 2473. Slot 125 therefore starts at 2474.
		return Cache[124] ?? DecodeAndCache(124, 2471, 3);
	}

	public static string Literal125()
	{
		// 8 bytes at 2474 break the run of 3-byte slices, ending at 2481.
		return Cache[125] ?? DecodeAndCache(125, 2474, 8);
	}

	public static string Literal126()
	{
		return Cache[126] ?? DecodeAndCache(126, 2482, 16);
	}

	public static string Literal127()
	{
		return Cache[127] ?? DecodeAndCache(127, 2498, 3);
	}

	public static string Literal128()
	{
		return Cache[128] ?? DecodeAndCache(128, 2501, 4);
	}

	public static string Literal129()
	{
		return Cache[129] ?? DecodeAndCache(129, 2505, 11);
	}

	public static string Literal130()
	{
		return Cache[130] ?? DecodeAndCache(130, 2516, 2);
	}

	public static string Literal131()
	{
		return Cache[131] ?? DecodeAndCache(131, 2518, 6);
	}

	public static string Literal132()
	{
		return Cache[132] ?? DecodeAndCache(132, 2524, 8);
	}

	public static string Literal133()
	{
		return Cache[133] ?? DecodeAndCache(133, 2532, 8);
	}

	public static string Literal134()
	{
		return Cache[134] ?? DecodeAndCache(134, 2540, 19);
	}

	public static string Literal135()
	{
		return Cache[135] ?? DecodeAndCache(135, 2559, 9);
	}

	public static string Literal136()
	{
		return Cache[136] ?? DecodeAndCache(136, 2568, 9);
	}

	public static string Literal137()
	{
		// 25 bytes, 2577 through 2601; slot 138 starts at 2602.
		return Cache[137] ?? DecodeAndCache(137, 2577, 25);
	}

	public static string Literal138()
	{
		return Cache[138] ?? DecodeAndCache(138, 2602, 11);
	}

	public static string Literal139()
	{
		return Cache[139] ?? DecodeAndCache(139, 2613, 21);
	}

	public static string Literal140()
	{
		return Cache[140] ?? DecodeAndCache(140, 2634, 19);
	}

	public static string Literal141()
	{
		return Cache[141] ?? DecodeAndCache(141, 2653, 13);
	}

	public static string Literal142()
	{
		return Cache[142] ?? DecodeAndCache(142, 2666, 13);
	}

	public static string Literal143()
	{
		return Cache[143] ?? DecodeAndCache(143, 2679, 10);
	}

	public static string Literal144()
	{
		return Cache[144] ?? DecodeAndCache(144, 2689, 6);
	}

	public static string Literal145()
	{
		return Cache[145] ?? DecodeAndCache(145, 2695, 4);
	}

	public static string Literal146()
	{
		return Cache[146] ?? DecodeAndCache(146, 2699, 5);
	}

	public static string Literal147()
	{
		return Cache[147] ?? DecodeAndCache(147, 2704, 13);
	}

	public static string Literal148()
	{
		// 27 bytes at 2717 reach 2743, so slot 149 opens at 2744.
		return Cache[148] ?? DecodeAndCache(148, 2717, 27);
	}

	public static string Literal149()
	{
		return Cache[149] ?? DecodeAndCache(149, 2744, 12);
	}

	public static string Literal150()
	{
		return Cache[150] ?? DecodeAndCache(150, 2756, 17);
	}

	public static string Literal151()
	{
		return Cache[151] ?? DecodeAndCache(151, 2773, 21);
	}

	public static string Literal152()
	{
		return Cache[152] ?? DecodeAndCache(152, 2794, 12);
	}

	public static string Literal153()
	{
		return Cache[153] ?? DecodeAndCache(153, 2806, 17);
	}

	public static string Literal154()
	{
		return Cache[154] ?? DecodeAndCache(154, 2823, 15);
	}

	public static string Literal155()
	{
		return Cache[155] ?? DecodeAndCache(155, 2838, 17);
	}

	public static string Literal156()
	{
		return Cache[156] ?? DecodeAndCache(156, 2855, 19);
	}

	public static string Literal157()
	{
		return Cache[157] ?? DecodeAndCache(157, 2874, 10);
	}

	public static string Literal158()
	{
		return Cache[158] ?? DecodeAndCache(158, 2884, 15);
	}

	public static string Literal159()
	{
		return Cache[159] ?? DecodeAndCache(159, 2899, 17);
	}

	public static string Literal160()
	{
		// A one-byte slice at 2916. A non-ASCII byte here would decode as U+FFFD, not as a
		// character from a longer sequence.
		return Cache[160] ?? DecodeAndCache(160, 2916, 1);
	}

	public static string Literal161()
	{
		return Cache[161] ?? DecodeAndCache(161, 2917, 9);
	}

	public static string Literal162()
	{
		return Cache[162] ?? DecodeAndCache(162, 2926, 7);
	}

	public static string Literal163()
	{
		return Cache[163] ?? DecodeAndCache(163, 2933, 13);
	}

	public static string Literal164()
	{
		return Cache[164] ?? DecodeAndCache(164, 2946, 15);
	}

	public static string Literal165()
	{
		return Cache[165] ?? DecodeAndCache(165, 2961, 27);
	}

	public static string Literal166()
	{
		return Cache[166] ?? DecodeAndCache(166, 2988, 21);
	}

	public static string Literal167()
	{
		return Cache[167] ?? DecodeAndCache(167, 3009, 11);
	}

	public static string Literal168()
	{
		// 51 bytes, 3020 through 3070; the following 3-byte slot starts at 3071.
		return Cache[168] ?? DecodeAndCache(168, 3020, 51);
	}

	public static string Literal169()
	{
		return Cache[169] ?? DecodeAndCache(169, 3071, 3);
	}

	public static string Literal170()
	{
		return Cache[170] ?? DecodeAndCache(170, 3074, 4);
	}

	public static string Literal171()
	{
		return Cache[171] ?? DecodeAndCache(171, 3078, 7);
	}

	public static string Literal172()
	{
		return Cache[172] ?? DecodeAndCache(172, 3085, 13);
	}

	public static string Literal173()
	{
		return Cache[173] ?? DecodeAndCache(173, 3098, 5);
	}

	public static string Literal174()
	{
		return Cache[174] ?? DecodeAndCache(174, 3103, 4);
	}

	public static string Literal175()
	{
		return Cache[175] ?? DecodeAndCache(175, 3107, 24);
	}

	public static string Literal176()
	{
		return Cache[176] ?? DecodeAndCache(176, 3131, 13);
	}

	public static string Literal177()
	{
		return Cache[177] ?? DecodeAndCache(177, 3144, 15);
	}

	public static string Literal178()
	{
		return Cache[178] ?? DecodeAndCache(178, 3159, 13);
	}

	public static string Literal179()
	{
		return Cache[179] ?? DecodeAndCache(179, 3172, 11);
	}

	public static string Literal180()
	{
		// 3183 + 21 = 3204, the offset of slot 181.
		return Cache[180] ?? DecodeAndCache(180, 3183, 21);
	}

	public static string Literal181()
	{
		return Cache[181] ?? DecodeAndCache(181, 3204, 13);
	}

	public static string Literal182()
	{
		return Cache[182] ?? DecodeAndCache(182, 3217, 25);
	}

	public static string Literal183()
	{
		return Cache[183] ?? DecodeAndCache(183, 3242, 8);
	}

	public static string Literal184()
	{
		return Cache[184] ?? DecodeAndCache(184, 3250, 14);
	}

	public static string Literal185()
	{
		return Cache[185] ?? DecodeAndCache(185, 3264, 15);
	}

	public static string Literal186()
	{
		return Cache[186] ?? DecodeAndCache(186, 3279, 9);
	}

	public static string Literal187()
	{
		return Cache[187] ?? DecodeAndCache(187, 3288, 9);
	}

	public static string Literal188()
	{
		return Cache[188] ?? DecodeAndCache(188, 3297, 10);
	}

	public static string Literal189()
	{
		return Cache[189] ?? DecodeAndCache(189, 3307, 13);
	}

	public static string Literal190()
	{
		return Cache[190] ?? DecodeAndCache(190, 3320, 8);
	}

	public static string Literal191()
	{
		return Cache[191] ?? DecodeAndCache(191, 3328, 12);
	}

	public static string Literal192()
	{
		return Cache[192] ?? DecodeAndCache(192, 3340, 22);
	}

	public static string Literal193()
	{
		return Cache[193] ?? DecodeAndCache(193, 3362, 13);
	}

	public static string Literal194()
	{
		return Cache[194] ?? DecodeAndCache(194, 3375, 8);
	}

	public static string Literal195()
	{
		return Cache[195] ?? DecodeAndCache(195, 3383, 10);
	}

	public static string Literal196()
	{
		// 4 bytes at 3393 hold between one and four characters, depending on how many bytes each
		// UTF-8 sequence uses.
		return Cache[196] ?? DecodeAndCache(196, 3393, 4);
	}

	public static string Literal197()
	{
		return Cache[197] ?? DecodeAndCache(197, 3397, 5);
	}

	public static string Literal198()
	{
		return Cache[198] ?? DecodeAndCache(198, 3402, 6);
	}

	public static string Literal199()
	{
		return Cache[199] ?? DecodeAndCache(199, 3408, 12);
	}

	public static string Literal200()
	{
		return Cache[200] ?? DecodeAndCache(200, 3420, 12);
	}

	public static string Literal201()
	{
		return Cache[201] ?? DecodeAndCache(201, 3432, 5);
	}

	public static string Literal202()
	{
		return Cache[202] ?? DecodeAndCache(202, 3437, 4);
	}

	public static string Literal203()
	{
		return Cache[203] ?? DecodeAndCache(203, 3441, 9);
	}

	public static string Literal204()
	{
		return Cache[204] ?? DecodeAndCache(204, 3450, 8);
	}

	public static string Literal205()
	{
		return Cache[205] ?? DecodeAndCache(205, 3458, 16);
	}

	public static string Literal206()
	{
		return Cache[206] ?? DecodeAndCache(206, 3474, 4);
	}

	public static string Literal207()
	{
		return Cache[207] ?? DecodeAndCache(207, 3478, 5);
	}

	public static string Literal208()
	{
		return Cache[208] ?? DecodeAndCache(208, 3483, 2);
	}

	public static string Literal209()
	{
		// 69 bytes, 3485 through 3553; slot 210 begins at 3554.
		return Cache[209] ?? DecodeAndCache(209, 3485, 69);
	}

	public static string Literal210()
	{
		// A 100-byte slice from 3554 to 3653, the second longest here after slot 41.
		return Cache[210] ?? DecodeAndCache(210, 3554, 100);
	}

	public static string Literal211()
	{
		return Cache[211] ?? DecodeAndCache(211, 3654, 17);
	}

	public static string Literal212()
	{
		// 72 bytes from 3671 through 3742. Slots 232 and 352 also span 72 bytes, but at different
		// offsets.
		return Cache[212] ?? DecodeAndCache(212, 3671, 72);
	}

	public static string Literal213()
	{
		return Cache[213] ?? DecodeAndCache(213, 3743, 10);
	}

	public static string Literal214()
	{
		return Cache[214] ?? DecodeAndCache(214, 3753, 28);
	}

	public static string Literal215()
	{
		return Cache[215] ?? DecodeAndCache(215, 3781, 3);
	}

	public static string Literal216()
	{
		return Cache[216] ?? DecodeAndCache(216, 3784, 3);
	}

	public static string Literal217()
	{
		return Cache[217] ?? DecodeAndCache(217, 3787, 4);
	}

	public static string Literal218()
	{
		return Cache[218] ?? DecodeAndCache(218, 3791, 18);
	}

	public static string Literal219()
	{
		return Cache[219] ?? DecodeAndCache(219, 3809, 5);
	}

	public static string Literal220()
	{
		return Cache[220] ?? DecodeAndCache(220, 3814, 5);
	}

	public static string Literal221()
	{
		return Cache[221] ?? DecodeAndCache(221, 3819, 3);
	}

	public static string Literal222()
	{
		return Cache[222] ?? DecodeAndCache(222, 3822, 6);
	}

	public static string Literal223()
	{
		return Cache[223] ?? DecodeAndCache(223, 3828, 6);
	}

	public static string Literal224()
	{
		return Cache[224] ?? DecodeAndCache(224, 3834, 8);
	}

	public static string Literal225()
	{
		return Cache[225] ?? DecodeAndCache(225, 3842, 9);
	}

	public static string Literal226()
	{
		return Cache[226] ?? DecodeAndCache(226, 3851, 11);
	}

	public static string Literal227()
	{
		return Cache[227] ?? DecodeAndCache(227, 3862, 7);
	}

	public static string Literal228()
	{
		// Bytes 3869 through 3902 (34 bytes), then slot 229 at 3903.
		return Cache[228] ?? DecodeAndCache(228, 3869, 34);
	}

	public static string Literal229()
	{
		return Cache[229] ?? DecodeAndCache(229, 3903, 31);
	}

	public static string Literal230()
	{
		return Cache[230] ?? DecodeAndCache(230, 3934, 3);
	}

	public static string Literal231()
	{
		return Cache[231] ?? DecodeAndCache(231, 3937, 23);
	}

	public static string Literal232()
	{
		// 72 bytes at 3960, ending at 4031; slot 233 starts at 4032.
		return Cache[232] ?? DecodeAndCache(232, 3960, 72);
	}

	public static string Literal233()
	{
		return Cache[233] ?? DecodeAndCache(233, 4032, 27);
	}

	public static string Literal234()
	{
		return Cache[234] ?? DecodeAndCache(234, 4059, 27);
	}

	public static string Literal235()
	{
		return Cache[235] ?? DecodeAndCache(235, 4086, 39);
	}

	public static string Literal236()
	{
		return Cache[236] ?? DecodeAndCache(236, 4125, 68);
	}

	public static string Literal237()
	{
		return Cache[237] ?? DecodeAndCache(237, 4193, 16);
	}

	public static string Literal238()
	{
		return Cache[238] ?? DecodeAndCache(238, 4209, 23);
	}

	public static string Literal239()
	{
		return Cache[239] ?? DecodeAndCache(239, 4232, 22);
	}

	public static string Literal240()
	{
		return Cache[240] ?? DecodeAndCache(240, 4254, 15);
	}

	public static string Literal241()
	{
		// One byte at 4269; slot 242 continues at 4270.
		return Cache[241] ?? DecodeAndCache(241, 4269, 1);
	}

	public static string Literal242()
	{
		return Cache[242] ?? DecodeAndCache(242, 4270, 8);
	}

	public static string Literal243()
	{
		return Cache[243] ?? DecodeAndCache(243, 4278, 6);
	}

	public static string Literal244()
	{
		// Another single byte, at 4284, with slot 245 starting at 4285.
		return Cache[244] ?? DecodeAndCache(244, 4284, 1);
	}

	public static string Literal245()
	{
		return Cache[245] ?? DecodeAndCache(245, 4285, 4);
	}

	public static string Literal246()
	{
		return Cache[246] ?? DecodeAndCache(246, 4289, 12);
	}

	public static string Literal247()
	{
		return Cache[247] ?? DecodeAndCache(247, 4301, 33);
	}

	public static string Literal248()
	{
		// 51 bytes from 4334 through 4384.
		return Cache[248] ?? DecodeAndCache(248, 4334, 51);
	}

	public static string Literal249()
	{
		return Cache[249] ?? DecodeAndCache(249, 4385, 26);
	}

	public static string Literal250()
	{
		return Cache[250] ?? DecodeAndCache(250, 4411, 12);
	}

	public static string Literal251()
	{
		return Cache[251] ?? DecodeAndCache(251, 4423, 11);
	}

	public static string Literal252()
	{
		return Cache[252] ?? DecodeAndCache(252, 4434, 15);
	}

	public static string Literal253()
	{
		return Cache[253] ?? DecodeAndCache(253, 4449, 11);
	}

	public static string Literal254()
	{
		return Cache[254] ?? DecodeAndCache(254, 4460, 9);
	}

	public static string Literal255()
	{
		return Cache[255] ?? DecodeAndCache(255, 4469, 28);
	}

	public static string Literal256()
	{
		return Cache[256] ?? DecodeAndCache(256, 4497, 6);
	}

	public static string Literal257()
	{
		return Cache[257] ?? DecodeAndCache(257, 4503, 32);
	}

	public static string Literal258()
	{
		// 49 bytes at 4535 run to 4583, and slot 259 starts at 4584.
		return Cache[258] ?? DecodeAndCache(258, 4535, 49);
	}

	public static string Literal259()
	{
		return Cache[259] ?? DecodeAndCache(259, 4584, 36);
	}

	public static string Literal260()
	{
		return Cache[260] ?? DecodeAndCache(260, 4620, 39);
	}

	public static string Literal261()
	{
		return Cache[261] ?? DecodeAndCache(261, 4659, 36);
	}

	public static string Literal262()
	{
		return Cache[262] ?? DecodeAndCache(262, 4695, 31);
	}

	public static string Literal263()
	{
		return Cache[263] ?? DecodeAndCache(263, 4726, 38);
	}

	public static string Literal264()
	{
		return Cache[264] ?? DecodeAndCache(264, 4764, 25);
	}

	public static string Literal265()
	{
		return Cache[265] ?? DecodeAndCache(265, 4789, 44);
	}

	public static string Literal266()
	{
		return Cache[266] ?? DecodeAndCache(266, 4833, 22);
	}

	public static string Literal267()
	{
		return Cache[267] ?? DecodeAndCache(267, 4855, 6);
	}

	public static string Literal268()
	{
		return Cache[268] ?? DecodeAndCache(268, 4861, 34);
	}

	public static string Literal269()
	{
		return Cache[269] ?? DecodeAndCache(269, 4895, 32);
	}

	public static string Literal270()
	{
		return Cache[270] ?? DecodeAndCache(270, 4927, 23);
	}

	public static string Literal271()
	{
		return Cache[271] ?? DecodeAndCache(271, 4950, 21);
	}

	public static string Literal272()
	{
		return Cache[272] ?? DecodeAndCache(272, 4971, 9);
	}

	public static string Literal273()
	{
		// 64 bytes, 4980 through 5043.
		return Cache[273] ?? DecodeAndCache(273, 4980, 64);
	}

	public static string Literal274()
	{
		// Begins three consecutive 27-byte slices, slots 274 to 276, at 5044, 5071 and 5098.
		return Cache[274] ?? DecodeAndCache(274, 5044, 27);
	}

	public static string Literal275()
	{
		return Cache[275] ?? DecodeAndCache(275, 5071, 27);
	}

	public static string Literal276()
	{
		return Cache[276] ?? DecodeAndCache(276, 5098, 27);
	}

	public static string Literal277()
	{
		return Cache[277] ?? DecodeAndCache(277, 5125, 20);
	}

	public static string Literal278()
	{
		return Cache[278] ?? DecodeAndCache(278, 5145, 9);
	}

	public static string Literal279()
	{
		return Cache[279] ?? DecodeAndCache(279, 5154, 18);
	}

	public static string Literal280()
	{
		return Cache[280] ?? DecodeAndCache(280, 5172, 16);
	}

	public static string Literal281()
	{
		return Cache[281] ?? DecodeAndCache(281, 5188, 10);
	}

	public static string Literal282()
	{
		// 35 bytes at 5198 through 5232; slot 283 starts at 5233.
		return Cache[282] ?? DecodeAndCache(282, 5198, 35);
	}

	public static string Literal283()
	{
		return Cache[283] ?? DecodeAndCache(283, 5233, 34);
	}

	public static string Literal284()
	{
		return Cache[284] ?? DecodeAndCache(284, 5267, 23);
	}

	public static string Literal285()
	{
		return Cache[285] ?? DecodeAndCache(285, 5290, 17);
	}

	public static string Literal286()
	{
		return Cache[286] ?? DecodeAndCache(286, 5307, 14);
	}

	public static string Literal287()
	{
		return Cache[287] ?? DecodeAndCache(287, 5321, 22);
	}

	public static string Literal288()
	{
		return Cache[288] ?? DecodeAndCache(288, 5343, 7);
	}

	public static string Literal289()
	{
		return Cache[289] ?? DecodeAndCache(289, 5350, 10);
	}

	public static string Literal290()
	{
		return Cache[290] ?? DecodeAndCache(290, 5360, 9);
	}

	public static string Literal291()
	{
		return Cache[291] ?? DecodeAndCache(291, 5369, 15);
	}

	public static string Literal292()
	{
		return Cache[292] ?? DecodeAndCache(292, 5384, 25);
	}

	public static string Literal293()
	{
		return Cache[293] ?? DecodeAndCache(293, 5409, 7);
	}

	public static string Literal294()
	{
		return Cache[294] ?? DecodeAndCache(294, 5416, 30);
	}

	public static string Literal295()
	{
		return Cache[295] ?? DecodeAndCache(295, 5446, 13);
	}

	public static string Literal296()
	{
		return Cache[296] ?? DecodeAndCache(296, 5459, 19);
	}

	public static string Literal297()
	{
		return Cache[297] ?? DecodeAndCache(297, 5478, 17);
	}

	public static string Literal298()
	{
		return Cache[298] ?? DecodeAndCache(298, 5495, 16);
	}

	public static string Literal299()
	{
		return Cache[299] ?? DecodeAndCache(299, 5511, 10);
	}

	public static string Literal300()
	{
		return Cache[300] ?? DecodeAndCache(300, 5521, 17);
	}

	public static string Literal301()
	{
		return Cache[301] ?? DecodeAndCache(301, 5538, 20);
	}

	public static string Literal302()
	{
		return Cache[302] ?? DecodeAndCache(302, 5558, 9);
	}

	public static string Literal303()
	{
		return Cache[303] ?? DecodeAndCache(303, 5567, 16);
	}

	public static string Literal304()
	{
		return Cache[304] ?? DecodeAndCache(304, 5583, 4);
	}

	public static string Literal305()
	{
		// 32 bytes from 5587 to 5618.
		return Cache[305] ?? DecodeAndCache(305, 5587, 32);
	}

	public static string Literal306()
	{
		return Cache[306] ?? DecodeAndCache(306, 5619, 30);
	}

	public static string Literal307()
	{
		return Cache[307] ?? DecodeAndCache(307, 5649, 34);
	}

	public static string Literal308()
	{
		return Cache[308] ?? DecodeAndCache(308, 5683, 26);
	}

	public static string Literal309()
	{
		return Cache[309] ?? DecodeAndCache(309, 5709, 11);
	}

	public static string Literal310()
	{
		return Cache[310] ?? DecodeAndCache(310, 5720, 11);
	}

	public static string Literal311()
	{
		return Cache[311] ?? DecodeAndCache(311, 5731, 13);
	}

	public static string Literal312()
	{
		// 31 bytes, 5744 through 5774; slot 313 starts at 5775.
		return Cache[312] ?? DecodeAndCache(312, 5744, 31);
	}

	public static string Literal313()
	{
		return Cache[313] ?? DecodeAndCache(313, 5775, 7);
	}

	public static string Literal314()
	{
		return Cache[314] ?? DecodeAndCache(314, 5782, 9);
	}

	public static string Literal315()
	{
		return Cache[315] ?? DecodeAndCache(315, 5791, 15);
	}

	public static string Literal316()
	{
		return Cache[316] ?? DecodeAndCache(316, 5806, 12);
	}

	public static string Literal317()
	{
		return Cache[317] ?? DecodeAndCache(317, 5818, 22);
	}

	public static string Literal318()
	{
		return Cache[318] ?? DecodeAndCache(318, 5840, 21);
	}

	public static string Literal319()
	{
		return Cache[319] ?? DecodeAndCache(319, 5861, 13);
	}

	public static string Literal320()
	{
		return Cache[320] ?? DecodeAndCache(320, 5874, 6);
	}

	public static string Literal321()
	{
		return Cache[321] ?? DecodeAndCache(321, 5880, 5);
	}

	public static string Literal322()
	{
		// Three bytes at 5885; slot 323 follows at 5888.
		return Cache[322] ?? DecodeAndCache(322, 5885, 3);
	}

	public static string Literal323()
	{
		return Cache[323] ?? DecodeAndCache(323, 5888, 6);
	}

	public static string Literal324()
	{
		return Cache[324] ?? DecodeAndCache(324, 5894, 5);
	}

	public static string Literal325()
	{
		return Cache[325] ?? DecodeAndCache(325, 5899, 11);
	}

	public static string Literal326()
	{
		return Cache[326] ?? DecodeAndCache(326, 5910, 14);
	}

	public static string Literal327()
	{
		return Cache[327] ?? DecodeAndCache(327, 5924, 6);
	}

	public static string Literal328()
	{
		return Cache[328] ?? DecodeAndCache(328, 5930, 12);
	}

	public static string Literal329()
	{
		return Cache[329] ?? DecodeAndCache(329, 5942, 10);
	}

	public static string Literal330()
	{
		return Cache[330] ?? DecodeAndCache(330, 5952, 2);
	}

	public static string Literal331()
	{
		// 51 bytes from 5954 through 6004.
		return Cache[331] ?? DecodeAndCache(331, 5954, 51);
	}

	public static string Literal332()
	{
		return Cache[332] ?? DecodeAndCache(332, 6005, 8);
	}

	public static string Literal333()
	{
		return Cache[333] ?? DecodeAndCache(333, 6013, 10);
	}

	public static string Literal334()
	{
		return Cache[334] ?? DecodeAndCache(334, 6023, 27);
	}

	public static string Literal335()
	{
		return Cache[335] ?? DecodeAndCache(335, 6050, 7);
	}

	public static string Literal336()
	{
		return Cache[336] ?? DecodeAndCache(336, 6057, 6);
	}

	public static string Literal337()
	{
		return Cache[337] ?? DecodeAndCache(337, 6063, 33);
	}

	public static string Literal338()
	{
		return Cache[338] ?? DecodeAndCache(338, 6096, 31);
	}

	public static string Literal339()
	{
		return Cache[339] ?? DecodeAndCache(339, 6127, 18);
	}

	public static string Literal340()
	{
		return Cache[340] ?? DecodeAndCache(340, 6145, 25);
	}

	public static string Literal341()
	{
		return Cache[341] ?? DecodeAndCache(341, 6170, 18);
	}

	public static string Literal342()
	{
		return Cache[342] ?? DecodeAndCache(342, 6188, 10);
	}

	public static string Literal343()
	{
		// A single byte at 6198, followed by two 4-byte slices at 6199 and 6203.
		return Cache[343] ?? DecodeAndCache(343, 6198, 1);
	}

	public static string Literal344()
	{
		return Cache[344] ?? DecodeAndCache(344, 6199, 4);
	}

	public static string Literal345()
	{
		return Cache[345] ?? DecodeAndCache(345, 6203, 4);
	}

	public static string Literal346()
	{
		return Cache[346] ?? DecodeAndCache(346, 6207, 32);
	}

	public static string Literal347()
	{
		return Cache[347] ?? DecodeAndCache(347, 6239, 28);
	}

	public static string Literal348()
	{
		// 46 bytes from 6267 through 6312.
		return Cache[348] ?? DecodeAndCache(348, 6267, 46);
	}

	public static string Literal349()
	{
		return Cache[349] ?? DecodeAndCache(349, 6313, 4);
	}

	public static string Literal350()
	{
		return Cache[350] ?? DecodeAndCache(350, 6317, 5);
	}

	public static string Literal351()
	{
		return Cache[351] ?? DecodeAndCache(351, 6322, 30);
	}

	public static string Literal352()
	{
		// 72 bytes at 6352 reach 6423; the 2-byte slot 353 sits at 6424 and 6425.
		return Cache[352] ?? DecodeAndCache(352, 6352, 72);
	}

	public static string Literal353()
	{
		return Cache[353] ?? DecodeAndCache(353, 6424, 2);
	}

	/// <summary>
	/// Highest slot in the table, which is why Cache needs at least 355 elements.
	/// </summary>
	public static string Literal354()
	{
		// 6426 + 41 = 6467, the end of the last slice, so EncodedData must be at least 6467 bytes
		// long for this call to succeed.
		return Cache[354] ?? DecodeAndCache(354, 6426, 41);
	}
}
