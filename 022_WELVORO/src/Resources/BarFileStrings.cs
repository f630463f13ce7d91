using System.Text;

namespace Resources;

/// <summary>
/// Hidden-string table read by the Massive code. The text behind it is not part of the
/// project: nothing assigns Data, Cache or Offsets, so a call into the table fails at run time.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
internal partial class BarFileStrings
{
    /// <summary>
    /// The UTF-8 bytes of every entry back to back, with no separators. Nothing assigns it.
    /// </summary>
    internal static byte[] Data;
    /// <summary>
    /// One slot per accessor, 12 in all; null until the entry is decoded. Nothing assigns it.
    /// </summary>
    internal static string[] Cache;
    /// <summary>
    /// Entry n runs from Offsets[n] to Offsets[n + 1] in Data (13 bounds). Nothing assigns it.
    /// </summary>
    internal static int[] Offsets;

    private static string Decode(int id)
    {
        string value = Encoding.UTF8.GetString(Data, Offsets[id], Offsets[id + 1] - Offsets[id]);
        Cache[id] = value;
        return value;
    }

    public static string DT() { return Cache[0] ?? Decode(0); }
    public static string Fd() { return Cache[1] ?? Decode(1); }
    public static string Lu() { return Cache[2] ?? Decode(2); }
    public static string aR() { return Cache[3] ?? Decode(3); }
    public static string bS() { return Cache[4] ?? Decode(4); }
    public static string bg() { return Cache[5] ?? Decode(5); }
    public static string oL() { return Cache[6] ?? Decode(6); }
    public static string oM() { return Cache[7] ?? Decode(7); }
    public static string oN() { return Cache[8] ?? Decode(8); }
    public static string ol() { return Cache[9] ?? Decode(9); }
    public static string om() { return Cache[10] ?? Decode(10); }
    public static string on() { return Cache[11] ?? Decode(11); }
}
