using System.Text;

namespace WELVORO.Api.Endpoints;

/// <summary>
/// Hidden-string table read by the saved-settings routes. The text behind it is not part of the
/// project: nothing assigns Data, Cache or Offsets, so a call into the table fails at run time.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
internal partial class PlatformCoreMessages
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

    public static string SavedSettingNameMissing => Cache[0] ?? Decode(0);
    public static string InvalidSavedSessionSetting => Cache[1] ?? Decode(1);
    public static string InvalidIdentifierOrRequest => Cache[2] ?? Decode(2);
    public static string SettingsStoreAccessFailed => Cache[3] ?? Decode(3);
    public static string InvalidPortfolioIdentifierOrRequest => Cache[4] ?? Decode(4);
    public static string PortfolioSettingsStoreAccessFailed => Cache[5] ?? Decode(5);
    public static string SavedSettingNotFound => Cache[6] ?? Decode(6);
    public static string InvalidSavedConfigurationReference => Cache[7] ?? Decode(7);
}
