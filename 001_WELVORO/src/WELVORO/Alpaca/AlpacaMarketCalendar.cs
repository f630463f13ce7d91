namespace WELVORO.Alpaca;

/// <summary>
/// Where the Alpaca trading schedule is kept under the data folder: the folder and file that
/// FetchSecurityMasterAsync merges into, named by the hidden table.
/// </summary>
internal static class AlpacaMarketCalendar
{
    public static string RootDirectoryName => Resources.Messages.Gs();

    public static string CalendarFileName => Resources.Messages.mQ();
}
