using System.Text;

namespace WELVORO.Core.Risk;

/// <summary>
/// Hidden-string table read by the factor-risk engine. The text behind it is not part of the
/// project: nothing assigns Data, Cache or Offsets, so a call into the table fails at run time.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
internal partial class FactorRiskStrings
{
    /// <summary>
    /// The UTF-8 bytes of every entry back to back, with no separators. Nothing assigns it.
    /// </summary>
    internal static byte[] Data;
    /// <summary>
    /// One slot per accessor, 31 in all; null until the entry is decoded. Nothing assigns it.
    /// </summary>
    internal static string[] Cache;
    /// <summary>
    /// Entry n runs from Offsets[n] to Offsets[n + 1] in Data (32 bounds). Nothing assigns it.
    /// </summary>
    internal static int[] Offsets;

    private static string Decode(int id)
    {
        string value = Encoding.UTF8.GetString(Data, Offsets[id], Offsets[id + 1] - Offsets[id]);
        Cache[id] = value;
        return value;
    }

    public static string factor_risk_calendar_exposures => Cache[0] ?? Decode(0);
    public static string factor_risk_calendar_omitted => Cache[1] ?? Decode(1);
    public static string factor_risk_components_newline => Cache[2] ?? Decode(2);
    public static string factor_risk_factor_variance => Cache[3] ?? Decode(3);
    public static string factor_risk_nonsynchronous_calendar_day => Cache[4] ?? Decode(4);
    public static string factor_risk_nonsynchronous_calendar_end => Cache[5] ?? Decode(5);
    public static string factor_risk_nonsynchronous_calendar_prefix => Cache[6] ?? Decode(6);
    public static string factor_risk_nonsynchronous_calendar_suffix_plural => Cache[7] ?? Decode(7);
    public static string factor_risk_nonsynchronous_calendar_suffix_singular => Cache[8] ?? Decode(8);
    public static string factor_risk_nonsynchronous_calendar_unavailable => Cache[9] ?? Decode(9);
    public static string factor_risk_residual_description => Cache[10] ?? Decode(10);
    public static string factor_risk_residual_key => Cache[11] ?? Decode(11);
    public static string factor_risk_residual_label => Cache[12] ?? Decode(12);
    public static string factor_risk_residual_sqrt_scaled => Cache[13] ?? Decode(13);
    public static string factor_risk_residual_variance => Cache[14] ?? Decode(14);
    public static string factor_risk_returns_sqrt_scaled => Cache[15] ?? Decode(15);
    public static string factor_risk_reweighted_contributions_incorrect => Cache[16] ?? Decode(16);
    public static string factor_risk_reweighted_contributions_mismatch => Cache[17] ?? Decode(17);
    public static string factor_risk_reweighted_snapshot_sep => Cache[18] ?? Decode(18);
    public static string factor_risk_serial_correlation_prefix => Cache[19] ?? Decode(19);
    public static string factor_risk_serial_correlation_suffix => Cache[20] ?? Decode(20);
    public static string factor_risk_stress_var_sqrt_scale => Cache[21] ?? Decode(21);
    public static string factor_risk_tail_new_inputs => Cache[22] ?? Decode(22);
    public static string factor_risk_value_at_risk95_finite => Cache[23] ?? Decode(23);
    public static string factor_risk_value_at_risk95_invalid => Cache[24] ?? Decode(24);
    public static string factor_risk_weight_all_zero => Cache[25] ?? Decode(25);
    public static string factor_risk_weight_identifier_changed => Cache[26] ?? Decode(26);
    public static string factor_risk_weight_mapping_changed => Cache[27] ?? Decode(27);
    public static string factor_risk_weight_missing => Cache[28] ?? Decode(28);
    public static string factor_risk_weight_only_snapshot => Cache[29] ?? Decode(29);
    public static string uncategorized => Cache[30] ?? Decode(30);
}
