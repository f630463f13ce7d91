/*
 * Supplies the factor-risk engine's messages, parameter names, formats and note fragments from one
 * byte block. Each accessor returns its Cache slot, or calls Decode with its fixed index when that
 * slot is null. Decode reads the bytes between two neighbouring Offsets bounds as UTF-8, stores
 * the string in Cache and returns it, so every later call for that index is a single array read.
 * Data, Offsets and Cache must all be set before the first accessor runs: Cache needs 71 slots,
 * Offsets 72 ascending bounds, and Data must reach the last bound.
 */
using System.Text;

namespace WELVORO.Core.Risk;

/// <summary>
/// Hidden-string table read by the factor-risk engine. The text behind it is not part of the
/// project: nothing assigns Data, Cache or Offsets, so a call into the table fails at run time.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
internal partial class Text
{
    /// <summary>
    /// The UTF-8 bytes of every entry back to back, with no separators. Nothing assigns it.
    /// </summary>
    internal static byte[] Data;
    /// <summary>
    /// One slot per accessor, 71 in all; null until the entry is decoded. Nothing assigns it.
    /// </summary>
    internal static string[] Cache;
    /// <summary>
    /// Entry n runs from Offsets[n] to Offsets[n + 1] in Data (72 bounds). Nothing assigns it.
    /// </summary>
    internal static int[] Offsets;

    /// <summary>
    /// The only valid ids are 0 to 70, so that Offsets[id + 1] exists. The method reads only the
    /// shared static arrays and the id it is given.
    /// </summary>
    private static string Decode(int id)
    {
        // The start is Offsets[id] and the length is the gap to the next bound; for example,
        // bounds 40 and 52 decode the 12 bytes from position 40. Encoding.UTF8 replaces a byte
        // sequence that is not valid UTF-8, such as one cut by a misplaced bound, with replacement
        // characters instead of throwing.
        string value = Encoding.UTF8.GetString(Data, Offsets[id], Offsets[id + 1] - Offsets[id]);
        // Storing the result is what turns later calls into a plain cache read; without it, every
        // accessor call would decode its bytes again. If two threads find the slot empty at the
        // same moment, each decodes and stores an equal string, and the later write replaces the
        // earlier one.
        Cache[id] = value;
        return value;
    }

