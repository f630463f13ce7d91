namespace WELVORO.Api.Models;

/// <summary>A worker's answer to an import of historical data.</summary>
public sealed record HistoricalDataSyncImportResponse;
