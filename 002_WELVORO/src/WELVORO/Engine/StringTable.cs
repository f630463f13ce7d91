/*
 * Returns text entries that are stored as UTF-8 bytes in one shared byte array and located through
 * a shared array of offsets. Each decoded entry is kept in a cache slot so that later calls reuse
 * it. Every accessor reads its own slot in Cache and falls back to Decode with the same index.
 * Decode converts that entry's byte range and stores the result in the slot. The three static
 * arrays are shared by all accessors. Offsets needs one more bound than Cache has slots, so that
 * Offsets[id + 1] exists for the last entry.
 */
using System.Text;

namespace WELVORO.Engine;

/// <summary>
/// Hidden-string table read by the backtest engine code. The text behind it is not part of the
/// project: nothing assigns Data, Cache or Offsets, so a call into the table fails at run time.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
internal partial class StringTable
{
    /// <summary>
    /// The UTF-8 bytes of every entry back to back, with no separators. Nothing assigns it.
    /// </summary>
    internal static byte[] Data;
    /// <summary>
    /// One slot per accessor, 158 in all; null until the entry is decoded. Nothing assigns it.
    /// </summary>
    internal static string[] Cache;
    /// <summary>
    /// Entry n runs from Offsets[n] to Offsets[n + 1] in Data (159 bounds). Nothing assigns it.
    /// </summary>
    internal static int[] Offsets;

    /// <summary>
    /// Decode is called only when the slot for id is still null. It turns the bytes of entry id
    /// into a string, fills the slot and returns the same string. Because the slot is filled, the
    /// next call for that id never reaches this method. An id outside the range of Cache, or one
    /// whose id + 1 is outside Offsets, makes the array access throw IndexOutOfRangeException.
    /// </summary>
    private static string Decode(int id)
    {
        // The length is the distance between two neighbouring bounds. For example, with
        // Offsets[id] = 10 and Offsets[id + 1] = 14, it reads the 4 bytes at indices 10 to 13 of
        // Data. Entries have no separators, so a wrong bound shifts the text into the neighbouring
        // entry rather than failing.
        string value = Encoding.UTF8.GetString(Data, Offsets[id], Offsets[id + 1] - Offsets[id]);
        // Storing the value is what makes the cache work: the accessors test only whether the slot
        // is null. Without this line, every call would convert the bytes again.
        Cache[id] = value;
        return value;
    }

