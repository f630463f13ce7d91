using System.Text;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// Hidden-string table read by the Interactive Brokers code. The text behind it is not part of the
/// project: nothing assigns Data, Cache or Offsets, so a call into the table fails at run time.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
internal partial class FieldCodes
{
    /// <summary>
    /// The UTF-8 bytes of every entry back to back, with no separators. Nothing assigns it.
    /// </summary>
    internal static byte[] Data;
    /// <summary>
    /// One slot per accessor, 19 in all; null until the entry is decoded. Nothing assigns it.
    /// </summary>
    internal static string[] Cache;
    /// <summary>
    /// Entry n runs from Offsets[n] to Offsets[n + 1] in Data (20 bounds). Nothing assigns it.
    /// </summary>
    internal static int[] Offsets;

    private static string Decode(int id)
    {
        string value = Encoding.UTF8.GetString(Data, Offsets[id], Offsets[id + 1] - Offsets[id]);
        Cache[id] = value;
        return value;
    }

    public static string HF() { return Cache[0] ?? Decode(0); }
    public static string HH() { return Cache[1] ?? Decode(1); }
    public static string HU() { return Cache[2] ?? Decode(2); }
    public static string HV() { return Cache[3] ?? Decode(3); }
    public static string Hf() { return Cache[4] ?? Decode(4); }
    public static string Jp() { return Cache[5] ?? Decode(5); }
    public static string KP() { return Cache[6] ?? Decode(6); }
    public static string KQ() { return Cache[7] ?? Decode(7); }
    public static string KR() { return Cache[8] ?? Decode(8); }
    public static string KS() { return Cache[9] ?? Decode(9); }
    public static string KT() { return Cache[10] ?? Decode(10); }
    public static string Kp() { return Cache[11] ?? Decode(11); }
    public static string Kq() { return Cache[12] ?? Decode(12); }
    public static string Kr() { return Cache[13] ?? Decode(13); }
    public static string Ks() { return Cache[14] ?? Decode(14); }
    public static string Kt() { return Cache[15] ?? Decode(15); }
    public static string bI() { return Cache[16] ?? Decode(16); }
    public static string hq() { return Cache[17] ?? Decode(17); }
    public static string hy() { return Cache[18] ?? Decode(18); }
}
