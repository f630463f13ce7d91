namespace WELVORO.Api.Models;

/// <summary>Rows found in the security master files a download wrote.</summary>
public sealed record SecurityMasterCountsDto(int Symbols, int ScheduleEntries, int Swaps);