    /// <summary>
    /// Each accessor returns its cached string when the slot is non-null. Otherwise the ?? operator
    /// calls Decode, which fills the slot. The index in each accessor must match the position of
    /// its entry in Offsets. Adding, removing or reordering an accessor means keeping that index in
    /// step with Data and Offsets, and growing Cache by one slot and Offsets by one bound.
    /// </summary>
    public static string Co() { return Cache[0] ?? Decode(0); }
    public static string Cy() { return Cache[1] ?? Decode(1); }
    public static string Dc() { return Cache[2] ?? Decode(2); }
    public static string Dd() { return Cache[3] ?? Decode(3); }
    public static string EY() { return Cache[4] ?? Decode(4); }
    public static string Ex() { return Cache[5] ?? Decode(5); }
    public static string HM() { return Cache[6] ?? Decode(6); }
    public static string HN() { return Cache[7] ?? Decode(7); }
    public static string HO() { return Cache[8] ?? Decode(8); }
    public static string HP() { return Cache[9] ?? Decode(9); }
    public static string HQ() { return Cache[10] ?? Decode(10); }
    public static string HR() { return Cache[11] ?? Decode(11); }
    public static string HS() { return Cache[12] ?? Decode(12); }
    public static string HT() { return Cache[13] ?? Decode(13); }
    public static string HU() { return Cache[14] ?? Decode(14); }
    public static string HV() { return Cache[15] ?? Decode(15); }
    public static string HW() { return Cache[16] ?? Decode(16); }
    public static string HX() { return Cache[17] ?? Decode(17); }
    public static string HY() { return Cache[18] ?? Decode(18); }
    public static string HZ() { return Cache[19] ?? Decode(19); }
    public static string Hm() { return Cache[20] ?? Decode(20); }
    public static string Hn() { return Cache[21] ?? Decode(21); }
    public static string Ho() { return Cache[22] ?? Decode(22); }
    public static string Hp() { return Cache[23] ?? Decode(23); }
    public static string Hq() { return Cache[24] ?? Decode(24); }
    public static string Hr() { return Cache[25] ?? Decode(25); }
    public static string Hs() { return Cache[26] ?? Decode(26); }
    public static string Ht() { return Cache[27] ?? Decode(27); }
    public static string Hu() { return Cache[28] ?? Decode(28); }
    public static string Hv() { return Cache[29] ?? Decode(29); }
    public static string Hw() { return Cache[30] ?? Decode(30); }
    public static string Hx() { return Cache[31] ?? Decode(31); }
    public static string Hy() { return Cache[32] ?? Decode(32); }
    public static string Hz() { return Cache[33] ?? Decode(33); }
    /// <summary>
    /// The indices run from 0 to 157 in the order the accessors are listed, with no gaps or
    /// repeats. So each Cache slot and each pair of neighbouring bounds belongs to exactly one
    /// accessor.
    /// </summary>
    public static string IX() { return Cache[34] ?? Decode(34); }
    public static string Ir() { return Cache[35] ?? Decode(35); }
    public static string Jt() { return Cache[36] ?? Decode(36); }
    public static string Jy() { return Cache[37] ?? Decode(37); }
    public static string KA() { return Cache[38] ?? Decode(38); }
    public static string KB() { return Cache[39] ?? Decode(39); }
    public static string KC() { return Cache[40] ?? Decode(40); }
    public static string KD() { return Cache[41] ?? Decode(41); }
    public static string KE() { return Cache[42] ?? Decode(42); }
    public static string KI() { return Cache[43] ?? Decode(43); }
    public static string KJ() { return Cache[44] ?? Decode(44); }
    public static string KK() { return Cache[45] ?? Decode(45); }
    public static string KL() { return Cache[46] ?? Decode(46); }
    public static string KM() { return Cache[47] ?? Decode(47); }
    public static string KN() { return Cache[48] ?? Decode(48); }
    public static string Ka() { return Cache[49] ?? Decode(49); }
    public static string Kb() { return Cache[50] ?? Decode(50); }
    public static string Kc() { return Cache[51] ?? Decode(51); }
    public static string Kd() { return Cache[52] ?? Decode(52); }
    public static string Ke() { return Cache[53] ?? Decode(53); }
    public static string Kh() { return Cache[54] ?? Decode(54); }
    public static string Ki() { return Cache[55] ?? Decode(55); }
    public static string Kj() { return Cache[56] ?? Decode(56); }
    public static string Kk() { return Cache[57] ?? Decode(57); }
    public static string Kl() { return Cache[58] ?? Decode(58); }
    public static string Km() { return Cache[59] ?? Decode(59); }
    public static string Kn() { return Cache[60] ?? Decode(60); }
    public static string MN() { return Cache[61] ?? Decode(61); }
    public static string MZ() { return Cache[62] ?? Decode(62); }
    public static string Ma() { return Cache[63] ?? Decode(63); }
    public static string NV() { return Cache[64] ?? Decode(64); }
    public static string NW() { return Cache[65] ?? Decode(65); }
    public static string NX() { return Cache[66] ?? Decode(66); }
    public static string NY() { return Cache[67] ?? Decode(67); }
    public static string NZ() { return Cache[68] ?? Decode(68); }
    public static string Nr() { return Cache[69] ?? Decode(69); }
    public static string Nu() { return Cache[70] ?? Decode(70); }
    public static string Nv() { return Cache[71] ?? Decode(71); }
    public static string Nw() { return Cache[72] ?? Decode(72); }
    public static string Nx() { return Cache[73] ?? Decode(73); }
    public static string Ny() { return Cache[74] ?? Decode(74); }
    public static string OE() { return Cache[75] ?? Decode(75); }
    public static string OF() { return Cache[76] ?? Decode(76); }
    public static string OG() { return Cache[77] ?? Decode(77); }
    public static string OH() { return Cache[78] ?? Decode(78); }
    public static string OI() { return Cache[79] ?? Decode(79); }
    public static string OJ() { return Cache[80] ?? Decode(80); }
    public static string OK() { return Cache[81] ?? Decode(81); }
    public static string OL() { return Cache[82] ?? Decode(82); }
    public static string Oe() { return Cache[83] ?? Decode(83); }
    public static string Of() { return Cache[84] ?? Decode(84); }
    public static string Og() { return Cache[85] ?? Decode(85); }
    public static string Oh() { return Cache[86] ?? Decode(86); }
    public static string Oi() { return Cache[87] ?? Decode(87); }
    public static string Oj() { return Cache[88] ?? Decode(88); }
    public static string Ok() { return Cache[89] ?? Decode(89); }
    public static string Ol() { return Cache[90] ?? Decode(90); }
    public static string QJ() { return Cache[91] ?? Decode(91); }
    public static string Qh() { return Cache[92] ?? Decode(92); }
    public static string ST() { return Cache[93] ?? Decode(93); }
    public static string Ss() { return Cache[94] ?? Decode(94); }
    public static string St() { return Cache[95] ?? Decode(95); }
    public static string a() { return Cache[96] ?? Decode(96); }
    public static string aB() { return Cache[97] ?? Decode(97); }
    public static string aD() { return Cache[98] ?? Decode(98); }
    public static string aF() { return Cache[99] ?? Decode(99); }
    public static string cA() { return Cache[100] ?? Decode(100); }
    public static string gP() { return Cache[101] ?? Decode(101); }
    public static string gU() { return Cache[102] ?? Decode(102); }
    public static string hW() { return Cache[103] ?? Decode(103); }
    public static string iu() { return Cache[104] ?? Decode(104); }
    public static string jJ() { return Cache[105] ?? Decode(105); }
    public static string jK() { return Cache[106] ?? Decode(106); }
    public static string jL() { return Cache[107] ?? Decode(107); }
    public static string jM() { return Cache[108] ?? Decode(108); }
    public static string jN() { return Cache[109] ?? Decode(109); }
    public static string jO() { return Cache[110] ?? Decode(110); }
    public static string jP() { return Cache[111] ?? Decode(111); }
    public static string jQ() { return Cache[112] ?? Decode(112); }
    public static string jV() { return Cache[113] ?? Decode(113); }
    public static string jW() { return Cache[114] ?? Decode(114); }
    public static string jX() { return Cache[115] ?? Decode(115); }
    public static string jY() { return Cache[116] ?? Decode(116); }
    public static string jZ() { return Cache[117] ?? Decode(117); }
    public static string jj() { return Cache[118] ?? Decode(118); }
    public static string jk() { return Cache[119] ?? Decode(119); }
    public static string jl() { return Cache[120] ?? Decode(120); }
    public static string jm() { return Cache[121] ?? Decode(121); }
    public static string jn() { return Cache[122] ?? Decode(122); }
    public static string jo() { return Cache[123] ?? Decode(123); }
    public static string jp() { return Cache[124] ?? Decode(124); }
    public static string jv() { return Cache[125] ?? Decode(125); }
    public static string jw() { return Cache[126] ?? Decode(126); }
    public static string jy() { return Cache[127] ?? Decode(127); }
    public static string jz() { return Cache[128] ?? Decode(128); }
    public static string kh() { return Cache[129] ?? Decode(129); }
    public static string lk() { return Cache[130] ?? Decode(130); }
    public static string mE() { return Cache[131] ?? Decode(131); }
    public static string mG() { return Cache[132] ?? Decode(132); }
    public static string mH() { return Cache[133] ?? Decode(133); }
    public static string mI() { return Cache[134] ?? Decode(134); }
    public static string mJ() { return Cache[135] ?? Decode(135); }
    public static string md() { return Cache[136] ?? Decode(136); }
    public static string mf() { return Cache[137] ?? Decode(137); }
    public static string mg() { return Cache[138] ?? Decode(138); }
    public static string mh() { return Cache[139] ?? Decode(139); }
    public static string mi() { return Cache[140] ?? Decode(140); }
    public static string mj() { return Cache[141] ?? Decode(141); }
    public static string oD() { return Cache[142] ?? Decode(142); }
    public static string oT() { return Cache[143] ?? Decode(143); }
    public static string oU() { return Cache[144] ?? Decode(144); }
    public static string oV() { return Cache[145] ?? Decode(145); }
    public static string oW() { return Cache[146] ?? Decode(146); }
    public static string ot() { return Cache[147] ?? Decode(147); }
    public static string ou() { return Cache[148] ?? Decode(148); }
    public static string ov() { return Cache[149] ?? Decode(149); }
    public static string pQ() { return Cache[150] ?? Decode(150); }
    public static string pp() { return Cache[151] ?? Decode(151); }
    public static string pq() { return Cache[152] ?? Decode(152); }
    public static string qN() { return Cache[153] ?? Decode(153); }
    public static string qO() { return Cache[154] ?? Decode(154); }
    public static string qm() { return Cache[155] ?? Decode(155); }
    public static string qn() { return Cache[156] ?? Decode(156); }
    /// <summary>
    /// The last accessor uses slot 157, the final one of 158. Its bytes run from Offsets[157] to
    /// Offsets[158], which is the last of the 159 bounds.
    /// </summary>
    public static string z() { return Cache[157] ?? Decode(157); }
}
