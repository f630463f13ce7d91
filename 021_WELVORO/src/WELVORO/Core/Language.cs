using System.Text;

namespace WELVORO.Core;

/// <summary>
/// Hidden-string table read by the Core code. The text behind it is not part of the
/// project: nothing assigns Data, Cache or Offsets, so a call into the table fails at run time.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
internal partial class Language
{
    /// <summary>
    /// The UTF-8 bytes of every entry back to back, with no separators. Nothing assigns it.
    /// </summary>
    internal static byte[] Data;
    /// <summary>
    /// One slot per accessor, 8 in all; null until the entry is decoded. Nothing assigns it.
    /// </summary>
    internal static string[] Cache;
    /// <summary>
    /// Entry n runs from Offsets[n] to Offsets[n + 1] in Data (9 bounds). Nothing assigns it.
    /// </summary>
    internal static int[] Offsets;

    private static string Decode(int id)
    {
        string value = Encoding.UTF8.GetString(Data, Offsets[id], Offsets[id + 1] - Offsets[id]);
        Cache[id] = value;
        return value;
    }

    public static string Cl() { return Cache[0] ?? Decode(0); }
    public static string Cw() { return Cache[1] ?? Decode(1); }
    public static string MF() { return Cache[2] ?? Decode(2); }
    public static string cH() { return Cache[3] ?? Decode(3); }
    public static string cf() { return Cache[4] ?? Decode(4); }
    public static string lP() { return Cache[5] ?? Decode(5); }
    public static string lo() { return Cache[6] ?? Decode(6); }
    public static string lp() { return Cache[7] ?? Decode(7); }
}
