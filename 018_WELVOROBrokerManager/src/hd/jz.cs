/*
 * Gives the broker manager code read access to entries 354 to 438 of a shared string block. Each
 * accessor returns its Cache slot when that slot is non-null, and otherwise calls DecodeAt with
 * its own fixed index. DecodeAt turns the index into a start and a length from two neighbouring
 * Offsets bounds and passes all three to Decode. The accessors share no state except the Cache and
 * Offsets arrays, so they can be called in any order. Both arrays must be in place before the
 * first call that misses the cache, because an unset static array is null and reading it throws.
 */
namespace hd
{
    internal partial class jz
    {
        /// <summary>
        /// Bounds in the same block of the accessors below, which the broker manager code calls:
        /// entry n runs from Offsets[n] to Offsets[n + 1], slots 354 to 438. Like the block and
        /// the cache, nothing assigns it.
        /// </summary>
        internal static int[] Offsets;

        /// <summary>
        /// The length is the gap between this bound and the next, so Offsets needs an entry at
        /// index + 1; for example, bounds 120 and 135 give start 120 and length 15. A next bound
        /// smaller than this one would make the length negative, and it would be passed on as it
        /// stands. For the highest index here, 438, the end bound is Offsets[439], so Offsets must
        /// hold at least 440 entries.
        /// </summary>
        private static string DecodeAt(int index) { return Decode(index, Offsets[index], Offsets[index + 1] - Offsets[index]); }

