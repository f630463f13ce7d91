/*
 * Downloads aggregate bars from the provider for one symbol, resolution and date range, and hands
 * them to the writer that matches the resolution, with optional coverage recording. The resolution
 * first maps to a timeframe, an API unit and a multiplier. Bars are then fetched, the coverage
 * range is kept or dropped based on the recorder's state, and the bars are written. Follow-up
 * fetches run only when bars were returned.
 */
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

/// <summary>
/// Provider-specific orchestration layer for Massive bar downloads.
/// </summary>
public sealed partial class MassiveDataService : IDisposable
{
    private async Task<long> DownloadTradeArchiveAsync(
        Symbol symbol,
        MassiveDownloadResolution resolution,
        DateTime fromDate,
        DateTime toDate,
        CoverageRecorder? coverageRecorder,
        CancellationToken ct)
    {
        // FifteenMinute reuses the "minute" unit with multiplier 15. QuoteTick throws
        // NotSupportedException, and any unlisted value throws InvalidOperationException.
        Timeframe timeframe;
        string multiplier;
        int multiplierValue;

        (timeframe, multiplier, multiplierValue) = resolution switch
        {
            MassiveDownloadResolution.Second => (Timeframe.Second, "second", 1),
            MassiveDownloadResolution.Minute => (Timeframe.Minute, "minute", 1),
            MassiveDownloadResolution.Hour => (Timeframe.Hour, "hour", 1),
            MassiveDownloadResolution.Daily => (Timeframe.Daily, "day", 1),
            MassiveDownloadResolution.FifteenMinute => (Timeframe.Minutes(15), "minute", 15),
            MassiveDownloadResolution.QuoteTick => throw new NotSupportedException(),
            _ => throw new InvalidOperationException()
        };

        // A coverage range is computed only when a recorder is supplied.
        MarketDataCoverageRange? coverageRange = coverageRecorder == null
            ? null
            : GetCoverageRange(timeframe, fromDate, toDate);

        if (coverageRecorder != null)
        {
            // The recorder demands completion proof only when there is a range to prove.
            coverageRecorder.RequiresCompletionProof = coverageRange != null;
        }

        List<MassiveAggregateBar> bars = await GetAggregateBarsAsync(
            symbol.Ticker, multiplier, fromDate, toDate, ct, multiplierValue, coverageRecorder)
            .ConfigureAwait(false);

        // If the recorder reports after the fetch that it cannot record coverage, the range is
        // dropped so that writes carry no coverage claim.
        if (coverageRecorder?.CanRecordCoverage == false)
        {
            coverageRange = null;
        }

        // An empty result that still has a range continues, so the writer receives an empty list
        // together with the range.
        if (bars.Count == 0 && coverageRange == null) return 0;

        switch (resolution)
        {
            case MassiveDownloadResolution.Second:
                // Second bars are written only after VerifyArchiveAsync passes, which is told
                // whether any bars arrived.
                if (!await VerifyArchiveAsync(symbol, bars.Count > 0, ct).ConfigureAwait(false)) return 0;
                await WriteAggregateBars(symbol, bars, ct, coverageRange).ConfigureAwait(false);
                break;
            case MassiveDownloadResolution.Minute:
                await dataWriter.WriteMinuteBarsAsync(symbol.Ticker, symbol.AssetClass, bars, coverageRange, ct)
                    .ConfigureAwait(false);
                break;
            case MassiveDownloadResolution.Daily:
                await dataWriter.WriteDailyBarsAsync(symbol.Ticker, symbol.AssetClass, bars, coverageRange, ct)
                    .ConfigureAwait(false);
                break;
            default:
                await dataWriter.WriteBarsAsync(symbol.Ticker, symbol.AssetClass, timeframe, bars, coverageRange, ct)
                    .ConfigureAwait(false);
                break;
        }

        // An empty download with coverage has already been written here and skips the follow-up
        // fetches.
        if (bars.Count == 0) return 0;

        await FetchBarsAsync(symbol, resolution, toDate, ct).ConfigureAwait(false);
        await FetchSymbolAsync(symbol, ct).ConfigureAwait(false);

        return bars.Count;
    }
}
