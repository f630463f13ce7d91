using System.Text;

namespace WELVORO.Api.Endpoints;

/// <summary>
/// Hidden-string table read by the API code. The text behind it is not part of the
/// project: nothing assigns Data, Cache or Offsets, so a call into the table fails at run time.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
internal partial class StrCEc
{
    /// <summary>
    /// The UTF-8 bytes of every entry back to back, with no separators. Nothing assigns it.
    /// </summary>
    internal static byte[] Data;
    /// <summary>
    /// One slot per accessor, 5 in all; null until the entry is decoded. Nothing assigns it.
    /// </summary>
    internal static string[] Cache;
    /// <summary>
    /// Entry n runs from Offsets[n] to Offsets[n + 1] in Data (6 bounds). Nothing assigns it.
    /// </summary>
    internal static int[] Offsets;

    private static string Decode(int id)
    {
        string value = Encoding.UTF8.GetString(Data, Offsets[id], Offsets[id + 1] - Offsets[id]);
        Cache[id] = value;
        return value;
    }

    public static string Dd => Cache[0] ?? Decode(0);
    public static string De => Cache[1] ?? Decode(1);
    public static string Df => Cache[2] ?? Decode(2);
    public static string Dg => Cache[3] ?? Decode(3);
    public static string Dh => Cache[4] ?? Decode(4);
}
