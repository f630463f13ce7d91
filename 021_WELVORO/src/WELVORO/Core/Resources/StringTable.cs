/*
 * Serves text entries from one byte block by number, decoding each on first use and keeping the
 * result. Each accessor method names one fixed slot: it returns the cached string if that slot is
 * filled, and otherwise calls Decode. Decode cuts the slot's byte range out of Data using two
 * neighbouring Offsets bounds, turns it into a string with UTF-8 and stores it in Cache before
 * returning it. Data, Cache and Offsets must therefore all be in place, and agree in size, before
 * the first accessor call. AhaEncoding.Aha reads the same Data directly at offsets its callers
 * give, going past Offsets and Cache.
 */
using System.Text;

namespace WELVORO.Core.Resources;

/// <summary>
/// Hidden-string table read by the Core code. The text behind it is not part of the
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
    /// One slot per accessor, 174 in all; null until the entry is decoded. Nothing assigns it.
    /// </summary>
    internal static string[] Cache;
    /// <summary>
    /// Entry n runs from Offsets[n] to Offsets[n + 1] in Data (175 bounds). Nothing assigns it.
    /// </summary>
    internal static int[] Offsets;

    /// <summary>
    /// Decodes entry id and fills its cache slot. The id must be at least 0 and one less than the
    /// last Offsets index at most, because the end bound is read at id + 1; an id outside that
    /// range throws IndexOutOfRangeException from the array reads. Only the accessors below call
    /// it, each with its own constant.
    /// </summary>
    private static string Decode(int id)
    {
        // Offsets hold byte positions, not character positions, so the length passed here is a
        // byte count. For example, bounds of 10 and 16 give the six bytes at positions 10 to 15;
        // these become six characters if each is a single byte, and fewer if some characters take
        // two or more bytes. Equal bounds give an empty string. A bound that falls inside a
        // multi-byte sequence does not throw, because the default UTF8 decoder puts a replacement
        // character there.
        string value = Encoding.UTF8.GetString(Data, Offsets[id], Offsets[id + 1] - Offsets[id]);
        // Storing before returning is what lets later calls skip decoding: the accessors test the
        // slot for null, and an empty string is not null, so even a zero-length entry is decoded
        // only once. Two threads reaching an unfilled slot together both decode it and both write
        // an equal string, and the last write stays.
        Cache[id] = value;
        return value;
    }

    /// <summary>
    /// Every accessor follows one pattern: read its slot, and on null decode the entry with the
    /// same number. The number appears twice on each line and the two must match. If they differ,
    /// the accessor returns whatever string already sits in its own slot, and otherwise decodes a
    /// different entry and caches it in that entry's slot.
    /// </summary>
    public static string BO() { return Cache[0] ?? Decode(0); }
    public static string CG() { return Cache[1] ?? Decode(1); }
    public static string CK() { return Cache[2] ?? Decode(2); }
    public static string CN() { return Cache[3] ?? Decode(3); }
    public static string CO() { return Cache[4] ?? Decode(4); }
    public static string Cj() { return Cache[5] ?? Decode(5); }
    public static string Cl() { return Cache[6] ?? Decode(6); }
    public static string Cn() { return Cache[7] ?? Decode(7); }
    public static string FM() { return Cache[8] ?? Decode(8); }
    public static string IK() { return Cache[9] ?? Decode(9); }
    public static string IM() { return Cache[10] ?? Decode(10); }
    public static string KB() { return Cache[11] ?? Decode(11); }
    public static string KC() { return Cache[12] ?? Decode(12); }
    public static string Kb() { return Cache[13] ?? Decode(13); }
    public static string Kc() { return Cache[14] ?? Decode(14); }
    public static string Kn() { return Cache[15] ?? Decode(15); }
    public static string OJ() { return Cache[16] ?? Decode(16); }
    public static string OK() { return Cache[17] ?? Decode(17); }
    public static string OL() { return Cache[18] ?? Decode(18); }
    public static string OM() { return Cache[19] ?? Decode(19); }
    public static string ON() { return Cache[20] ?? Decode(20); }
    public static string OO() { return Cache[21] ?? Decode(21); }
    public static string OP() { return Cache[22] ?? Decode(22); }
    public static string OQ() { return Cache[23] ?? Decode(23); }
    public static string OR() { return Cache[24] ?? Decode(24); }
    public static string OS() { return Cache[25] ?? Decode(25); }
    public static string OT() { return Cache[26] ?? Decode(26); }
    public static string Oj() { return Cache[27] ?? Decode(27); }
    public static string Ok() { return Cache[28] ?? Decode(28); }
    public static string Ol() { return Cache[29] ?? Decode(29); }
    public static string Om() { return Cache[30] ?? Decode(30); }
    public static string On() { return Cache[31] ?? Decode(31); }
    public static string Oo() { return Cache[32] ?? Decode(32); }
    public static string Op() { return Cache[33] ?? Decode(33); }
    public static string Oq() { return Cache[34] ?? Decode(34); }
    public static string Or() { return Cache[35] ?? Decode(35); }
    public static string Os() { return Cache[36] ?? Decode(36); }
    /// <summary>
    /// Slot numbers rise by one per line with no gaps, and the list runs in ordinal name order,
    /// with capitals before lower case, so lower-case-initial names such as this one come after
    /// every capital-initial one.
    /// </summary>
    public static string aFB() { return Cache[37] ?? Decode(37); }
    public static string aFC() { return Cache[38] ?? Decode(38); }
    public static string aFD() { return Cache[39] ?? Decode(39); }
    public static string aFE() { return Cache[40] ?? Decode(40); }
    public static string aFF() { return Cache[41] ?? Decode(41); }
    public static string aFG() { return Cache[42] ?? Decode(42); }
    public static string aFH() { return Cache[43] ?? Decode(43); }
    public static string aFI() { return Cache[44] ?? Decode(44); }
    public static string aFW() { return Cache[45] ?? Decode(45); }
    public static string aFX() { return Cache[46] ?? Decode(46); }
    public static string aFY() { return Cache[47] ?? Decode(47); }
    public static string aFZ() { return Cache[48] ?? Decode(48); }
    public static string aFa() { return Cache[49] ?? Decode(49); }
    public static string aFb() { return Cache[50] ?? Decode(50); }
    public static string aFc() { return Cache[51] ?? Decode(51); }
    public static string aFd() { return Cache[52] ?? Decode(52); }
    public static string aFe() { return Cache[53] ?? Decode(53); }
    public static string aFf() { return Cache[54] ?? Decode(54); }
    public static string aFg() { return Cache[55] ?? Decode(55); }
    public static string aFh() { return Cache[56] ?? Decode(56); }
    public static string aFi() { return Cache[57] ?? Decode(57); }
    public static string aFw() { return Cache[58] ?? Decode(58); }
    public static string aFx() { return Cache[59] ?? Decode(59); }
    public static string aFy() { return Cache[60] ?? Decode(60); }
    public static string aFz() { return Cache[61] ?? Decode(61); }
    public static string aGz() { return Cache[62] ?? Decode(62); }
    public static string aHA() { return Cache[63] ?? Decode(63); }
    public static string aHS() { return Cache[64] ?? Decode(64); }
    public static string aHT() { return Cache[65] ?? Decode(65); }
    public static string aHa() { return Cache[66] ?? Decode(66); }
    public static string aHs() { return Cache[67] ?? Decode(67); }
    /// <summary>
    /// The string returned is the cached instance, so repeated calls to one accessor give the same
    /// object; strings are immutable, so a caller cannot change the cached text through it.
    /// </summary>
    public static string abJ() { return Cache[68] ?? Decode(68); }
    public static string abK() { return Cache[69] ?? Decode(69); }
    public static string abj() { return Cache[70] ?? Decode(70); }
    public static string abk() { return Cache[71] ?? Decode(71); }
    public static string aeN() { return Cache[72] ?? Decode(72); }
    public static string aeu() { return Cache[73] ?? Decode(73); }
    public static string aey() { return Cache[74] ?? Decode(74); }
    public static string afA() { return Cache[75] ?? Decode(75); }
    public static string afB() { return Cache[76] ?? Decode(76); }
    public static string afC() { return Cache[77] ?? Decode(77); }
    public static string afD() { return Cache[78] ?? Decode(78); }
    public static string afE() { return Cache[79] ?? Decode(79); }
    public static string afa() { return Cache[80] ?? Decode(80); }
    public static string afb() { return Cache[81] ?? Decode(81); }
    public static string afc() { return Cache[82] ?? Decode(82); }
    public static string afd() { return Cache[83] ?? Decode(83); }
    public static string afe() { return Cache[84] ?? Decode(84); }
    public static string agZ() { return Cache[85] ?? Decode(85); }
    public static string agy() { return Cache[86] ?? Decode(86); }
    public static string agz() { return Cache[87] ?? Decode(87); }
    public static string bE() { return Cache[88] ?? Decode(88); }
    public static string bH() { return Cache[89] ?? Decode(89); }
    public static string cE() { return Cache[90] ?? Decode(90); }
    public static string cG() { return Cache[91] ?? Decode(91); }
    public static string cH() { return Cache[92] ?? Decode(92); }
    public static string cN() { return Cache[93] ?? Decode(93); }
    public static string cd() { return Cache[94] ?? Decode(94); }
    public static string cf() { return Cache[95] ?? Decode(95); }
    public static string cg() { return Cache[96] ?? Decode(96); }
    public static string ch() { return Cache[97] ?? Decode(97); }
    public static string cm() { return Cache[98] ?? Decode(98); }
    public static string d() { return Cache[99] ?? Decode(99); }
    public static string dR() { return Cache[100] ?? Decode(100); }
    public static string f() { return Cache[101] ?? Decode(101); }
    public static string hS() { return Cache[102] ?? Decode(102); }
    public static string hs() { return Cache[103] ?? Decode(103); }
    public static string jY() { return Cache[104] ?? Decode(104); }
    public static string jy() { return Cache[105] ?? Decode(105); }
    public static string kF() { return Cache[106] ?? Decode(106); }
    public static string kG() { return Cache[107] ?? Decode(107); }
    public static string kH() { return Cache[108] ?? Decode(108); }
    public static string kI() { return Cache[109] ?? Decode(109); }
    public static string kJ() { return Cache[110] ?? Decode(110); }
    public static string kK() { return Cache[111] ?? Decode(111); }
    public static string kL() { return Cache[112] ?? Decode(112); }
    public static string ke() { return Cache[113] ?? Decode(113); }
    public static string kf() { return Cache[114] ?? Decode(114); }
    public static string kg() { return Cache[115] ?? Decode(115); }
    public static string kh() { return Cache[116] ?? Decode(116); }
    public static string ki() { return Cache[117] ?? Decode(117); }
    public static string kj() { return Cache[118] ?? Decode(118); }
    public static string kk() { return Cache[119] ?? Decode(119); }
    public static string kl() { return Cache[120] ?? Decode(120); }
    public static string lM() { return Cache[121] ?? Decode(121); }
    public static string lO() { return Cache[122] ?? Decode(122); }
    public static string lm() { return Cache[123] ?? Decode(123); }
    /// <summary>
    /// An accessor does no locking and no bounds check of its own. A null Cache throws
    /// NullReferenceException before Decode runs, and a Cache shorter than the slot number throws
    /// IndexOutOfRangeException.
    /// </summary>
    public static string mS() { return Cache[124] ?? Decode(124); }
    public static string mW() { return Cache[125] ?? Decode(125); }
    public static string nf() { return Cache[126] ?? Decode(126); }
    public static string oP() { return Cache[127] ?? Decode(127); }
    public static string oY() { return Cache[128] ?? Decode(128); }
    public static string op() { return Cache[129] ?? Decode(129); }
    public static string oz() { return Cache[130] ?? Decode(130); }
    public static string pS() { return Cache[131] ?? Decode(131); }
    public static string pT() { return Cache[132] ?? Decode(132); }
    public static string pU() { return Cache[133] ?? Decode(133); }
    public static string ps() { return Cache[134] ?? Decode(134); }
    public static string pt() { return Cache[135] ?? Decode(135); }
    public static string pu() { return Cache[136] ?? Decode(136); }
    public static string wY() { return Cache[137] ?? Decode(137); }
    public static string wx() { return Cache[138] ?? Decode(138); }
    public static string xD() { return Cache[139] ?? Decode(139); }
    public static string xE() { return Cache[140] ?? Decode(140); }
    public static string xF() { return Cache[141] ?? Decode(141); }
    public static string xG() { return Cache[142] ?? Decode(142); }
    public static string xH() { return Cache[143] ?? Decode(143); }
    public static string xI() { return Cache[144] ?? Decode(144); }
    public static string xJ() { return Cache[145] ?? Decode(145); }
    public static string xK() { return Cache[146] ?? Decode(146); }
    public static string xL() { return Cache[147] ?? Decode(147); }
    public static string xM() { return Cache[148] ?? Decode(148); }
    public static string xN() { return Cache[149] ?? Decode(149); }
    /// <summary>
    /// If Data is null, if bounds run past the end of Data, or if an end bound is below its start
    /// bound, the GetString call in Decode throws. The slot then stays null, so the next call to
    /// the same accessor tries to decode again.
    /// </summary>
    public static string xO() { return Cache[150] ?? Decode(150); }
    public static string xP() { return Cache[151] ?? Decode(151); }
    public static string xQ() { return Cache[152] ?? Decode(152); }
    public static string xR() { return Cache[153] ?? Decode(153); }
    public static string xS() { return Cache[154] ?? Decode(154); }
    public static string xT() { return Cache[155] ?? Decode(155); }
    public static string xU() { return Cache[156] ?? Decode(156); }
    public static string xd() { return Cache[157] ?? Decode(157); }
    public static string xe() { return Cache[158] ?? Decode(158); }
    public static string xf() { return Cache[159] ?? Decode(159); }
    public static string xg() { return Cache[160] ?? Decode(160); }
    public static string xh() { return Cache[161] ?? Decode(161); }
    public static string xi() { return Cache[162] ?? Decode(162); }
    public static string xj() { return Cache[163] ?? Decode(163); }
    public static string xk() { return Cache[164] ?? Decode(164); }
    public static string xl() { return Cache[165] ?? Decode(165); }
    public static string xm() { return Cache[166] ?? Decode(166); }
    public static string xn() { return Cache[167] ?? Decode(167); }
    public static string xo() { return Cache[168] ?? Decode(168); }
    public static string xp() { return Cache[169] ?? Decode(169); }
    public static string xq() { return Cache[170] ?? Decode(170); }
    public static string xr() { return Cache[171] ?? Decode(171); }
    public static string xs() { return Cache[172] ?? Decode(172); }
    /// <summary>
    /// The last accessor uses slot 173, the highest valid id, and its Decode call reads
    /// Offsets[174] as the end bound, so Offsets needs one more entry than there are slots. A new
    /// accessor would take slot 174 and need one more slot in Cache and one more bound in Offsets.
    /// </summary>
    public static string xt() { return Cache[173] ?? Decode(173); }
}
