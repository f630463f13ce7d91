using Localization;

namespace WELVORO.CTrader.Api;

/// <summary>
/// The broker's demo and live Open API hosts, read from the same hidden table entries that the
/// client's host resolution reads.
/// </summary>
internal static class CTraderEndpoint
{
    public static string DemoHost => StringTable.LoadString417();

    public static string LiveHost => StringTable.LoadString416();
}
