/*
 * Carries counts and per-symbol outcomes from one historical data sync.
 */
namespace WELVORO.Api.Services;

public sealed record HistoricalDataSyncResult(
    int Attempted,
    int Succeeded,
    long FetchedBars,
    IReadOnlyList<string> FailedSymbols,
    IReadOnlyDictionary<string, string> StaleSymbols
);
