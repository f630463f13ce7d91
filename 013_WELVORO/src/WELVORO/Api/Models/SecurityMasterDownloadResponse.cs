namespace WELVORO.Api.Models;

/// <summary>A security-master download's outcome with its counts, as the download host answers it.</summary>
public sealed record SecurityMasterDownloadResponse<T1, T2, T3, T4, T5, T6, T7>(
    T1 Success, T2 SymbolCount, T3 SymbolsPath, T4 SchedulePath, T5 CorporateActionsFolder, T6 Error, T7 Counts);
