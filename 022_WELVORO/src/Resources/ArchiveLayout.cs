/*
 * Resolves 200 parameterless accessors to fixed slots of one shared string table; some accessors
 * have descriptive names and some short ones. The first call for a slot decodes that entry's UTF-8
 * bytes from Data, using the neighbouring Offsets values as bounds, and keeps the result in Cache.
 * Later calls return the kept string without reading Data again. The three static arrays are
 * shared by every caller and must be filled before any accessor is called. Every accessor works
 * the same way, and the returned text depends only on the slot number it passes.
 */
using System.Text;

namespace Resources;

/// <summary>
/// Hidden-string table read by the Massive code. The text behind it is not part of the
/// project: nothing assigns Data, Cache or Offsets, so a call into the table fails at run time.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
internal partial class ArchiveLayout
{
    /// <summary>
    /// The UTF-8 bytes of every entry back to back, with no separators. Nothing assigns it.
    /// </summary>
    internal static byte[] Data;
    /// <summary>
    /// One slot per accessor, 200 in all; null until the entry is decoded. Nothing assigns it.
    /// </summary>
    internal static string[] Cache;
    /// <summary>
    /// Entry n runs from Offsets[n] to Offsets[n + 1] in Data (201 bounds). Nothing assigns it.
    /// </summary>
    internal static int[] Offsets;

    /// <summary>
    /// Decodes entry id and stores it in its Cache slot, so on a single thread it runs at most once
    /// per slot. It needs Offsets to have an element at id + 1 and to be non-decreasing across that
    /// pair. Reversed bounds give a negative byte count, and GetString throws on that, as it does
    /// for a range past the end of Data. The slot is then left null, so a later call tries again.
    /// </summary>
    private static string Decode(int id)
    {
        // The span length is in bytes, not characters. If Offsets[0] = 0 and Offsets[1] = 14,
        // ApiTicksPrefix decodes bytes 0 through 13, which may be fewer than 14 characters when
        // multi-byte UTF-8 is present. Invalid sequences become replacement characters rather than
        // an error. Equal bounds yield an empty string.
        string value = Encoding.UTF8.GetString(Data, Offsets[id], Offsets[id + 1] - Offsets[id]);
        // Writing the slot before returning is what makes each accessor's ?? skip Decode from then
        // on. An empty entry is non-null too, so it is also decoded only once. If two threads miss
        // the same slot at the same moment, each may decode and store. Both get equal text, though
        // not always the same string instance.
        Cache[id] = value;
        return value;
    }

