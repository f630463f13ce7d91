/*
 * Returns fixed strings stored as UTF-8 bytes in one shared static array, decoding each one only
 * the first time it is requested. Each public accessor owns one slot number. It returns
 * Cache[slot] when that entry is non-null, and otherwise calls Decode with the slot number, a byte
 * offset and a byte length. Decode converts that byte range of Data to a string, stores it back in
 * Cache[slot] and returns it, so repeated calls cost one array read. All accessors share Data and
 * Cache. Cache must be assigned before any accessor runs, and Data must be assigned before any
 * slot is decoded.
 */
using System.Text;

namespace hd
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    internal partial class jz
    {
        /// <summary>
        /// Holds the encoded bytes that slots read through their offset/length windows, and is read
        /// only while a slot is still uncached. Replacing this array after a slot has been decoded
        /// does not change that slot's string, because later calls return the cached value and
        /// never look at Data again.
        /// </summary>
        internal static byte[] Data;
        /// <summary>
        /// Memo table indexed by slot id. A null entry means "not decoded yet". A non-null entry is
        /// returned exactly as it is, without comparing it to the bytes in Data, so a value placed
        /// in a slot beforehand takes precedence over decoding.
        /// </summary>
        internal static string[] Cache;

        /// <summary>
        /// The id chooses the Cache entry and offset/length choose the bytes, and the two are not
        /// tied to each other. The accessors therefore have to pass the same number they read from
        /// Cache, or the decoded text would be memoized in another accessor's slot.
        /// </summary>
        private static string Decode(int id, int offset, int length)
        {
            // Encoding.UTF8 replaces malformed byte sequences with U+FFFD instead of throwing, so
            // a window that splits a multi-byte character yields a replacement character. If Data
            // is null, this throws ArgumentNullException. If the window runs past the end of Data,
            // it throws ArgumentOutOfRangeException. In both cases nothing is stored, so the slot
            // stays null.
            string result = System.Text.Encoding.UTF8.GetString(Data, offset, length);
            // GetString never returns null, so after this store the slot is non-null and later
            // calls for this id take the cached branch. If two threads decode the same slot at
            // once, both work from the same bytes and store equal text, so the last write does not
            // change the value.
            Cache[id] = result;
            // Returning the same reference that was just stored means the first call and every
            // later cached call for this slot give back the same string instance.
            return result;
        }

        /// <summary>
        /// Slot 0 owns bytes 0 through 29 of Data. Since 0 + 30 = 30, slot 1's window begins
        /// exactly where this one ends.
        /// </summary>
        public static string A() { return Cache[0] ?? Decode(0, 0, 30); }

        /// <summary>
        /// Slot 1 reads 6 bytes at positions 30 through 35. Here the Cache index and the id passed
        /// to Decode are both 1, which keeps the lookup and the store on the same entry.
        /// </summary>
        public static string a() { return Cache[1] ?? Decode(1, 30, 6); }

        /// <summary>
        /// First call: Cache[2] is null, so Decode(2, 36, 4) reads bytes 36 through 39, stores the
        /// result in Cache[2] and returns it. Second call: Cache[2] is non-null, so ?? returns it
        /// directly and Data is not read.
        /// </summary>
        public static string B() { return Cache[2] ?? Decode(2, 36, 4); }

        public static string b() { return Cache[3] ?? Decode(3, 40, 23); }

        public static string C() { return Cache[4] ?? Decode(4, 63, 15); }

        public static string c() { return Cache[5] ?? Decode(5, 78, 23); }

        public static string D() { return Cache[6] ?? Decode(6, 101, 25); }

        public static string d() { return Cache[7] ?? Decode(7, 126, 19); }

        /// <summary>
        /// Slot 8 covers 46 bytes, positions 145 through 190. Slot 9 then starts at 145 + 46 = 191,
        /// following directly with no gap.
        /// </summary>
        public static string E() { return Cache[8] ?? Decode(8, 145, 46); }

        public static string e() { return Cache[9] ?? Decode(9, 191, 41); }

        public static string F() { return Cache[10] ?? Decode(10, 232, 42); }

        public static string f() { return Cache[11] ?? Decode(11, 274, 59); }

        public static string G() { return Cache[12] ?? Decode(12, 333, 61); }

        public static string g() { return Cache[13] ?? Decode(13, 394, 63); }

        public static string H() { return Cache[14] ?? Decode(14, 457, 32); }

        /// <summary>
        /// A 124-byte window is decoded in a single GetString call, just like the short ones. 489 +
        /// 124 = 613 is the offset the next slot uses.
        /// </summary>
        public static string h() { return Cache[15] ?? Decode(15, 489, 124); }

        public static string I() { return Cache[16] ?? Decode(16, 613, 38); }

        public static string i() { return Cache[17] ?? Decode(17, 651, 36); }

        public static string J() { return Cache[18] ?? Decode(18, 687, 7); }

        public static string j() { return Cache[19] ?? Decode(19, 694, 9); }

        public static string K() { return Cache[20] ?? Decode(20, 703, 70); }

        public static string k() { return Cache[21] ?? Decode(21, 773, 2); }

        /// <summary>
        /// This one-byte window decodes to a single character when the byte is ASCII. Otherwise it
        /// becomes U+FFFD, because a lone lead byte or continuation byte is not a complete UTF-8
        /// sequence.
        /// </summary>
        public static string L() { return Cache[22] ?? Decode(22, 775, 1); }

        public static string l() { return Cache[23] ?? Decode(23, 776, 7); }

        public static string M() { return Cache[24] ?? Decode(24, 783, 8); }

        public static string m() { return Cache[25] ?? Decode(25, 791, 10); }

        public static string N() { return Cache[26] ?? Decode(26, 801, 18); }

        public static string n() { return Cache[27] ?? Decode(27, 819, 8); }

        public static string O() { return Cache[28] ?? Decode(28, 827, 11); }

        public static string o() { return Cache[29] ?? Decode(29, 838, 4); }

        public static string P() { return Cache[30] ?? Decode(30, 842, 13); }

        public static string p() { return Cache[31] ?? Decode(31, 855, 12); }

        public static string Q() { return Cache[32] ?? Decode(32, 867, 11); }

        public static string q() { return Cache[33] ?? Decode(33, 878, 10); }

        public static string R() { return Cache[34] ?? Decode(34, 888, 12); }

        public static string r() { return Cache[35] ?? Decode(35, 900, 3); }

        public static string S() { return Cache[36] ?? Decode(36, 903, 4); }

        public static string s() { return Cache[37] ?? Decode(37, 907, 12); }

        public static string T() { return Cache[38] ?? Decode(38, 919, 20); }

        public static string t() { return Cache[39] ?? Decode(39, 939, 66); }

        public static string U() { return Cache[40] ?? Decode(40, 1005, 85); }

        public static string u() { return Cache[41] ?? Decode(41, 1090, 4); }

        /// <summary>
        /// The length counts bytes, not characters. These 153 bytes produce 153 characters only if
        /// all of them are ASCII, and fewer characters when multi-byte sequences occur. The window
        /// ends at 1094 + 153 = 1247, where slot 43 starts.
        /// </summary>
        public static string V() { return Cache[42] ?? Decode(42, 1094, 153); }

        public static string v() { return Cache[43] ?? Decode(43, 1247, 10); }

        public static string W() { return Cache[44] ?? Decode(44, 1257, 4); }

        public static string w() { return Cache[45] ?? Decode(45, 1261, 45); }

        public static string X() { return Cache[46] ?? Decode(46, 1306, 4); }

        public static string x() { return Cache[47] ?? Decode(47, 1310, 9); }

        public static string Y() { return Cache[48] ?? Decode(48, 1319, 12); }

        public static string y() { return Cache[49] ?? Decode(49, 1331, 19); }

        public static string Z() { return Cache[50] ?? Decode(50, 1350, 24); }

        public static string z() { return Cache[51] ?? Decode(51, 1374, 22); }

        public static string aA() { return Cache[52] ?? Decode(52, 1396, 34); }

        /// <summary>
        /// Another one-byte slot, at offset 1430. The previous slot ends there (1396 + 34 = 1430),
        /// and the next one begins at 1431.
        /// </summary>
        public static string aa() { return Cache[53] ?? Decode(53, 1430, 1); }

        public static string aB() { return Cache[54] ?? Decode(54, 1431, 51); }

        public static string ab() { return Cache[55] ?? Decode(55, 1482, 72); }

        public static string aC() { return Cache[56] ?? Decode(56, 1554, 13); }

        public static string ac() { return Cache[57] ?? Decode(57, 1567, 11); }

        public static string aD() { return Cache[58] ?? Decode(58, 1578, 66); }

        public static string ad() { return Cache[59] ?? Decode(59, 1644, 28); }

        /// <summary>
        /// Two bytes can decode to two ASCII characters or to one character from a two-byte UTF-8
        /// sequence. Slot 60 occupies positions 1672 and 1673.
        /// </summary>
        public static string aE() { return Cache[60] ?? Decode(60, 1672, 2); }

        public static string ae() { return Cache[61] ?? Decode(61, 1674, 63); }

        public static string aF() { return Cache[62] ?? Decode(62, 1737, 23); }

        public static string af() { return Cache[63] ?? Decode(63, 1760, 71); }

        public static string aG() { return Cache[64] ?? Decode(64, 1831, 49); }

        public static string ag() { return Cache[65] ?? Decode(65, 1880, 17); }

        public static string aH() { return Cache[66] ?? Decode(66, 1897, 22); }

        public static string ah() { return Cache[67] ?? Decode(67, 1919, 22); }

        public static string aI() { return Cache[68] ?? Decode(68, 1941, 22); }

        public static string ai() { return Cache[69] ?? Decode(69, 1963, 23); }

        public static string aJ() { return Cache[70] ?? Decode(70, 1986, 54); }

        public static string aj() { return Cache[71] ?? Decode(71, 2040, 19); }

        public static string aK() { return Cache[72] ?? Decode(72, 2059, 41); }

        public static string ak() { return Cache[73] ?? Decode(73, 2100, 20); }

        public static string aL() { return Cache[74] ?? Decode(74, 2120, 49); }

        public static string al() { return Cache[75] ?? Decode(75, 2169, 13); }

        public static string aM() { return Cache[76] ?? Decode(76, 2182, 11); }

        public static string am() { return Cache[77] ?? Decode(77, 2193, 71); }

        public static string aN() { return Cache[78] ?? Decode(78, 2264, 8); }

        public static string an() { return Cache[79] ?? Decode(79, 2272, 89); }

        public static string aO() { return Cache[80] ?? Decode(80, 2361, 35); }

        public static string ao() { return Cache[81] ?? Decode(81, 2396, 17); }

        public static string aP() { return Cache[82] ?? Decode(82, 2413, 75); }

        /// <summary>
        /// Slot 83 is a single byte at 2488. Since 2413 + 75 = 2488, it follows the 75-byte window
        /// of slot 82 directly, and slot 84 picks up at 2489.
        /// </summary>
        public static string ap() { return Cache[83] ?? Decode(83, 2488, 1); }

        public static string aQ() { return Cache[84] ?? Decode(84, 2489, 4); }

        public static string aq() { return Cache[85] ?? Decode(85, 2493, 2); }

        public static string aR() { return Cache[86] ?? Decode(86, 2495, 20); }

        public static string ar() { return Cache[87] ?? Decode(87, 2515, 39); }

        public static string aS() { return Cache[88] ?? Decode(88, 2554, 56); }

        /// <summary>
        /// The @ prefix is what lets the keyword as be used as a method name. Callers must write
        /// the prefix too, as jz.@as().
        /// </summary>
        public static string @as() { return Cache[89] ?? Decode(89, 2610, 88); }

        public static string aT() { return Cache[90] ?? Decode(90, 2698, 19); }

        public static string at() { return Cache[91] ?? Decode(91, 2717, 4); }

        public static string aU() { return Cache[92] ?? Decode(92, 2721, 22); }

        public static string au() { return Cache[93] ?? Decode(93, 2743, 14); }

        public static string aV() { return Cache[94] ?? Decode(94, 2757, 63); }

        public static string av() { return Cache[95] ?? Decode(95, 2820, 106); }

        /// <summary>
        /// Slot 96 spans 184 bytes, positions 2926 through 3109. Adding 2926 + 184 gives 3110, the
        /// offset slot 97 begins at.
        /// </summary>
        public static string aW() { return Cache[96] ?? Decode(96, 2926, 184); }

        public static string aw() { return Cache[97] ?? Decode(97, 3110, 107); }

        public static string aX() { return Cache[98] ?? Decode(98, 3217, 43); }

        public static string ax() { return Cache[99] ?? Decode(99, 3260, 42); }

        public static string aY() { return Cache[100] ?? Decode(100, 3302, 59); }

        public static string ay() { return Cache[101] ?? Decode(101, 3361, 46); }

        public static string aZ() { return Cache[102] ?? Decode(102, 3407, 42); }

        public static string az() { return Cache[103] ?? Decode(103, 3449, 30); }

        public static string BA() { return Cache[104] ?? Decode(104, 3479, 105); }

        public static string Ba() { return Cache[105] ?? Decode(105, 3584, 90); }

        /// <summary>
        /// Slot 106 takes 156 bytes from 3674, ending just before 3830, where slot 107 starts.
        /// </summary>
        public static string BB() { return Cache[106] ?? Decode(106, 3674, 156); }

        public static string Bb() { return Cache[107] ?? Decode(107, 3830, 26); }

        public static string BC() { return Cache[108] ?? Decode(108, 3856, 74); }

        public static string Bc() { return Cache[109] ?? Decode(109, 3930, 30); }

        public static string BD() { return Cache[110] ?? Decode(110, 3960, 6); }

        public static string Bd() { return Cache[111] ?? Decode(111, 3966, 14); }

        public static string BE() { return Cache[112] ?? Decode(112, 3980, 3); }

        public static string Be() { return Cache[113] ?? Decode(113, 3983, 4); }

        public static string BF() { return Cache[114] ?? Decode(114, 3987, 4); }

        public static string Bf() { return Cache[115] ?? Decode(115, 3991, 7); }

        /// <summary>
        /// This single byte at 3998 sits between the 7-byte slot 115, which ends at 3991 + 7 =
        /// 3998, and slot 117 at 3999.
        /// </summary>
        public static string BG() { return Cache[116] ?? Decode(116, 3998, 1); }

        public static string Bg() { return Cache[117] ?? Decode(117, 3999, 7); }

        public static string BH() { return Cache[118] ?? Decode(118, 4006, 7); }

        public static string Bh() { return Cache[119] ?? Decode(119, 4013, 3); }

        public static string BI() { return Cache[120] ?? Decode(120, 4016, 10); }

        public static string Bi() { return Cache[121] ?? Decode(121, 4026, 62); }

        public static string BJ() { return Cache[122] ?? Decode(122, 4088, 5); }

        public static string Bj() { return Cache[123] ?? Decode(123, 4093, 19); }

        public static string BK() { return Cache[124] ?? Decode(124, 4112, 23); }

        public static string Bk() { return Cache[125] ?? Decode(125, 4135, 16); }

        public static string BL() { return Cache[126] ?? Decode(126, 4151, 38); }

        public static string Bl() { return Cache[127] ?? Decode(127, 4189, 27); }

        public static string BM() { return Cache[128] ?? Decode(128, 4216, 15); }

        public static string Bm() { return Cache[129] ?? Decode(129, 4231, 17); }

        public static string BN() { return Cache[130] ?? Decode(130, 4248, 35); }

        public static string Bn() { return Cache[131] ?? Decode(131, 4283, 7); }

        public static string BO() { return Cache[132] ?? Decode(132, 4290, 29); }

        public static string Bo() { return Cache[133] ?? Decode(133, 4319, 19); }

        public static string BP() { return Cache[134] ?? Decode(134, 4338, 21); }

        public static string Bp() { return Cache[135] ?? Decode(135, 4359, 20); }

        public static string BQ() { return Cache[136] ?? Decode(136, 4379, 7); }

        public static string Bq() { return Cache[137] ?? Decode(137, 4386, 9); }

        public static string BR() { return Cache[138] ?? Decode(138, 4395, 24); }

        public static string Br() { return Cache[139] ?? Decode(139, 4419, 11); }

        public static string BS() { return Cache[140] ?? Decode(140, 4430, 9); }

        /// <summary>
        /// Slot 141 covers bytes 4439 through 4444. Because 4439 + 6 = 4445, slot 142 begins
        /// immediately after.
        /// </summary>
        public static string Bs() { return Cache[141] ?? Decode(141, 4439, 6); }

        public static string BT() { return Cache[142] ?? Decode(142, 4445, 14); }

        public static string Bt() { return Cache[143] ?? Decode(143, 4459, 8); }

        public static string BU() { return Cache[144] ?? Decode(144, 4467, 6); }

        public static string Bu() { return Cache[145] ?? Decode(145, 4473, 15); }

        public static string BV() { return Cache[146] ?? Decode(146, 4488, 12); }

        public static string Bv() { return Cache[147] ?? Decode(147, 4500, 14); }

        public static string BW() { return Cache[148] ?? Decode(148, 4514, 15); }

        public static string Bw() { return Cache[149] ?? Decode(149, 4529, 16); }

        public static string BX() { return Cache[150] ?? Decode(150, 4545, 12); }

        public static string Bx() { return Cache[151] ?? Decode(151, 4557, 10); }

        public static string BY() { return Cache[152] ?? Decode(152, 4567, 20); }

        public static string By() { return Cache[153] ?? Decode(153, 4587, 25); }

        public static string BZ() { return Cache[154] ?? Decode(154, 4612, 14); }

        public static string Bz() { return Cache[155] ?? Decode(155, 4626, 19); }

        /// <summary>
        /// Slot 156 reads 8 bytes from 4645. The previous slot ends at 4626 + 19 = 4645, so there
        /// is no gap between them.
        /// </summary>
        public static string bA() { return Cache[156] ?? Decode(156, 4645, 8); }

        public static string ba() { return Cache[157] ?? Decode(157, 4653, 11); }

        public static string bB() { return Cache[158] ?? Decode(158, 4664, 10); }

        public static string bb() { return Cache[159] ?? Decode(159, 4674, 26); }

        public static string bC() { return Cache[160] ?? Decode(160, 4700, 32); }

        public static string bc() { return Cache[161] ?? Decode(161, 4732, 7); }

        public static string bD() { return Cache[162] ?? Decode(162, 4739, 3); }

        public static string bd() { return Cache[163] ?? Decode(163, 4742, 14); }

        public static string bE() { return Cache[164] ?? Decode(164, 4756, 19); }

        public static string be() { return Cache[165] ?? Decode(165, 4775, 19); }

        public static string bF() { return Cache[166] ?? Decode(166, 4794, 15); }

        public static string bf() { return Cache[167] ?? Decode(167, 4809, 14); }

        public static string bG() { return Cache[168] ?? Decode(168, 4823, 5); }

        public static string bg() { return Cache[169] ?? Decode(169, 4828, 15); }

        public static string bH() { return Cache[170] ?? Decode(170, 4843, 12); }

        public static string bh() { return Cache[171] ?? Decode(171, 4855, 18); }

        public static string bI() { return Cache[172] ?? Decode(172, 4873, 12); }

        public static string bi() { return Cache[173] ?? Decode(173, 4885, 31); }

        public static string bJ() { return Cache[174] ?? Decode(174, 4916, 17); }

        public static string bj() { return Cache[175] ?? Decode(175, 4933, 20); }

        public static string bK() { return Cache[176] ?? Decode(176, 4953, 31); }

        public static string bk() { return Cache[177] ?? Decode(177, 4984, 24); }

        public static string bL() { return Cache[178] ?? Decode(178, 5008, 17); }

        public static string bl() { return Cache[179] ?? Decode(179, 5025, 28); }

        public static string bM() { return Cache[180] ?? Decode(180, 5053, 29); }

        public static string bm() { return Cache[181] ?? Decode(181, 5082, 24); }

        public static string bN() { return Cache[182] ?? Decode(182, 5106, 24); }

        public static string bn() { return Cache[183] ?? Decode(183, 5130, 14); }

        public static string bO() { return Cache[184] ?? Decode(184, 5144, 14); }

        public static string bo() { return Cache[185] ?? Decode(185, 5158, 18); }

        public static string bP() { return Cache[186] ?? Decode(186, 5176, 13); }

        public static string bp() { return Cache[187] ?? Decode(187, 5189, 14); }

        public static string bQ() { return Cache[188] ?? Decode(188, 5203, 21); }

        public static string bq() { return Cache[189] ?? Decode(189, 5224, 23); }

        public static string bR() { return Cache[190] ?? Decode(190, 5247, 19); }

        /// <summary>
        /// Slot 191 spans 5266 through 5280, and 5266 + 15 = 5281 is slot 192's offset.
        /// </summary>
        public static string br() { return Cache[191] ?? Decode(191, 5266, 15); }

        public static string bS() { return Cache[192] ?? Decode(192, 5281, 9); }

        public static string bs() { return Cache[193] ?? Decode(193, 5290, 25); }

        public static string bT() { return Cache[194] ?? Decode(194, 5315, 17); }

        public static string bt() { return Cache[195] ?? Decode(195, 5332, 22); }

        public static string bU() { return Cache[196] ?? Decode(196, 5354, 31); }

        public static string bu() { return Cache[197] ?? Decode(197, 5385, 11); }

        public static string bV() { return Cache[198] ?? Decode(198, 5396, 9); }

        public static string bv() { return Cache[199] ?? Decode(199, 5405, 5); }

        public static string bW() { return Cache[200] ?? Decode(200, 5410, 21); }

        public static string bw() { return Cache[201] ?? Decode(201, 5431, 65); }

        public static string bX() { return Cache[202] ?? Decode(202, 5496, 86); }

        public static string bx() { return Cache[203] ?? Decode(203, 5582, 10); }

        public static string bY() { return Cache[204] ?? Decode(204, 5592, 15); }

        public static string by() { return Cache[205] ?? Decode(205, 5607, 17); }

        public static string bZ() { return Cache[206] ?? Decode(206, 5624, 21); }

        public static string bz() { return Cache[207] ?? Decode(207, 5645, 23); }

        public static string CA() { return Cache[208] ?? Decode(208, 5668, 18); }

        public static string Ca() { return Cache[209] ?? Decode(209, 5686, 19); }

        public static string CB() { return Cache[210] ?? Decode(210, 5705, 14); }

        public static string Cb() { return Cache[211] ?? Decode(211, 5719, 21); }

        public static string CC() { return Cache[212] ?? Decode(212, 5740, 21); }

        public static string Cc() { return Cache[213] ?? Decode(213, 5761, 25); }

        public static string CD() { return Cache[214] ?? Decode(214, 5786, 31); }

        public static string Cd() { return Cache[215] ?? Decode(215, 5817, 19); }

        /// <summary>
        /// Slot 216 reads 12 bytes starting at 5836, ending where slot 217 begins at 5848.
        /// </summary>
        public static string CE() { return Cache[216] ?? Decode(216, 5836, 12); }

        public static string Ce() { return Cache[217] ?? Decode(217, 5848, 13); }

        public static string CF() { return Cache[218] ?? Decode(218, 5861, 13); }

        public static string Cf() { return Cache[219] ?? Decode(219, 5874, 13); }

        public static string CG() { return Cache[220] ?? Decode(220, 5887, 18); }

        public static string Cg() { return Cache[221] ?? Decode(221, 5905, 17); }

        public static string CH() { return Cache[222] ?? Decode(222, 5922, 27); }

        public static string Ch() { return Cache[223] ?? Decode(223, 5949, 24); }

        public static string CI() { return Cache[224] ?? Decode(224, 5973, 21); }

        public static string Ci() { return Cache[225] ?? Decode(225, 5994, 25); }

        public static string CJ() { return Cache[226] ?? Decode(226, 6019, 31); }

        public static string Cj() { return Cache[227] ?? Decode(227, 6050, 28); }

        public static string CK() { return Cache[228] ?? Decode(228, 6078, 18); }

        public static string Ck() { return Cache[229] ?? Decode(229, 6096, 21); }

        public static string CL() { return Cache[230] ?? Decode(230, 6117, 18); }

        public static string Cl() { return Cache[231] ?? Decode(231, 6135, 19); }

        public static string CM() { return Cache[232] ?? Decode(232, 6154, 17); }

        public static string Cm() { return Cache[233] ?? Decode(233, 6171, 16); }

        public static string CN() { return Cache[234] ?? Decode(234, 6187, 21); }

        public static string Cn() { return Cache[235] ?? Decode(235, 6208, 25); }

        public static string CO() { return Cache[236] ?? Decode(236, 6233, 21); }

        public static string Co() { return Cache[237] ?? Decode(237, 6254, 9); }

        public static string CP() { return Cache[238] ?? Decode(238, 6263, 10); }

        public static string Cp() { return Cache[239] ?? Decode(239, 6273, 20); }

        /// <summary>
        /// Slot 240 spans 25 bytes from 6293. The sum 6293 + 25 = 6318 matches the offset of slot
        /// 241.
        /// </summary>
        public static string CQ() { return Cache[240] ?? Decode(240, 6293, 25); }

        public static string Cq() { return Cache[241] ?? Decode(241, 6318, 18); }

        public static string CR() { return Cache[242] ?? Decode(242, 6336, 16); }

        public static string Cr() { return Cache[243] ?? Decode(243, 6352, 22); }

        public static string CS() { return Cache[244] ?? Decode(244, 6374, 25); }

        public static string Cs() { return Cache[245] ?? Decode(245, 6399, 14); }

        public static string CT() { return Cache[246] ?? Decode(246, 6413, 18); }

        public static string Ct() { return Cache[247] ?? Decode(247, 6431, 21); }

        public static string CU() { return Cache[248] ?? Decode(248, 6452, 20); }

        public static string Cu() { return Cache[249] ?? Decode(249, 6472, 8); }

        public static string CV() { return Cache[250] ?? Decode(250, 6480, 12); }

        public static string Cv() { return Cache[251] ?? Decode(251, 6492, 9); }

        public static string CW() { return Cache[252] ?? Decode(252, 6501, 11); }

        public static string Cw() { return Cache[253] ?? Decode(253, 6512, 12); }

        public static string CX() { return Cache[254] ?? Decode(254, 6524, 13); }

        public static string Cx() { return Cache[255] ?? Decode(255, 6537, 9); }

        /// <summary>
        /// Slot 256 spans 124 bytes from 6546. It ends just before 6670, where the one-byte slot
        /// 257 sits.
        /// </summary>
        public static string CY() { return Cache[256] ?? Decode(256, 6546, 124); }

        /// <summary>
        /// A single byte at 6670, decoded under the same ASCII-or-U+FFFD rule as the other one-byte
        /// slots. Slot 258 starts at 6671.
        /// </summary>
        public static string Cy() { return Cache[257] ?? Decode(257, 6670, 1); }

        public static string CZ() { return Cache[258] ?? Decode(258, 6671, 7); }

        public static string Cz() { return Cache[259] ?? Decode(259, 6678, 58); }

        public static string cA() { return Cache[260] ?? Decode(260, 6736, 65); }

        public static string ca() { return Cache[261] ?? Decode(261, 6801, 9); }

        public static string cB() { return Cache[262] ?? Decode(262, 6810, 13); }

        public static string cb() { return Cache[263] ?? Decode(263, 6823, 11); }

        public static string cC() { return Cache[264] ?? Decode(264, 6834, 12); }

        public static string cc() { return Cache[265] ?? Decode(265, 6846, 15); }

        public static string cD() { return Cache[266] ?? Decode(266, 6861, 54); }

        public static string cd() { return Cache[267] ?? Decode(267, 6915, 18); }

        public static string cE() { return Cache[268] ?? Decode(268, 6933, 40); }

        public static string ce() { return Cache[269] ?? Decode(269, 6973, 12); }

        public static string cF() { return Cache[270] ?? Decode(270, 6985, 9); }

        public static string cf() { return Cache[271] ?? Decode(271, 6994, 24); }

        public static string cG() { return Cache[272] ?? Decode(272, 7018, 29); }

        public static string cg() { return Cache[273] ?? Decode(273, 7047, 13); }

        /// <summary>
        /// Slot 274 reads 90 bytes, positions 7060 through 7149. 7060 + 90 = 7150, the offset of
        /// slot 275.
        /// </summary>
        public static string cH() { return Cache[274] ?? Decode(274, 7060, 90); }

        public static string ch() { return Cache[275] ?? Decode(275, 7150, 27); }

        public static string cI() { return Cache[276] ?? Decode(276, 7177, 3); }

        public static string ci() { return Cache[277] ?? Decode(277, 7180, 26); }

        public static string cJ() { return Cache[278] ?? Decode(278, 7206, 17); }

        public static string cj() { return Cache[279] ?? Decode(279, 7223, 26); }

        public static string cK() { return Cache[280] ?? Decode(280, 7249, 28); }

        public static string ck() { return Cache[281] ?? Decode(281, 7277, 22); }

        public static string cL() { return Cache[282] ?? Decode(282, 7299, 15); }

        public static string cl() { return Cache[283] ?? Decode(283, 7314, 17); }

        public static string cM() { return Cache[284] ?? Decode(284, 7331, 21); }

        public static string cm() { return Cache[285] ?? Decode(285, 7352, 10); }

        public static string cN() { return Cache[286] ?? Decode(286, 7362, 14); }

        public static string cn() { return Cache[287] ?? Decode(287, 7376, 15); }

        public static string cO() { return Cache[288] ?? Decode(288, 7391, 14); }

        public static string co() { return Cache[289] ?? Decode(289, 7405, 11); }

        public static string cP() { return Cache[290] ?? Decode(290, 7416, 19); }

        /// <summary>
        /// Slot 291 covers 24 bytes from 7435, and the next slot starts at 7435 + 24 = 7459.
        /// </summary>
        public static string cp() { return Cache[291] ?? Decode(291, 7435, 24); }

        public static string cQ() { return Cache[292] ?? Decode(292, 7459, 27); }

        public static string cq() { return Cache[293] ?? Decode(293, 7486, 22); }

        public static string cR() { return Cache[294] ?? Decode(294, 7508, 15); }

        public static string cr() { return Cache[295] ?? Decode(295, 7523, 19); }

        public static string cS() { return Cache[296] ?? Decode(296, 7542, 11); }

        public static string cs() { return Cache[297] ?? Decode(297, 7553, 20); }

        public static string cT() { return Cache[298] ?? Decode(298, 7573, 21); }

        public static string ct() { return Cache[299] ?? Decode(299, 7594, 17); }

        public static string cU() { return Cache[300] ?? Decode(300, 7611, 24); }

        public static string cu() { return Cache[301] ?? Decode(301, 7635, 7); }

        public static string cV() { return Cache[302] ?? Decode(302, 7642, 14); }

        public static string cv() { return Cache[303] ?? Decode(303, 7656, 17); }

        public static string cW() { return Cache[304] ?? Decode(304, 7673, 13); }

        public static string cw() { return Cache[305] ?? Decode(305, 7686, 12); }

        public static string cX() { return Cache[306] ?? Decode(306, 7698, 17); }

        public static string cx() { return Cache[307] ?? Decode(307, 7715, 12); }

        public static string cY() { return Cache[308] ?? Decode(308, 7727, 14); }

        public static string cy() { return Cache[309] ?? Decode(309, 7741, 14); }

        public static string cZ() { return Cache[310] ?? Decode(310, 7755, 12); }

        public static string cz() { return Cache[311] ?? Decode(311, 7767, 10); }

        public static string DA() { return Cache[312] ?? Decode(312, 7777, 22); }

        public static string Da() { return Cache[313] ?? Decode(313, 7799, 21); }

        public static string DB() { return Cache[314] ?? Decode(314, 7820, 16); }

        public static string Db() { return Cache[315] ?? Decode(315, 7836, 12); }

        public static string DC() { return Cache[316] ?? Decode(316, 7848, 12); }

        public static string Dc() { return Cache[317] ?? Decode(317, 7860, 19); }

        public static string DD() { return Cache[318] ?? Decode(318, 7879, 15); }

        public static string Dd() { return Cache[319] ?? Decode(319, 7894, 16); }

        public static string DE() { return Cache[320] ?? Decode(320, 7910, 19); }

        public static string De() { return Cache[321] ?? Decode(321, 7929, 16); }

        /// <summary>
        /// Slot 322 reads 58 bytes from 7945. 7945 + 58 = 8003 is where slot 323 begins.
        /// </summary>
        public static string DF() { return Cache[322] ?? Decode(322, 7945, 58); }

        public static string Df() { return Cache[323] ?? Decode(323, 8003, 19); }

        public static string DG() { return Cache[324] ?? Decode(324, 8022, 23); }

        public static string Dg() { return Cache[325] ?? Decode(325, 8045, 34); }

        public static string DH() { return Cache[326] ?? Decode(326, 8079, 6); }

        public static string Dh() { return Cache[327] ?? Decode(327, 8085, 9); }

        public static string DI() { return Cache[328] ?? Decode(328, 8094, 7); }

        public static string Di() { return Cache[329] ?? Decode(329, 8101, 23); }

        public static string DJ() { return Cache[330] ?? Decode(330, 8124, 12); }

        public static string Dj() { return Cache[331] ?? Decode(331, 8136, 21); }

        public static string DK() { return Cache[332] ?? Decode(332, 8157, 23); }

        public static string Dk() { return Cache[333] ?? Decode(333, 8180, 17); }

        public static string DL() { return Cache[334] ?? Decode(334, 8197, 10); }

        public static string Dl() { return Cache[335] ?? Decode(335, 8207, 12); }

        public static string DM() { return Cache[336] ?? Decode(336, 8219, 9); }

        public static string Dm() { return Cache[337] ?? Decode(337, 8228, 11); }

        public static string DN() { return Cache[338] ?? Decode(338, 8239, 11); }

        public static string Dn() { return Cache[339] ?? Decode(339, 8250, 11); }

        public static string DO() { return Cache[340] ?? Decode(340, 8261, 13); }

        public static string Do() { return Cache[341] ?? Decode(341, 8274, 13); }

        public static string DP() { return Cache[342] ?? Decode(342, 8287, 10); }

        public static string Dp() { return Cache[343] ?? Decode(343, 8297, 8); }

        /// <summary>
        /// A three-byte window at 8305 through 8307. It can decode to one to three characters
        /// depending on how the bytes group into UTF-8 sequences.
        /// </summary>
        public static string DQ() { return Cache[344] ?? Decode(344, 8305, 3); }

        public static string Dq() { return Cache[345] ?? Decode(345, 8308, 4); }

        public static string DR() { return Cache[346] ?? Decode(346, 8312, 8); }

        public static string Dr() { return Cache[347] ?? Decode(347, 8320, 11); }

        public static string DS() { return Cache[348] ?? Decode(348, 8331, 12); }

        public static string Ds() { return Cache[349] ?? Decode(349, 8343, 5); }

        public static string DT() { return Cache[350] ?? Decode(350, 8348, 9); }

        public static string Dt() { return Cache[351] ?? Decode(351, 8357, 5); }

        public static string DU() { return Cache[352] ?? Decode(352, 8362, 15); }

        /// <summary>
        /// Slot 353 is the highest id used here, and its window ends at byte 8377 + 9 − 1 = 8385.
        /// So Data needs at least 8386 bytes for this slot to decode. Cache needs at least 354
        /// entries, or Cache[353] throws IndexOutOfRangeException before any decoding happens.
        /// </summary>
        public static string Du() { return Cache[353] ?? Decode(353, 8377, 9); }
    }
}
