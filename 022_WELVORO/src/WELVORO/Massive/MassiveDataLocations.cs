namespace WELVORO.Massive;

/// <summary>
/// Where the Massive security master lives under the data folder: its corporate-actions folder is
/// the one MassiveCorporateActionsStore reads.
/// </summary>
internal static class MassiveDataLocations
{
    internal const string SecurityMasterFolderName = "massive";
    internal const string SymbolsFileName = "securities.json";
    internal const string ScheduleFileName = "schedule.json";
    internal const string CorporateActionsFolderName = "corporate-actions";
}