    /// <summary>
    /// Each accessor reads its own fixed slot and calls Decode only while that slot is still null,
    /// so ApiTicksPrefix decodes entry 0 on its first call and returns the cached string
    /// afterwards. A null or too-short Cache makes this first read throw before Decode is reached.
    /// </summary>
    public static string ApiTicksPrefix() { return Cache[0] ?? Decode(0); }
    public static string ArchiveFileExtension() { return Cache[1] ?? Decode(1); }
    public static string BR() { return Cache[2] ?? Decode(2); }
    public static string Br() { return Cache[3] ?? Decode(3); }
    public static string Bw() { return Cache[4] ?? Decode(4); }
    public static string CB() { return Cache[5] ?? Decode(5); }
    public static string CC() { return Cache[6] ?? Decode(6); }
    public static string CD() { return Cache[7] ?? Decode(7); }
    public static string CE() { return Cache[8] ?? Decode(8); }
    public static string CG() { return Cache[9] ?? Decode(9); }
    public static string CH() { return Cache[10] ?? Decode(10); }
    public static string CI() { return Cache[11] ?? Decode(11); }
    public static string CJ() { return Cache[12] ?? Decode(12); }
    public static string CK() { return Cache[13] ?? Decode(13); }
    public static string CL() { return Cache[14] ?? Decode(14); }
    public static string CM() { return Cache[15] ?? Decode(15); }
    public static string CN() { return Cache[16] ?? Decode(16); }
    public static string CO() { return Cache[17] ?? Decode(17); }
    public static string CP() { return Cache[18] ?? Decode(18); }
    public static string CQ() { return Cache[19] ?? Decode(19); }
    public static string CR() { return Cache[20] ?? Decode(20); }
    /// <summary>
    /// Descriptive and short names share one numbering that rises by one per accessor in listing
    /// order; CacheFolderName reads slot 21. The slot number in each accessor must equal the
    /// position of its text in Data. A mismatch returns a neighbouring entry's text without any
    /// error.
    /// </summary>
    public static string CacheFolderName() { return Cache[21] ?? Decode(21); }
    public static string Cc() { return Cache[22] ?? Decode(22); }
    public static string Cd() { return Cache[23] ?? Decode(23); }
    public static string Cf() { return Cache[24] ?? Decode(24); }
    public static string Cg() { return Cache[25] ?? Decode(25); }
    public static string Ch() { return Cache[26] ?? Decode(26); }
    public static string Ci() { return Cache[27] ?? Decode(27); }
    public static string Cj() { return Cache[28] ?? Decode(28); }
    public static string Ck() { return Cache[29] ?? Decode(29); }
    public static string Cl() { return Cache[30] ?? Decode(30); }
    public static string Cm() { return Cache[31] ?? Decode(31); }
    public static string Cn() { return Cache[32] ?? Decode(32); }
    public static string Co() { return Cache[33] ?? Decode(33); }
    public static string Cp() { return Cache[34] ?? Decode(34); }
    public static string Cq() { return Cache[35] ?? Decode(35); }
    public static string Cr() { return Cache[36] ?? Decode(36); }
    public static string DJ() { return Cache[37] ?? Decode(37); }
    public static string DR() { return Cache[38] ?? Decode(38); }
    public static string DU() { return Cache[39] ?? Decode(39); }
    /// <summary>
    /// DayFormat and DayKeyFormat read slots 40 and 41, so Offsets[41] both ends the first entry
    /// and starts the second. Moving one boundary changes the text of both accessors.
    /// </summary>
    public static string DayFormat() { return Cache[40] ?? Decode(40); }
    public static string DayKeyFormat() { return Cache[41] ?? Decode(41); }
    public static string DayLabel() { return Cache[42] ?? Decode(42); }
    public static string EN() { return Cache[43] ?? Decode(43); }
    public static string EmptyResponseStatus() { return Cache[44] ?? Decode(44); }
    public static string FU() { return Cache[45] ?? Decode(45); }
    public static string FieldSeparator() { return Cache[46] ?? Decode(46); }
    public static string FileNameSeparator() { return Cache[47] ?? Decode(47); }
    public static string Ft() { return Cache[48] ?? Decode(48); }
    public static string IA() { return Cache[49] ?? Decode(49); }
    public static string Ib() { return Cache[50] ?? Decode(50); }
    public static string Ic() { return Cache[51] ?? Decode(51); }
    /// <summary>
    /// An exception from Decode, whether from a bad range or an unset array, passes straight to the
    /// caller of the accessor, and nothing is stored in the slot.
    /// </summary>
    public static string InvalidObjectKeyMessage() { return Cache[52] ?? Decode(52); }
    public static string InvalidSessionExportArguments() { return Cache[53] ?? Decode(53); }
    public static string Ji() { return Cache[54] ?? Decode(54); }
    public static string JsonExtension() { return Cache[55] ?? Decode(55); }
    public static string KL() { return Cache[56] ?? Decode(56); }
    public static string KP() { return Cache[57] ?? Decode(57); }
    public static string KQ() { return Cache[58] ?? Decode(58); }
    public static string Kh() { return Cache[59] ?? Decode(59); }
    public static string Ki() { return Cache[60] ?? Decode(60); }
    public static string Kr() { return Cache[61] ?? Decode(61); }
    public static string Ku() { return Cache[62] ?? Decode(62); }
    public static string LL() { return Cache[63] ?? Decode(63); }
    public static string LM() { return Cache[64] ?? Decode(64); }
    public static string LN() { return Cache[65] ?? Decode(65); }
    public static string LO() { return Cache[66] ?? Decode(66); }
    public static string LP() { return Cache[67] ?? Decode(67); }
    public static string LQ() { return Cache[68] ?? Decode(68); }
    public static string LimitParameter() { return Cache[69] ?? Decode(69); }
    public static string Ll() { return Cache[70] ?? Decode(70); }
    public static string Lm() { return Cache[71] ?? Decode(71); }
    public static string Ln() { return Cache[72] ?? Decode(72); }
    public static string Lo() { return Cache[73] ?? Decode(73); }
    public static string Lp() { return Cache[74] ?? Decode(74); }
    public static string Lq() { return Cache[75] ?? Decode(75); }
    public static string MH() { return Cache[76] ?? Decode(76); }
    public static string MI() { return Cache[77] ?? Decode(77); }
    public static string MJ() { return Cache[78] ?? Decode(78); }
    public static string MK() { return Cache[79] ?? Decode(79); }
    public static string ML() { return Cache[80] ?? Decode(80); }
    public static string MalformedProbePrefix() { return Cache[81] ?? Decode(81); }
    public static string ManifestKeyPrefix() { return Cache[82] ?? Decode(82); }
    public static string ManifestKeySuffix() { return Cache[83] ?? Decode(83); }
    /// <summary>
    /// The names describe how callers use an entry, but the returned text comes only from the bytes
    /// at this slot. ManifestSourceMismatch reads slot 84, whatever those bytes hold.
    /// </summary>
    public static string ManifestSourceMismatch() { return Cache[84] ?? Decode(84); }
    public static string MergeSourceName() { return Cache[85] ?? Decode(85); }
    public static string Mh() { return Cache[86] ?? Decode(86); }
    public static string Mi() { return Cache[87] ?? Decode(87); }
    public static string MinuteTimeframe() { return Cache[88] ?? Decode(88); }
    public static string MissingTimestampRangeMessage() { return Cache[89] ?? Decode(89); }
    public static string Mj() { return Cache[90] ?? Decode(90); }
    public static string Mk() { return Cache[91] ?? Decode(91); }
    public static string NO() { return Cache[92] ?? Decode(92); }
    public static string NP() { return Cache[93] ?? Decode(93); }
    public static string NQ() { return Cache[94] ?? Decode(94); }
    public static string NR() { return Cache[95] ?? Decode(95); }
    public static string NS() { return Cache[96] ?? Decode(96); }
    public static string NT() { return Cache[97] ?? Decode(97); }
    public static string NativeIdFormat() { return Cache[98] ?? Decode(98); }
    public static string NativeIdLabel() { return Cache[99] ?? Decode(99); }
    public static string Nn() { return Cache[100] ?? Decode(100); }
    public static string No() { return Cache[101] ?? Decode(101); }
    public static string Np() { return Cache[102] ?? Decode(102); }
    public static string Nq() { return Cache[103] ?? Decode(103); }
    public static string Nr() { return Cache[104] ?? Decode(104); }
    public static string Ns() { return Cache[105] ?? Decode(105); }
    /// <summary>
    /// The single-letter accessors follow the same pattern as the rest; O reads slot 106, W reads
    /// 149 and X reads 151.
    /// </summary>
    public static string O() { return Cache[106] ?? Decode(106); }
    public static string ObjectKeyPrefix() { return Cache[107] ?? Decode(107); }
    public static string Ol() { return Cache[108] ?? Decode(108); }
    public static string PathSeparator() { return Cache[109] ?? Decode(109); }
    /// <summary>
    /// PriceDivisorMessagePrefix and PriceDivisorMessageSuffix read the adjoining slots 110 and
    /// 111, so their byte ranges touch at Offsets[111].
    /// </summary>
    public static string PriceDivisorMessagePrefix() { return Cache[110] ?? Decode(110); }
    public static string PriceDivisorMessageSuffix() { return Cache[111] ?? Decode(111); }
    public static string ProbeDayLabel() { return Cache[112] ?? Decode(112); }
    public static string ProbeHasContinuationPrefix() { return Cache[113] ?? Decode(113); }
    public static string ProbeHasContinuationSuffix() { return Cache[114] ?? Decode(114); }
    public static string ProbeNanosLabel() { return Cache[115] ?? Decode(115); }
    public static string ProbeNanosSeparator() { return Cache[116] ?? Decode(116); }
    public static string ProbeRangeSeparator() { return Cache[117] ?? Decode(117); }
    public static string ProbeSortDirection() { return Cache[118] ?? Decode(118); }
    public static string ProbeSortKey() { return Cache[119] ?? Decode(119); }
    public static string ProbeWindowLabel() { return Cache[120] ?? Decode(120); }
    public static string ProofDisposition() { return Cache[121] ?? Decode(121); }
    public static string ProofKind() { return Cache[122] ?? Decode(122); }
    public static string ProofsFolder() { return Cache[123] ?? Decode(123); }
    public static string ProviderName() { return Cache[124] ?? Decode(124); }
    public static string PublicationBlockedSuffix() { return Cache[125] ?? Decode(125); }
    public static string QuoteArchiveUnusablePrefix() { return Cache[126] ?? Decode(126); }
    public static string QuoteArchiveUnusableSuffix() { return Cache[127] ?? Decode(127); }
    public static string QuoteProbeReturnedRowsPrefix() { return Cache[128] ?? Decode(128); }
    public static string QuoteProbeReturnedRowsSuffix() { return Cache[129] ?? Decode(129); }
    public static string QuotedSuffix() { return Cache[130] ?? Decode(130); }
    public static string QuotesDataType() { return Cache[131] ?? Decode(131); }
    public static string QuotesPathSegment() { return Cache[132] ?? Decode(132); }
    public static string RangeSeparator() { return Cache[133] ?? Decode(133); }
    public static string ResultsProperty() { return Cache[134] ?? Decode(134); }
    /// <summary>
    /// SingleRecordLimit returns text like every other accessor here, slot 135. Any caller wanting
    /// a number has to parse it.
    /// </summary>
    public static string SingleRecordLimit() { return Cache[135] ?? Decode(135); }
    public static string TimestampColumn() { return Cache[136] ?? Decode(136); }
    public static string TimestampFormat() { return Cache[137] ?? Decode(137); }
    public static string TimestampProperty() { return Cache[138] ?? Decode(138); }
    public static string TradeProbeConflictPrefix() { return Cache[139] ?? Decode(139); }
    public static string TradeProbeConflictSuffix() { return Cache[140] ?? Decode(140); }
    public static string TradeProbeTimestampPrefix() { return Cache[141] ?? Decode(141); }
    public static string TradeProbeTimestampSuffix() { return Cache[142] ?? Decode(142); }
    public static string TradesDataType() { return Cache[143] ?? Decode(143); }
    public static string TradesDataset() { return Cache[144] ?? Decode(144); }
    public static string TradesPathSegment() { return Cache[145] ?? Decode(145); }
    public static string UnavailableWindowHasRowsPrefix() { return Cache[146] ?? Decode(146); }
    public static string UnavailableWindowHasRowsSuffix() { return Cache[147] ?? Decode(147); }
    public static string VolumeFieldName() { return Cache[148] ?? Decode(148); }
    public static string W() { return Cache[149] ?? Decode(149); }
    public static string WindowLabel() { return Cache[150] ?? Decode(150); }
    public static string X() { return Cache[151] ?? Decode(151); }
    /// <summary>
    /// Decoding one slot leaves every other slot null, so the cache fills only as far as callers
    /// reach. The first call to aA decodes entry 152 alone.
    /// </summary>
    public static string aA() { return Cache[152] ?? Decode(152); }
    public static string aP() { return Cache[153] ?? Decode(153); }
    public static string bG() { return Cache[154] ?? Decode(154); }
    public static string bH() { return Cache[155] ?? Decode(155); }
    public static string bI() { return Cache[156] ?? Decode(156); }
    public static string bK() { return Cache[157] ?? Decode(157); }
    public static string bO() { return Cache[158] ?? Decode(158); }
    public static string bQ() { return Cache[159] ?? Decode(159); }
    public static string bS() { return Cache[160] ?? Decode(160); }
    public static string bY() { return Cache[161] ?? Decode(161); }
    public static string bg() { return Cache[162] ?? Decode(162); }
    public static string bi() { return Cache[163] ?? Decode(163); }
    public static string bj() { return Cache[164] ?? Decode(164); }
    public static string bk() { return Cache[165] ?? Decode(165); }
    public static string bx() { return Cache[166] ?? Decode(166); }
    public static string by() { return Cache[167] ?? Decode(167); }
    public static string dA() { return Cache[168] ?? Decode(168); }
    public static string dD() { return Cache[169] ?? Decode(169); }
    public static string dM() { return Cache[170] ?? Decode(170); }
    public static string dO() { return Cache[171] ?? Decode(171); }
    public static string dl() { return Cache[172] ?? Decode(172); }
    public static string dm() { return Cache[173] ?? Decode(173); }
    public static string dn() { return Cache[174] ?? Decode(174); }
    /// <summary>
    /// From gw onward the accessors keep the same one-step numbering; gw reads slot 175 and kB
    /// reads 178.
    /// </summary>
    public static string gw() { return Cache[175] ?? Decode(175); }
    public static string hV() { return Cache[176] ?? Decode(176); }
    public static string hY() { return Cache[177] ?? Decode(177); }
    public static string kB() { return Cache[178] ?? Decode(178); }
    public static string kH() { return Cache[179] ?? Decode(179); }
    public static string kI() { return Cache[180] ?? Decode(180); }
    public static string kJ() { return Cache[181] ?? Decode(181); }
    public static string kK() { return Cache[182] ?? Decode(182); }
    public static string kL() { return Cache[183] ?? Decode(183); }
    public static string kM() { return Cache[184] ?? Decode(184); }
    public static string kN() { return Cache[185] ?? Decode(185); }
    public static string kY() { return Cache[186] ?? Decode(186); }
    public static string kh() { return Cache[187] ?? Decode(187); }
    public static string ki() { return Cache[188] ?? Decode(188); }
    public static string kj() { return Cache[189] ?? Decode(189); }
    public static string kk() { return Cache[190] ?? Decode(190); }
    public static string kl() { return Cache[191] ?? Decode(191); }
    public static string km() { return Cache[192] ?? Decode(192); }
    public static string kx() { return Cache[193] ?? Decode(193); }
    public static string ky() { return Cache[194] ?? Decode(194); }
    /// <summary>
    /// li and lj read slots 195 and 196, the last adjoining pair before the final three accessors.
    /// </summary>
    public static string li() { return Cache[195] ?? Decode(195); }
    public static string lj() { return Cache[196] ?? Decode(196); }
    public static string qf() { return Cache[197] ?? Decode(197); }
    public static string rP() { return Cache[198] ?? Decode(198); }
    /// <summary>
    /// The @ lets the keyword do serve as the method name, so callers write ArchiveLayout.@do(). It
    /// reads the last slot, 199, whose end bound is Offsets[200]. For that reason Offsets needs one
    /// more element than Cache, and Data must be at least Offsets[200] bytes long.
    /// </summary>
    public static string @do() { return Cache[199] ?? Decode(199); }
}