    /// <summary>
    /// The accessors are listed in alphabetical order of name, and their indices follow that order
    /// from 0 to 70 without gaps. Adding an entry in the middle would mean moving every later
    /// index, its Offsets bound and its Cache slot along with the bytes in Data.
    /// </summary>
    public static string AdjacentPairsInfix() { return Cache[0] ?? Decode(0); }
    /// <summary>
    /// Like every accessor here, this one only touches Data and Offsets on its first call, or while
    /// its slot stays null.
    /// </summary>
    public static string AsOfParameter() { return Cache[1] ?? Decode(1); }
    public static string AsOfRequiredMessage() { return Cache[2] ?? Decode(2); }
    public static string AssetCountMessage() { return Cache[3] ?? Decode(3); }
    public static string AssetIdsParameter() { return Cache[4] ?? Decode(4); }
    public static string AssetPrefix() { return Cache[5] ?? Decode(5); }
    public static string AssetsParameter() { return Cache[6] ?? Decode(6); }
    public static string BaseCurrencyParameter() { return Cache[7] ?? Decode(7); }
    public static string BaseCurrencyRequiredMessage() { return Cache[8] ?? Decode(8); }
    public static string CalibrationNote() { return Cache[9] ?? Decode(9); }
    public static string ConditionNumberFormat() { return Cache[10] ?? Decode(10); }
    public static string ConditionNumberPrefix() { return Cache[11] ?? Decode(11); }
    public static string ConditionNumberSuffix() { return Cache[12] ?? Decode(12); }
    public static string CorrelatedFactorsPrefix() { return Cache[13] ?? Decode(13); }
    public static string CorrelatedFactorsSuffix() { return Cache[14] ?? Decode(14); }
    public static string CorrelationFormat() { return Cache[15] ?? Decode(15); }
    public static string CorrelationInfix() { return Cache[16] ?? Decode(16); }
    public static string CountPrefix() { return Cache[17] ?? Decode(17); }
    public static string CovarianceShrinkagePrefix() { return Cache[18] ?? Decode(18); }
    public static string DataNote() { return Cache[19] ?? Decode(19); }
    public static string DateFormat() { return Cache[20] ?? Decode(20); }
    public static string DateOnlyObservationsNote() { return Cache[21] ?? Decode(21); }
    public static string EffectiveCountFormat() { return Cache[22] ?? Decode(22); }
    public static string ExcludedDatesPrefix() { return Cache[23] ?? Decode(23); }
    public static string ExcludedDatesSuffix() { return Cache[24] ?? Decode(24); }
    public static string FactorCountMessage() { return Cache[25] ?? Decode(25); }
    public static string FactorIdsParameter() { return Cache[26] ?? Decode(26); }
    public static string FactorsParameter() { return Cache[27] ?? Decode(27); }
    public static string FewObservationsInfix() { return Cache[28] ?? Decode(28); }
    public static string FewObservationsSuffix() { return Cache[29] ?? Decode(29); }
    public static string GroupParameter() { return Cache[30] ?? Decode(30); }
    public static string GroupRequiredSuffix() { return Cache[31] ?? Decode(31); }
    public static string IdentifierParameter() { return Cache[32] ?? Decode(32); }
    public static string IdentifierRequiredMessage() { return Cache[33] ?? Decode(33); }
    public static string IntroductionNote() { return Cache[34] ?? Decode(34); }
    public static string InvestedAssetRequiredMessage() { return Cache[35] ?? Decode(35); }
    public static string LaggedCovarianceSkippedNote() { return Cache[36] ?? Decode(36); }
    public static string LimitationNote() { return Cache[37] ?? Decode(37); }
    public static string ListSeparator() { return Cache[38] ?? Decode(38); }
    public static string LowVarianceInfix() { return Cache[39] ?? Decode(39); }
    public static string LowVarianceSuffix() { return Cache[40] ?? Decode(40); }
    public static string LowVarianceValueInfix() { return Cache[41] ?? Decode(41); }
    public static string MethodNote() { return Cache[42] ?? Decode(42); }
    public static string MinimumObservationsMessage() { return Cache[43] ?? Decode(43); }
    public static string MinimumObservationsParameter() { return Cache[44] ?? Decode(44); }
    public static string MissingRSquaredSuffix() { return Cache[45] ?? Decode(45); }
    public static string ObservationsAvailableInfix() { return Cache[46] ?? Decode(46); }
    public static string ObservationsParameter() { return Cache[47] ?? Decode(47); }
    public static string ObservationsPerParameterPrefix() { return Cache[48] ?? Decode(48); }
    public static string ObservationsPerParameterSuffix() { return Cache[49] ?? Decode(49); }
    public static string ObservationsRequiredSuffix() { return Cache[50] ?? Decode(50); }
    public static string PortfolioValueMessage() { return Cache[51] ?? Decode(51); }
    public static string PortfolioValueParameter() { return Cache[52] ?? Decode(52); }
    public static string ScenarioCountMessage() { return Cache[53] ?? Decode(53); }
    public static string ScenariosParameter() { return Cache[54] ?? Decode(54); }
    public static string SentenceEnd() { return Cache[55] ?? Decode(55); }
    public static string ShrinkageFormat() { return Cache[56] ?? Decode(56); }
    public static string ShrinkageInfix() { return Cache[57] ?? Decode(57); }
    public static string SmallNumberFormat() { return Cache[58] ?? Decode(58); }
    public static string StaleDataInfix() { return Cache[59] ?? Decode(59); }
    public static string StaleDataPrefix() { return Cache[60] ?? Decode(60); }
    public static string TailRatioPrefix() { return Cache[61] ?? Decode(61); }
    public static string TailRatioSuffix() { return Cache[62] ?? Decode(62); }
    public static string TailUnavailableReason() { return Cache[63] ?? Decode(63); }
    public static string TimestampConsistencyMessage() { return Cache[64] ?? Decode(64); }
    public static string TimestampsParameter() { return Cache[65] ?? Decode(65); }
    public static string TrainingObservationsSuffix() { return Cache[66] ?? Decode(66); }
    public static string TwoDecimalFormat() { return Cache[67] ?? Decode(67); }
    public static string VarianceChangeFormat() { return Cache[68] ?? Decode(68); }
    public static string VarianceChangeInfix() { return Cache[69] ?? Decode(69); }
    /// <summary>
    /// Index 70 is the highest, so Decode reads the final bound, Offsets[71], as its end.
    /// </summary>
    public static string WeightsParameter() { return Cache[70] ?? Decode(70); }
}
