/*
 * Turns entries of one packed UTF-8 byte array into strings on first use and remembers each
 * result. Every accessor checks its own Cache slot and, when that slot is null, calls Decode with
 * the slot number. Decode slices Data between two adjacent Offsets bounds and writes the string
 * back into the slot, so later calls return the stored string. Data, Cache and Offsets must all be
 * set before any accessor runs. The derived class in the second namespace declares no members, so
 * its accessors read these same static arrays.
 */
using System.Text;

namespace Resources
{
    /// <summary>
    /// Hidden-string table read by the Binance code. The text behind it is not part of the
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
        /// One slot per accessor, 245 in all; null until the entry is decoded. Nothing assigns it.
        /// </summary>
        internal static string[] Cache;
        /// <summary>
        /// Entry n runs from Offsets[n] to Offsets[n + 1] in Data (246 bounds). Nothing assigns it.
        /// </summary>
        internal static int[] Offsets;

        /// <summary>
        /// The entry's byte length is Offsets[id + 1] - Offsets[id]. Bounds 12 and 20 give the 8
        /// bytes at indexes 12 to 19. The bounds must not decrease and must stay within Data, or
        /// GetString throws.
        /// </summary>
        private static string Decode(int id)
        {
            string value = Encoding.UTF8.GetString(Data, Offsets[id], Offsets[id + 1] - Offsets[id]);
            // Storing the result is what makes each accessor's ?? skip Decode next time. Two
            // threads racing on an empty slot both decode it and write the same text, and the
            // later write wins.
            Cache[id] = value;
            return value;
        }

