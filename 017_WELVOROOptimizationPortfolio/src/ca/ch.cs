using System.Text;

namespace ca;

/// <summary>
/// Hidden-string table read by the portfolio optimization code. The text behind it is not part of the
/// project: nothing assigns Data, Cache or Offsets, so a call into the table fails at run time.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
internal partial class ch
{
    /// <summary>
    /// The UTF-8 bytes of every entry back to back, with no separators. Nothing assigns it.
    /// </summary>
    internal static byte[] Data;
    /// <summary>
    /// One slot per accessor, 10 in all; null until the entry is decoded. Nothing assigns it.
    /// </summary>
    internal static string[] Cache;
    /// <summary>
    /// Entry n runs from Offsets[n] to Offsets[n + 1] in Data (11 bounds). Nothing assigns it.
    /// </summary>
    internal static int[] Offsets;

    private static string Decode(int id)
    {
        string value = Encoding.UTF8.GetString(Data, Offsets[id], Offsets[id + 1] - Offsets[id]);
        Cache[id] = value;
        return value;
    }

    public static string Ba() { return Cache[0] ?? Decode(0); }
    public static string CA() { return Cache[1] ?? Decode(1); }
    public static string CB() { return Cache[2] ?? Decode(2); }
    public static string CC() { return Cache[3] ?? Decode(3); }
    public static string CD() { return Cache[4] ?? Decode(4); }
    public static string CE() { return Cache[5] ?? Decode(5); }
    public static string Ca() { return Cache[6] ?? Decode(6); }
    public static string Cb() { return Cache[7] ?? Decode(7); }
    public static string Cc() { return Cache[8] ?? Decode(8); }
    public static string Cd() { return Cache[9] ?? Decode(9); }
}
