using System.Text;

namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Hidden-string table read by the live-broker contracts. The text behind it is not part of the
/// project: nothing assigns Data, Cache or Offsets, so a read of the table fails at run time.
/// </summary>
internal static class LiveBrokerStrings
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

    public static string PP => Cache[0] ?? Decode(0);
    public static string PQ => Cache[1] ?? Decode(1);
    public static string PR => Cache[2] ?? Decode(2);
    public static string PU => Cache[3] ?? Decode(3);
    public static string PV => Cache[4] ?? Decode(4);
}