        /// <summary>
        /// Slots follow declaration order, not the number in the accessor's name. ResourceText6 is
        /// slot 0, and its text is the bytes from Offsets[0] up to Offsets[1].
        /// </summary>
        public static string ResourceText6() { return Cache[0] ?? Decode(0); }
        /// <summary>
        /// Each accessor passes the same index to Cache and to Decode. A new accessor must do the
        /// same and stay below Cache's length.
        /// </summary>
        public static string ResourceText7() { return Cache[1] ?? Decode(1); }
        /// <summary>
        /// The slot is read before anything else, so an accessor whose slot already holds a string
        /// never touches Data or Offsets.
        /// </summary>
        public static string ResourceText8() { return Cache[2] ?? Decode(2); }
        public static string ResourceText9() { return Cache[3] ?? Decode(3); }
        public static string ResourceText10() { return Cache[4] ?? Decode(4); }
        public static string ResourceText11() { return Cache[5] ?? Decode(5); }
        public static string ResourceText12() { return Cache[6] ?? Decode(6); }
        /// <summary>
        /// Name numbers skip from 12 to 14 while slots stay consecutive, so ResourceText14 is slot
        /// 7 and reads Offsets[7] to Offsets[8].
        /// </summary>
        public static string ResourceText14() { return Cache[7] ?? Decode(7); }
        public static string ResourceText16() { return Cache[8] ?? Decode(8); }
        public static string ResourceText22() { return Cache[9] ?? Decode(9); }
        public static string ResourceText23() { return Cache[10] ?? Decode(10); }
        public static string ResourceText25() { return Cache[11] ?? Decode(11); }
        public static string ResourceText26() { return Cache[12] ?? Decode(12); }
        public static string ResourceText27() { return Cache[13] ?? Decode(13); }
        public static string ResourceText28() { return Cache[14] ?? Decode(14); }
        public static string ResourceText29() { return Cache[15] ?? Decode(15); }
        /// <summary>
        /// If Decode throws for slot 16, nothing has been stored yet, so the slot stays null and
        /// the next call tries again.
        /// </summary>
        public static string ResourceText30() { return Cache[16] ?? Decode(16); }
        public static string ResourceText31() { return Cache[17] ?? Decode(17); }
        public static string ResourceText32() { return Cache[18] ?? Decode(18); }
        public static string ResourceText33() { return Cache[19] ?? Decode(19); }
        public static string ResourceText34() { return Cache[20] ?? Decode(20); }
        public static string ResourceText35() { return Cache[21] ?? Decode(21); }
        public static string ResourceText36() { return Cache[22] ?? Decode(22); }
        public static string ResourceText37() { return Cache[23] ?? Decode(23); }
        public static string ResourceText38() { return Cache[24] ?? Decode(24); }
        public static string ResourceText39() { return Cache[25] ?? Decode(25); }
        public static string ResourceText40() { return Cache[26] ?? Decode(26); }
        public static string ResourceText41() { return Cache[27] ?? Decode(27); }
        public static string ResourceText42() { return Cache[28] ?? Decode(28); }
        public static string ResourceText43() { return Cache[29] ?? Decode(29); }
        public static string ResourceText44() { return Cache[30] ?? Decode(30); }
        public static string ResourceText45() { return Cache[31] ?? Decode(31); }
        public static string ResourceText46() { return Cache[32] ?? Decode(32); }
        public static string ResourceText47() { return Cache[33] ?? Decode(33); }
        public static string ResourceText48() { return Cache[34] ?? Decode(34); }
        public static string ResourceText49() { return Cache[35] ?? Decode(35); }
        public static string ResourceText50() { return Cache[36] ?? Decode(36); }
        public static string ResourceText51() { return Cache[37] ?? Decode(37); }
        public static string ResourceText52() { return Cache[38] ?? Decode(38); }
        public static string ResourceText53() { return Cache[39] ?? Decode(39); }
        public static string ResourceText54() { return Cache[40] ?? Decode(40); }
        public static string ResourceText55() { return Cache[41] ?? Decode(41); }
        public static string ResourceText56() { return Cache[42] ?? Decode(42); }
        public static string ResourceText57() { return Cache[43] ?? Decode(43); }
        public static string ResourceText58() { return Cache[44] ?? Decode(44); }
        public static string ResourceText59() { return Cache[45] ?? Decode(45); }
        /// <summary>
        /// ResourceText61 comes right after ResourceText59, at slot 46; its bytes lie between
        /// Offsets[46] and Offsets[47].
        /// </summary>
        public static string ResourceText61() { return Cache[46] ?? Decode(46); }
        public static string ResourceText62() { return Cache[47] ?? Decode(47); }
        public static string ResourceText63() { return Cache[48] ?? Decode(48); }
        public static string ResourceText64() { return Cache[49] ?? Decode(49); }
        public static string ResourceText65() { return Cache[50] ?? Decode(50); }
        public static string ResourceText66() { return Cache[51] ?? Decode(51); }
        public static string ResourceText67() { return Cache[52] ?? Decode(52); }
        public static string ResourceText68() { return Cache[53] ?? Decode(53); }
        public static string ResourceText69() { return Cache[54] ?? Decode(54); }
        public static string ResourceText70() { return Cache[55] ?? Decode(55); }
        /// <summary>
        /// ResourceText73 is slot 56, right after ResourceText70 at slot 55, though three name
        /// numbers lie between them.
        /// </summary>
        public static string ResourceText73() { return Cache[56] ?? Decode(56); }
        public static string ResourceText76() { return Cache[57] ?? Decode(57); }
        public static string ResourceText77() { return Cache[58] ?? Decode(58); }
        public static string ResourceText81() { return Cache[59] ?? Decode(59); }
        public static string ResourceText82() { return Cache[60] ?? Decode(60); }
        public static string ResourceText83() { return Cache[61] ?? Decode(61); }
        public static string ResourceText84() { return Cache[62] ?? Decode(62); }
        public static string ResourceText85() { return Cache[63] ?? Decode(63); }
        public static string ResourceText86() { return Cache[64] ?? Decode(64); }
        public static string ResourceText87() { return Cache[65] ?? Decode(65); }
        public static string ResourceText88() { return Cache[66] ?? Decode(66); }
        public static string ResourceText89() { return Cache[67] ?? Decode(67); }
        public static string ResourceText90() { return Cache[68] ?? Decode(68); }
        public static string ResourceText91() { return Cache[69] ?? Decode(69); }
        public static string ResourceText92() { return Cache[70] ?? Decode(70); }
        public static string ResourceText93() { return Cache[71] ?? Decode(71); }
        public static string ResourceText94() { return Cache[72] ?? Decode(72); }
        public static string ResourceText95() { return Cache[73] ?? Decode(73); }
        public static string ResourceText96() { return Cache[74] ?? Decode(74); }
        public static string ResourceText97() { return Cache[75] ?? Decode(75); }
        public static string ResourceText98() { return Cache[76] ?? Decode(76); }
        public static string ResourceText99() { return Cache[77] ?? Decode(77); }
        /// <summary>
        /// From here the names have three digits, while slots keep rising by one: ResourceText100
        /// is slot 78.
        /// </summary>
        public static string ResourceText100() { return Cache[78] ?? Decode(78); }
        public static string ResourceText101() { return Cache[79] ?? Decode(79); }
        public static string ResourceText102() { return Cache[80] ?? Decode(80); }
        public static string ResourceText103() { return Cache[81] ?? Decode(81); }
        public static string ResourceText104() { return Cache[82] ?? Decode(82); }
        public static string ResourceText105() { return Cache[83] ?? Decode(83); }
        public static string ResourceText108() { return Cache[84] ?? Decode(84); }
        public static string ResourceText109() { return Cache[85] ?? Decode(85); }
        public static string ResourceText110() { return Cache[86] ?? Decode(86); }
        public static string ResourceText111() { return Cache[87] ?? Decode(87); }
        public static string ResourceText112() { return Cache[88] ?? Decode(88); }
        public static string ResourceText113() { return Cache[89] ?? Decode(89); }
        public static string ResourceText114() { return Cache[90] ?? Decode(90); }
        public static string ResourceText115() { return Cache[91] ?? Decode(91); }
        public static string ResourceText116() { return Cache[92] ?? Decode(92); }
        public static string ResourceText117() { return Cache[93] ?? Decode(93); }
        public static string ResourceText118() { return Cache[94] ?? Decode(94); }
        public static string ResourceText119() { return Cache[95] ?? Decode(95); }
        public static string ResourceText121() { return Cache[96] ?? Decode(96); }
        public static string ResourceText122() { return Cache[97] ?? Decode(97); }
        public static string ResourceText123() { return Cache[98] ?? Decode(98); }
        public static string ResourceText124() { return Cache[99] ?? Decode(99); }
        public static string ResourceText126() { return Cache[100] ?? Decode(100); }
        public static string ResourceText127() { return Cache[101] ?? Decode(101); }
        public static string ResourceText129() { return Cache[102] ?? Decode(102); }
        public static string ResourceText134() { return Cache[103] ?? Decode(103); }
        public static string ResourceText135() { return Cache[104] ?? Decode(104); }
        public static string ResourceText136() { return Cache[105] ?? Decode(105); }
        public static string ResourceText137() { return Cache[106] ?? Decode(106); }
        public static string ResourceText138() { return Cache[107] ?? Decode(107); }
        public static string ResourceText139() { return Cache[108] ?? Decode(108); }
        public static string ResourceText140() { return Cache[109] ?? Decode(109); }
        public static string ResourceText143() { return Cache[110] ?? Decode(110); }
        public static string ResourceText144() { return Cache[111] ?? Decode(111); }
        public static string ResourceText148() { return Cache[112] ?? Decode(112); }
        public static string ResourceText157() { return Cache[113] ?? Decode(113); }
        public static string ResourceText159() { return Cache[114] ?? Decode(114); }
        public static string ResourceText161() { return Cache[115] ?? Decode(115); }
        public static string ResourceText163() { return Cache[116] ?? Decode(116); }
        public static string ResourceText167() { return Cache[117] ?? Decode(117); }
        public static string ResourceText169() { return Cache[118] ?? Decode(118); }
        public static string ResourceText171() { return Cache[119] ?? Decode(119); }
        public static string ResourceText173() { return Cache[120] ?? Decode(120); }
        public static string ResourceText175() { return Cache[121] ?? Decode(121); }
        public static string ResourceText177() { return Cache[122] ?? Decode(122); }
        /// <summary>
        /// Decoding slot 123 reads only Offsets[123] and Offsets[124]; neighbouring slots stay null
        /// until their own accessors run.
        /// </summary>
        public static string ResourceText184() { return Cache[123] ?? Decode(123); }
        public static string ResourceText193() { return Cache[124] ?? Decode(124); }
        public static string ResourceText194() { return Cache[125] ?? Decode(125); }
        public static string ResourceText195() { return Cache[126] ?? Decode(126); }
        public static string ResourceText196() { return Cache[127] ?? Decode(127); }
        public static string ResourceText197() { return Cache[128] ?? Decode(128); }
        public static string ResourceText198() { return Cache[129] ?? Decode(129); }
        public static string ResourceText203() { return Cache[130] ?? Decode(130); }
        /// <summary>
        /// ResourceText232 takes slot 131, directly after ResourceText203 at slot 130.
        /// </summary>
        public static string ResourceText232() { return Cache[131] ?? Decode(131); }
        public static string ResourceText233() { return Cache[132] ?? Decode(132); }
        public static string ResourceText234() { return Cache[133] ?? Decode(133); }
        public static string ResourceText258() { return Cache[134] ?? Decode(134); }
        public static string ResourceText259() { return Cache[135] ?? Decode(135); }
        public static string ResourceText260() { return Cache[136] ?? Decode(136); }
        public static string ResourceText261() { return Cache[137] ?? Decode(137); }
        public static string ResourceText262() { return Cache[138] ?? Decode(138); }
        public static string ResourceText263() { return Cache[139] ?? Decode(139); }
        public static string ResourceText264() { return Cache[140] ?? Decode(140); }
        public static string ResourceText265() { return Cache[141] ?? Decode(141); }
        public static string ResourceText266() { return Cache[142] ?? Decode(142); }
        public static string ResourceText267() { return Cache[143] ?? Decode(143); }
        public static string ResourceText268() { return Cache[144] ?? Decode(144); }
        public static string ResourceText269() { return Cache[145] ?? Decode(145); }
        public static string ResourceText270() { return Cache[146] ?? Decode(146); }
        public static string ResourceText271() { return Cache[147] ?? Decode(147); }
        public static string ResourceText272() { return Cache[148] ?? Decode(148); }
        public static string ResourceText273() { return Cache[149] ?? Decode(149); }
        public static string ResourceText274() { return Cache[150] ?? Decode(150); }
        public static string ResourceText275() { return Cache[151] ?? Decode(151); }
        public static string ResourceText276() { return Cache[152] ?? Decode(152); }
        public static string ResourceText277() { return Cache[153] ?? Decode(153); }
        public static string ResourceText279() { return Cache[154] ?? Decode(154); }
        /// <summary>
        /// ResourceText304 is slot 155. Its end bound, Offsets[156], is also where slot 156's entry
        /// begins.
        /// </summary>
        public static string ResourceText304() { return Cache[155] ?? Decode(155); }
        public static string ResourceText305() { return Cache[156] ?? Decode(156); }
        public static string ResourceText306() { return Cache[157] ?? Decode(157); }
        public static string ResourceText307() { return Cache[158] ?? Decode(158); }
        public static string ResourceText308() { return Cache[159] ?? Decode(159); }
        public static string ResourceText310() { return Cache[160] ?? Decode(160); }
        public static string ResourceText313() { return Cache[161] ?? Decode(161); }
        public static string ResourceText320() { return Cache[162] ?? Decode(162); }
        public static string ResourceText321() { return Cache[163] ?? Decode(163); }
        public static string ResourceText322() { return Cache[164] ?? Decode(164); }
        public static string ResourceText323() { return Cache[165] ?? Decode(165); }
        public static string ResourceText325() { return Cache[166] ?? Decode(166); }
        public static string ResourceText326() { return Cache[167] ?? Decode(167); }
        public static string ResourceText327() { return Cache[168] ?? Decode(168); }
        public static string ResourceText328() { return Cache[169] ?? Decode(169); }
        public static string ResourceText329() { return Cache[170] ?? Decode(170); }
        public static string ResourceText330() { return Cache[171] ?? Decode(171); }
        public static string ResourceText331() { return Cache[172] ?? Decode(172); }
        public static string ResourceText332() { return Cache[173] ?? Decode(173); }
        public static string ResourceText333() { return Cache[174] ?? Decode(174); }
        public static string ResourceText342() { return Cache[175] ?? Decode(175); }
        public static string ResourceText343() { return Cache[176] ?? Decode(176); }
        public static string ResourceText344() { return Cache[177] ?? Decode(177); }
        public static string ResourceText345() { return Cache[178] ?? Decode(178); }
        public static string ResourceText346() { return Cache[179] ?? Decode(179); }
        public static string ResourceText347() { return Cache[180] ?? Decode(180); }
        public static string ResourceText348() { return Cache[181] ?? Decode(181); }
        public static string ResourceText349() { return Cache[182] ?? Decode(182); }
        public static string ResourceText350() { return Cache[183] ?? Decode(183); }
        public static string ResourceText351() { return Cache[184] ?? Decode(184); }
        public static string ResourceText352() { return Cache[185] ?? Decode(185); }
        public static string ResourceText353() { return Cache[186] ?? Decode(186); }
        public static string ResourceText354() { return Cache[187] ?? Decode(187); }
        public static string ResourceText355() { return Cache[188] ?? Decode(188); }
        public static string ResourceText356() { return Cache[189] ?? Decode(189); }
        public static string ResourceText357() { return Cache[190] ?? Decode(190); }
        public static string ResourceText358() { return Cache[191] ?? Decode(191); }
        public static string ResourceText359() { return Cache[192] ?? Decode(192); }
        public static string ResourceText360() { return Cache[193] ?? Decode(193); }
        public static string ResourceText361() { return Cache[194] ?? Decode(194); }
        public static string ResourceText362() { return Cache[195] ?? Decode(195); }
        public static string ResourceText363() { return Cache[196] ?? Decode(196); }
        public static string ResourceText364() { return Cache[197] ?? Decode(197); }
        public static string ResourceText365() { return Cache[198] ?? Decode(198); }
        public static string ResourceText366() { return Cache[199] ?? Decode(199); }
        public static string ResourceText367() { return Cache[200] ?? Decode(200); }
        public static string ResourceText368() { return Cache[201] ?? Decode(201); }
        /// <summary>
        /// ResourceText382 is slot 202. ResourceText378 and ResourceText384 are declared at the
        /// end, at slots 243 and 244, not here.
        /// </summary>
        public static string ResourceText382() { return Cache[202] ?? Decode(202); }
        public static string ResourceText383() { return Cache[203] ?? Decode(203); }
        public static string ResourceText385() { return Cache[204] ?? Decode(204); }
        public static string ResourceText386() { return Cache[205] ?? Decode(205); }
        public static string ResourceText387() { return Cache[206] ?? Decode(206); }
        public static string ResourceText388() { return Cache[207] ?? Decode(207); }
        public static string ResourceText389() { return Cache[208] ?? Decode(208); }
        public static string ResourceText390() { return Cache[209] ?? Decode(209); }
        public static string ResourceText391() { return Cache[210] ?? Decode(210); }
        public static string ResourceText392() { return Cache[211] ?? Decode(211); }
        public static string ResourceText393() { return Cache[212] ?? Decode(212); }
        public static string ResourceText394() { return Cache[213] ?? Decode(213); }
        public static string ResourceText395() { return Cache[214] ?? Decode(214); }
        public static string ResourceText396() { return Cache[215] ?? Decode(215); }
        public static string ResourceText397() { return Cache[216] ?? Decode(216); }
        public static string ResourceText398() { return Cache[217] ?? Decode(217); }
        public static string ResourceText399() { return Cache[218] ?? Decode(218); }
        public static string ResourceText400() { return Cache[219] ?? Decode(219); }
        public static string ResourceText401() { return Cache[220] ?? Decode(220); }
        public static string ResourceText402() { return Cache[221] ?? Decode(221); }
        public static string ResourceText403() { return Cache[222] ?? Decode(222); }
        public static string ResourceText404() { return Cache[223] ?? Decode(223); }
        public static string ResourceText405() { return Cache[224] ?? Decode(224); }
        public static string ResourceText406() { return Cache[225] ?? Decode(225); }
        public static string ResourceText407() { return Cache[226] ?? Decode(226); }
        public static string ResourceText409() { return Cache[227] ?? Decode(227); }
        /// <summary>
        /// ResourceText428 follows ResourceText409 at slot 228.
        /// </summary>
        public static string ResourceText428() { return Cache[228] ?? Decode(228); }
        public static string ResourceText429() { return Cache[229] ?? Decode(229); }
        public static string ResourceText430() { return Cache[230] ?? Decode(230); }
        public static string ResourceText431() { return Cache[231] ?? Decode(231); }
        public static string ResourceText432() { return Cache[232] ?? Decode(232); }
        public static string ResourceText433() { return Cache[233] ?? Decode(233); }
        public static string ResourceText434() { return Cache[234] ?? Decode(234); }
        public static string ResourceText435() { return Cache[235] ?? Decode(235); }
        public static string ResourceText436() { return Cache[236] ?? Decode(236); }
        public static string ResourceText437() { return Cache[237] ?? Decode(237); }
        /// <summary>
        /// ResourceText603 is slot 238. The six accessors after it take slots 239 to 244, though
        /// their name numbers are lower.
        /// </summary>
        public static string ResourceText603() { return Cache[238] ?? Decode(238); }
        /// <summary>
        /// ResourceText20 uses slot 239, although by name it falls between ResourceText16 (slot 8)
        /// and ResourceText22 (slot 9).
        /// </summary>
        public static string ResourceText20() { return Cache[239] ?? Decode(239); }
        public static string ResourceText21() { return Cache[240] ?? Decode(240); }
        public static string ResourceText24() { return Cache[241] ?? Decode(241); }
        public static string ResourceText238() { return Cache[242] ?? Decode(242); }
        public static string ResourceText378() { return Cache[243] ?? Decode(243); }
        /// <summary>
        /// Slot 244 is the last one, so Decode reads Offsets[245] as the end bound of the final
        /// entry.
        /// </summary>
        public static string ResourceText384() { return Cache[244] ?? Decode(244); }
    }
}

namespace Resources.BinanceResources
{
    /// <summary>
    /// The same table under the name that part of the Binance code reads it by.
    /// </summary>
    internal sealed class StringTable : global::Resources.StringTable
    {
    }
}