        /// <summary>
        /// Slot 354 is the first in this range. The ?? returns a non-null slot at once and reaches
        /// DecodeAt only while the slot is still null, so Offsets is read only on a miss.
        /// </summary>
        public static string FB() { return Cache[354] ?? DecodeAt(354); }
        public static string FG() { return Cache[355] ?? DecodeAt(355); }
        public static string FH() { return Cache[356] ?? DecodeAt(356); }
        public static string FJ() { return Cache[357] ?? DecodeAt(357); }
        public static string FM() { return Cache[358] ?? DecodeAt(358); }
        public static string FN() { return Cache[359] ?? DecodeAt(359); }
        public static string FO() { return Cache[360] ?? DecodeAt(360); }
        public static string FP() { return Cache[361] ?? DecodeAt(361); }
        public static string FQ() { return Cache[362] ?? DecodeAt(362); }
        public static string FR() { return Cache[363] ?? DecodeAt(363); }
        public static string FS() { return Cache[364] ?? DecodeAt(364); }
        public static string FW() { return Cache[365] ?? DecodeAt(365); }
        public static string FX() { return Cache[366] ?? DecodeAt(366); }
        public static string FY() { return Cache[367] ?? DecodeAt(367); }
        public static string FZ() { return Cache[368] ?? DecodeAt(368); }
        public static string Fg() { return Cache[369] ?? DecodeAt(369); }
        public static string Fh() { return Cache[370] ?? DecodeAt(370); }
        public static string Fi() { return Cache[371] ?? DecodeAt(371); }
        public static string Fj() { return Cache[372] ?? DecodeAt(372); }
        public static string Fm() { return Cache[373] ?? DecodeAt(373); }
        public static string Fn() { return Cache[374] ?? DecodeAt(374); }
        public static string Fp() { return Cache[375] ?? DecodeAt(375); }
        public static string Fq() { return Cache[376] ?? DecodeAt(376); }
        public static string Fr() { return Cache[377] ?? DecodeAt(377); }
        public static string Fv() { return Cache[378] ?? DecodeAt(378); }
        public static string Fw() { return Cache[379] ?? DecodeAt(379); }
        public static string Fx() { return Cache[380] ?? DecodeAt(380); }
        public static string Fy() { return Cache[381] ?? DecodeAt(381); }
        public static string Fz() { return Cache[382] ?? DecodeAt(382); }
        /// <summary>
        /// Each accessor's index is written into its own body and is not taken from the method's
        /// position, so reordering these lines changes nothing. Editing a number, however, points
        /// that accessor at a different entry and a different pair of bounds.
        /// </summary>
        public static string GB() { return Cache[383] ?? DecodeAt(383); }
        public static string GC() { return Cache[384] ?? DecodeAt(384); }
        public static string GD() { return Cache[385] ?? DecodeAt(385); }
        public static string GE() { return Cache[386] ?? DecodeAt(386); }
        public static string GF() { return Cache[387] ?? DecodeAt(387); }
        public static string GW() { return Cache[388] ?? DecodeAt(388); }
        public static string GX() { return Cache[389] ?? DecodeAt(389); }
        public static string GY() { return Cache[390] ?? DecodeAt(390); }
        public static string Ga() { return Cache[391] ?? DecodeAt(391); }
        public static string Gb() { return Cache[392] ?? DecodeAt(392); }
        public static string Gc() { return Cache[393] ?? DecodeAt(393); }
        public static string Gd() { return Cache[394] ?? DecodeAt(394); }
        public static string Ge() { return Cache[395] ?? DecodeAt(395); }
        public static string Gf() { return Cache[396] ?? DecodeAt(396); }
        public static string Gw() { return Cache[397] ?? DecodeAt(397); }
        public static string Gx() { return Cache[398] ?? DecodeAt(398); }
        public static string HD() { return Cache[399] ?? DecodeAt(399); }
        public static string HE() { return Cache[400] ?? DecodeAt(400); }
        public static string HF() { return Cache[401] ?? DecodeAt(401); }
        public static string HG() { return Cache[402] ?? DecodeAt(402); }
        public static string HH() { return Cache[403] ?? DecodeAt(403); }
        public static string HV() { return Cache[404] ?? DecodeAt(404); }
        public static string HY() { return Cache[405] ?? DecodeAt(405); }
        public static string Hd() { return Cache[406] ?? DecodeAt(406); }
        public static string He() { return Cache[407] ?? DecodeAt(407); }
        public static string Hf() { return Cache[408] ?? DecodeAt(408); }
        public static string Hg() { return Cache[409] ?? DecodeAt(409); }
        public static string Hu() { return Cache[410] ?? DecodeAt(410); }
        /// <summary>
        /// The indices carry on without gaps across the change from upper-case to lower-case names;
        /// the slot numbers, not the names, decide which entry each accessor returns.
        /// </summary>
        public static string dz() { return Cache[411] ?? DecodeAt(411); }
        public static string fA() { return Cache[412] ?? DecodeAt(412); }
        public static string fB() { return Cache[413] ?? DecodeAt(413); }
        public static string fC() { return Cache[414] ?? DecodeAt(414); }
        public static string fD() { return Cache[415] ?? DecodeAt(415); }
        public static string fH() { return Cache[416] ?? DecodeAt(416); }
        public static string fN() { return Cache[417] ?? DecodeAt(417); }
        public static string fU() { return Cache[418] ?? DecodeAt(418); }
        public static string fa() { return Cache[419] ?? DecodeAt(419); }
        public static string fb() { return Cache[420] ?? DecodeAt(420); }
        public static string fc() { return Cache[421] ?? DecodeAt(421); }
        public static string ft() { return Cache[422] ?? DecodeAt(422); }
        public static string fz() { return Cache[423] ?? DecodeAt(423); }
        public static string gA() { return Cache[424] ?? DecodeAt(424); }
        public static string gB() { return Cache[425] ?? DecodeAt(425); }
        public static string gC() { return Cache[426] ?? DecodeAt(426); }
        public static string gD() { return Cache[427] ?? DecodeAt(427); }
        public static string gE() { return Cache[428] ?? DecodeAt(428); }
        public static string gF() { return Cache[429] ?? DecodeAt(429); }
        public static string gO() { return Cache[430] ?? DecodeAt(430); }
        public static string ga() { return Cache[431] ?? DecodeAt(431); }
        public static string gb() { return Cache[432] ?? DecodeAt(432); }
        public static string gc() { return Cache[433] ?? DecodeAt(433); }
        public static string gd() { return Cache[434] ?? DecodeAt(434); }
        public static string ge() { return Cache[435] ?? DecodeAt(435); }
        public static string gn() { return Cache[436] ?? DecodeAt(436); }
        public static string go() { return Cache[437] ?? DecodeAt(437); }
        /// <summary>
        /// Slot 438 is the last in this range. It is the only accessor whose end bound,
        /// Offsets[439], lies past the range of slots named in the summary.
        /// </summary>
        public static string gw() { return Cache[438] ?? DecodeAt(438); }
    }
}
