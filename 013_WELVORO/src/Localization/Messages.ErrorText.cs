/*
 * Returns each text entry from a UTF-8 byte buffer on demand and keeps it once decoded. Each
 * accessor's fixed id selects its cache slot and its byte range in Offsets; Decode reads that
 * range and stores the string, so only the first call per entry touches Data.
 */
using System.Text;

namespace Localization;

internal partial class Messages
{
    /// <summary>
    /// Hidden-string table read by the API code. The text behind it is not part of the
    /// project: nothing assigns Data, Cache or Offsets, so a call into the table fails at run time.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    internal partial class ErrorText
    {
        /// <summary>
        /// The UTF-8 bytes of every entry back to back, with no separators. Nothing assigns it.
        /// </summary>
        internal static byte[] Data;
        /// <summary>
        /// One slot per accessor, 161 in all; null until the entry is decoded. Nothing assigns it.
        /// </summary>
        internal static string[] Cache;
        /// <summary>
        /// Entry n runs from Offsets[n] to Offsets[n + 1] in Data (162 bounds). Nothing assigns it.
        /// </summary>
        internal static int[] Offsets;

        private static string Decode(int id)
        {
            // The length is the gap between neighbouring bounds. For example, bounds of 40 and 52
            // read 12 bytes starting at byte 40.
            string value = Encoding.UTF8.GetString(Data, Offsets[id], Offsets[id + 1] - Offsets[id]);
            // Two callers racing on an empty slot both decode the same bytes and store equal text;
            // the later write replaces the earlier.
            Cache[id] = value;
            return value;
        }

        /// <summary>
        /// A null slot sends the call to Decode, which fills it. Later calls return the stored
        /// string.
        /// </summary>
        public static string AccountMismatchConfigured() { return Cache[0] ?? Decode(0); }
        public static string AccountMismatchConnected() { return Cache[1] ?? Decode(1); }
        public static string AccountMismatchPrefix() { return Cache[2] ?? Decode(2); }
        public static string AccountMismatchSuffix() { return Cache[3] ?? Decode(3); }
        public static string BC() { return Cache[4] ?? Decode(4); }
        public static string BEM() { return Cache[5] ?? Decode(5); }
        public static string BI() { return Cache[6] ?? Decode(6); }
        public static string BJb() { return Cache[7] ?? Decode(7); }
        public static string BLR() { return Cache[8] ?? Decode(8); }
        public static string BMm() { return Cache[9] ?? Decode(9); }
        /// <summary>
        /// Ids rise by one down the list, following the ordinal order of the names, with capitals
        /// before lower case. Only the id picks the bytes, so renaming or moving a method keeps its
        /// text, while changing its number changes it.
        /// </summary>
        public static string BarFileExtension() { return Cache[10] ?? Decode(10); }
        public static string Bc() { return Cache[11] ?? Decode(11); }
        public static string BlY() { return Cache[12] ?? Decode(12); }
        public static string BpO() { return Cache[13] ?? Decode(13); }
        public static string BpP() { return Cache[14] ?? Decode(14); }
        public static string CJ() { return Cache[15] ?? Decode(15); }
        public static string CL() { return Cache[16] ?? Decode(16); }
        public static string CYS() { return Cache[17] ?? Decode(17); }
        public static string CoverageSourcePrefix() { return Cache[18] ?? Decode(18); }
        public static string CurrencyPairSeparator() { return Cache[19] ?? Decode(19); }
        public static string Cvb() { return Cache[20] ?? Decode(20); }
        public static string DS() { return Cache[21] ?? Decode(21); }
        public static string DeS() { return Cache[22] ?? Decode(22); }
        public static string Dp() { return Cache[23] ?? Decode(23); }
        public static string Drl() { return Cache[24] ?? Decode(24); }
        public static string Ds() { return Cache[25] ?? Decode(25); }
        public static string Dx() { return Cache[26] ?? Decode(26); }
        public static string EsO() { return Cache[27] ?? Decode(27); }
        public static string ExitOrderCoverageShortfall() { return Cache[28] ?? Decode(28); }
        public static string ExitOrderProbeFailed() { return Cache[29] ?? Decode(29); }
        public static string FC() { return Cache[30] ?? Decode(30); }
        public static string FE() { return Cache[31] ?? Decode(31); }
        public static string FER() { return Cache[32] ?? Decode(32); }
        public static string FES() { return Cache[33] ?? Decode(33); }
        public static string FEq() { return Cache[34] ?? Decode(34); }
        public static string FEr() { return Cache[35] ?? Decode(35); }
        public static string Fz() { return Cache[36] ?? Decode(36); }
        public static string GS() { return Cache[37] ?? Decode(37); }
        public static string GapScanFolder() { return Cache[38] ?? Decode(38); }
        public static string LongSide() { return Cache[39] ?? Decode(39); }
        public static string MinuteFolder() { return Cache[40] ?? Decode(40); }
        public static string MissingRatePrefix() { return Cache[41] ?? Decode(41); }
        public static string Ob() { return Cache[42] ?? Decode(42); }
        public static string Qt() { return Cache[43] ?? Decode(43); }
        public static string RateNoteArrow() { return Cache[44] ?? Decode(44); }
        public static string RateNoteSeparator() { return Cache[45] ?? Decode(45); }
        public static string RateNoteSuffix() { return Cache[46] ?? Decode(46); }
        public static string RatePairSeparator() { return Cache[47] ?? Decode(47); }
        public static string RateSymbolSeparator() { return Cache[48] ?? Decode(48); }
        public static string ShortSide() { return Cache[49] ?? Decode(49); }
        public static string TickFolder() { return Cache[50] ?? Decode(50); }
        public static string UnknownCurrencyPrefix() { return Cache[51] ?? Decode(51); }
        public static string UnknownCurrencySuffix() { return Cache[52] ?? Decode(52); }
        public static string ZI() { return Cache[53] ?? Decode(53); }
        public static string aJN() { return Cache[54] ?? Decode(54); }
        public static string aaD() { return Cache[55] ?? Decode(55); }
        public static string aal() { return Cache[56] ?? Decode(56); }
        public static string adA() { return Cache[57] ?? Decode(57); }
        public static string ahR() { return Cache[58] ?? Decode(58); }
        public static string ajf() { return Cache[59] ?? Decode(59); }
        public static string amk() { return Cache[60] ?? Decode(60); }
        public static string aqZ() { return Cache[61] ?? Decode(61); }
        public static string aqy() { return Cache[62] ?? Decode(62); }
        public static string bhB() { return Cache[63] ?? Decode(63); }
        public static string bsT() { return Cache[64] ?? Decode(64); }
        public static string cdD() { return Cache[65] ?? Decode(65); }
        public static string cdQ() { return Cache[66] ?? Decode(66); }
        public static string cde() { return Cache[67] ?? Decode(67); }
        public static string cp() { return Cache[68] ?? Decode(68); }
        public static string cw() { return Cache[69] ?? Decode(69); }
        public static string dD() { return Cache[70] ?? Decode(70); }
        public static string dNI() { return Cache[71] ?? Decode(71); }
        public static string dOV() { return Cache[72] ?? Decode(72); }
        public static string dOW() { return Cache[73] ?? Decode(73); }
        public static string dOX() { return Cache[74] ?? Decode(74); }
        public static string dOY() { return Cache[75] ?? Decode(75); }
        public static string dOZ() { return Cache[76] ?? Decode(76); }
        public static string dOv() { return Cache[77] ?? Decode(77); }
        public static string dOw() { return Cache[78] ?? Decode(78); }
        public static string dOx() { return Cache[79] ?? Decode(79); }
        public static string dOy() { return Cache[80] ?? Decode(80); }
        public static string dOz() { return Cache[81] ?? Decode(81); }
        public static string dPw() { return Cache[82] ?? Decode(82); }
        public static string dSh() { return Cache[83] ?? Decode(83); }
        public static string dTN() { return Cache[84] ?? Decode(84); }
        public static string dTn() { return Cache[85] ?? Decode(85); }
        public static string dVG() { return Cache[86] ?? Decode(86); }
        public static string dVJ() { return Cache[87] ?? Decode(87); }
        public static string dVK() { return Cache[88] ?? Decode(88); }
        public static string dVL() { return Cache[89] ?? Decode(89); }
        public static string dVN() { return Cache[90] ?? Decode(90); }
        public static string dVO() { return Cache[91] ?? Decode(91); }
        public static string dVP() { return Cache[92] ?? Decode(92); }
        public static string dVQ() { return Cache[93] ?? Decode(93); }
        public static string dVR() { return Cache[94] ?? Decode(94); }
        public static string dVj() { return Cache[95] ?? Decode(95); }
        public static string dVk() { return Cache[96] ?? Decode(96); }
        public static string dVm() { return Cache[97] ?? Decode(97); }
        public static string dVn() { return Cache[98] ?? Decode(98); }
        public static string dVo() { return Cache[99] ?? Decode(99); }
        public static string dVp() { return Cache[100] ?? Decode(100); }
        public static string dVq() { return Cache[101] ?? Decode(101); }
        public static string dVr() { return Cache[102] ?? Decode(102); }
        public static string dWC() { return Cache[103] ?? Decode(103); }
        public static string dWD() { return Cache[104] ?? Decode(104); }
        public static string dWE() { return Cache[105] ?? Decode(105); }
        public static string dWF() { return Cache[106] ?? Decode(106); }
        public static string dWG() { return Cache[107] ?? Decode(107); }
        public static string dWH() { return Cache[108] ?? Decode(108); }
        public static string dWI() { return Cache[109] ?? Decode(109); }
        public static string dWJ() { return Cache[110] ?? Decode(110); }
        public static string dWK() { return Cache[111] ?? Decode(111); }
        public static string dWc() { return Cache[112] ?? Decode(112); }
        public static string dWe() { return Cache[113] ?? Decode(113); }
        public static string dWf() { return Cache[114] ?? Decode(114); }
        public static string dWg() { return Cache[115] ?? Decode(115); }
        public static string dWh() { return Cache[116] ?? Decode(116); }
        public static string dWi() { return Cache[117] ?? Decode(117); }
        public static string dWj() { return Cache[118] ?? Decode(118); }
        public static string dWk() { return Cache[119] ?? Decode(119); }
        /// <summary>
        /// Every accessor follows one pattern, so adding an entry means a new id, one more cache
        /// slot and one more bound in Offsets.
        /// </summary>
        public static string dd() { return Cache[120] ?? Decode(120); }
        public static string dkC() { return Cache[121] ?? Decode(121); }
        public static string dkT() { return Cache[122] ?? Decode(122); }
        public static string dka() { return Cache[123] ?? Decode(123); }
        public static string dkb() { return Cache[124] ?? Decode(124); }
        public static string dmL() { return Cache[125] ?? Decode(125); }
        public static string doA() { return Cache[126] ?? Decode(126); }
        public static string doC() { return Cache[127] ?? Decode(127); }
        public static string doa() { return Cache[128] ?? Decode(128); }
        public static string dob() { return Cache[129] ?? Decode(129); }
        public static string doc() { return Cache[130] ?? Decode(130); }
        public static string duj() { return Cache[131] ?? Decode(131); }
        public static string eJj() { return Cache[132] ?? Decode(132); }
        public static string ePV() { return Cache[133] ?? Decode(133); }
        public static string eSy() { return Cache[134] ?? Decode(134); }
        public static string eTA() { return Cache[135] ?? Decode(135); }
        public static string eTa() { return Cache[136] ?? Decode(136); }
        public static string eYR() { return Cache[137] ?? Decode(137); }
        public static string eiL() { return Cache[138] ?? Decode(138); }
        public static string eiM() { return Cache[139] ?? Decode(139); }
        public static string eiN() { return Cache[140] ?? Decode(140); }
        public static string eil() { return Cache[141] ?? Decode(141); }
        public static string eim() { return Cache[142] ?? Decode(142); }
        public static string esV() { return Cache[143] ?? Decode(143); }
        public static string esa() { return Cache[144] ?? Decode(144); }
        public static string esv() { return Cache[145] ?? Decode(145); }
        public static string etO() { return Cache[146] ?? Decode(146); }
        public static string etn() { return Cache[147] ?? Decode(147); }
        public static string eto() { return Cache[148] ?? Decode(148); }
        public static string eyK() { return Cache[149] ?? Decode(149); }
        public static string eyN() { return Cache[150] ?? Decode(150); }
        public static string eyO() { return Cache[151] ?? Decode(151); }
        public static string eyS() { return Cache[152] ?? Decode(152); }
        public static string eyj() { return Cache[153] ?? Decode(153); }
        public static string eyk() { return Cache[154] ?? Decode(154); }
        public static string eyn() { return Cache[155] ?? Decode(155); }
        public static string eyr() { return Cache[156] ?? Decode(156); }
        public static string fK() { return Cache[157] ?? Decode(157); }
        public static string mB() { return Cache[158] ?? Decode(158); }
        public static string pA() { return Cache[159] ?? Decode(159); }
        /// <summary>
        /// The last accessor reads from Offsets[160] to Offsets[161], the final bound, so Offsets
        /// must hold one more element than Cache.
        /// </summary>
        public static string pW() { return Cache[160] ?? Decode(160); }
    }
}
