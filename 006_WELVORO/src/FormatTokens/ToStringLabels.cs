using System.Text;

namespace FormatTokens;

/// <summary>
/// Hidden-string table read by the native engine binding code. The text behind it is not part of the
/// project: nothing assigns Data, Cache or Offsets, so a call into the table fails at run time.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
internal partial class ToStringLabels
{
    /// <summary>
    /// The UTF-8 bytes of every entry back to back, with no separators. Nothing assigns it.
    /// </summary>
    internal static byte[] Data;
    /// <summary>
    /// One slot per accessor, 37 in all; null until the entry is decoded. Nothing assigns it.
    /// </summary>
    internal static string[] Cache;
    /// <summary>
    /// Entry n runs from Offsets[n] to Offsets[n + 1] in Data (38 bounds). Nothing assigns it.
    /// </summary>
    internal static int[] Offsets;

    private static string Decode(int id)
    {
        string value = Encoding.UTF8.GetString(Data, Offsets[id], Offsets[id + 1] - Offsets[id]);
        Cache[id] = value;
        return value;
    }

    public static string CH() { return Cache[0] ?? Decode(0); }
    public static string CR() { return Cache[1] ?? Decode(1); }
    public static string CS() { return Cache[2] ?? Decode(2); }
    public static string CT() { return Cache[3] ?? Decode(3); }
    public static string CU() { return Cache[4] ?? Decode(4); }
    public static string CV() { return Cache[5] ?? Decode(5); }
    public static string CW() { return Cache[6] ?? Decode(6); }
    public static string CX() { return Cache[7] ?? Decode(7); }
    public static string CY() { return Cache[8] ?? Decode(8); }
    public static string CZ() { return Cache[9] ?? Decode(9); }
    public static string Cr() { return Cache[10] ?? Decode(10); }
    public static string Cs() { return Cache[11] ?? Decode(11); }
    public static string Ct() { return Cache[12] ?? Decode(12); }
    public static string Cu() { return Cache[13] ?? Decode(13); }
    public static string Cv() { return Cache[14] ?? Decode(14); }
    public static string Cw() { return Cache[15] ?? Decode(15); }
    public static string Cx() { return Cache[16] ?? Decode(16); }
    public static string Cy() { return Cache[17] ?? Decode(17); }
    public static string Cz() { return Cache[18] ?? Decode(18); }
    public static string a() { return Cache[19] ?? Decode(19); }
    public static string bZ() { return Cache[20] ?? Decode(20); }
    public static string cA() { return Cache[21] ?? Decode(21); }
    public static string cB() { return Cache[22] ?? Decode(22); }
    public static string cC() { return Cache[23] ?? Decode(23); }
    public static string cD() { return Cache[24] ?? Decode(24); }
    public static string cE() { return Cache[25] ?? Decode(25); }
    public static string cP() { return Cache[26] ?? Decode(26); }
    public static string cQ() { return Cache[27] ?? Decode(27); }
    public static string cR() { return Cache[28] ?? Decode(28); }
    public static string ca() { return Cache[29] ?? Decode(29); }
    public static string cb() { return Cache[30] ?? Decode(30); }
    public static string cc() { return Cache[31] ?? Decode(31); }
    public static string cd() { return Cache[32] ?? Decode(32); }
    public static string ce() { return Cache[33] ?? Decode(33); }
    public static string co() { return Cache[34] ?? Decode(34); }
    public static string cp() { return Cache[35] ?? Decode(35); }
    public static string cq() { return Cache[36] ?? Decode(36); }
}
