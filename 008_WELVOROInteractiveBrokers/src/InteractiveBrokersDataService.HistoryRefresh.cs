/*
 * Loads historical bars through the client and rebuilds prices from their low-plus-delta integer
 * form, and writes route and archive-rewrite records to disk. Publishing shares routeCache with
 * the refresh step. It sends a notification, checks the source, rewrites the cached route, hashes
 * the old coverage file and the source, writes a plan beside the coverage path, sends a second
 * notification and then validates.
 */
using System.Text.Json;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersDataService : IDisposable
{
    private async Task<List<HistoryBar>> FetchHistoryBarsAsync(long conid, ProtoOASymbol symbol, Timeframe resolution, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken)
    {
        // Only Daily maps to D1; every other timeframe requests minute bars.
        var period = resolution == Timeframe.Daily ? ProtoOATrendbarPeriod.D1 : ProtoOATrendbarPeriod.M1;
        var (rangeStart, rangeEnd) = InteractiveBrokersDataService.GetUtcRange(fromUtc, toUtc, resolution);
        var fromTs = new DateTimeOffset(rangeStart).ToUnixTimeMilliseconds();
        // The extra tick turns an inclusive end such as 23:59:59.9999999 into the next midnight,
        // so the truncated millisecond bound falls on the boundary instead of at .999.
        var toTs = new DateTimeOffset(rangeEnd.AddTicks(1)).ToUnixTimeMilliseconds();
        var bars = new List<HistoryBar>();
        await using var iterator = this.client.GetTrendbarsAsync(conid, period, fromTs, toTs, cancellationToken).GetAsyncEnumerator();
        while (await iterator.MoveNextAsync())
        {
            var bar = iterator.Current;
            // Bar times come in whole minutes, so one minute becomes 60,000 ms.
            var timestamp = DateTimeOffset.FromUnixTimeMilliseconds(bar.UtcTimestampInMinutes * 60_000L).UtcDateTime;
            var low = bar.Low;
            // Open, high and close are Low plus a delta cast to long: Low 110000 with DeltaHigh 25
            // gives 110025, which ConvertPrice then scales by the symbol's Digits.
            var open = bar.Low + (long)bar.DeltaOpen;
            var high = bar.Low + (long)bar.DeltaHigh;
            var close = bar.Low + (long)bar.DeltaClose;
            bars.Add(new HistoryBar(
                timestamp,
                InteractiveBrokersDataService.ConvertPrice(open, symbol.Digits),
                InteractiveBrokersDataService.ConvertPrice(high, symbol.Digits),
                InteractiveBrokersDataService.ConvertPrice(low, symbol.Digits),
                InteractiveBrokersDataService.ConvertPrice(close, symbol.Digits),
                bar.Volume));
        }

        // The result is sorted by time, so callers do not depend on the order the iterator
        // returns.
        return bars.OrderBy(static bar => bar.TimestampUtc).ToList();
    }

    private async Task RefreshHistoryAsync(string routePath, CancellationToken cancellationToken)
    {
        // Unknown routes return without writing anything.
        if (!this.routeCache.TryGetValue(InteractiveBrokersDataService.NormalizeInstrument(routePath), out var route))
            return;

        // Only these three asset classes, and only the two listed sources, get a cache file.
        var isSupported = (route.AssetClass is AssetClass.Crypto or AssetClass.Forex or AssetClass.CFD)
            && (route.Source == Resources.Messages.p() || route.Source == Resources.Messages.Q());
        if (!isSupported)
            return;

        var cachePath = this.BuildArchiveCachePath(routePath);
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        await WELVORO.Core.IO.DurableAtomicFile.WriteAllTextAsync(cachePath, JsonSerializer.Serialize(route), cancellationToken).ConfigureAwait(false);
    }

    private async Task PublishHistoryArchiveAsync(string sourcePath, string symbolName, string coveragePath, MarketDataCoverageIdentity identity, DateTime fromDate, DateTime toDate, long revision, IReadOnlyList<MarketDataCoverageReceipt> receipts, CancellationToken cancellationToken)
    {
        this.NotifyHistoryPublication(Resources.Messages.gO(), cancellationToken);
        AmmbEmbeddedDataBasis.Require(sourcePath, Resources.Messages.h());
        var requestedAt = DateTime.UtcNow;
        // The indexer throws if the symbol is not cached, while the refresh below returns quietly
        // in that case.
        var route = this.routeCache[InteractiveBrokersDataService.NormalizeInstrument(symbolName)];
        // The route cache is refreshed first, because the plan records that cache file's name.
        await this.RefreshHistoryAsync(symbolName, cancellationToken).ConfigureAwait(false);
        // This is null when no coverage file exists yet.
        var previousArchiveSha256 = File.Exists(coveragePath) ? InteractiveBrokersDataService.ComputeFileSha256(coveragePath) : null;
        var record = new ArchiveRewritePlan(1, Path.GetFileName(sourcePath),
            previousArchiveSha256,
            new ArchiveBinding(1, this.GetRouteBinding(symbolName), InteractiveBrokersDataService.ComputeFileSha256(sourcePath)),
            Path.GetFileName(this.BuildArchiveCachePath(symbolName)), route, identity, fromDate, toDate, revision,
            requestedAt.Add(toDate > requestedAt.AddDays(-7) ? TimeSpan.FromDays(1) : TimeSpan.FromDays(30)), receipts);
        // The plan goes to a suffixed sibling path, so the coverage file itself is not written
        // here.
        await WELVORO.Core.IO.DurableAtomicFile.WriteAllTextAsync(coveragePath + Resources.Messages.i(), JsonSerializer.Serialize(record), cancellationToken).ConfigureAwait(false);
        this.NotifyHistoryPublication(Resources.Messages.go(), cancellationToken);
        await this.ValidatePublishAsync(coveragePath, record, cancellationToken, true).ConfigureAwait(false);
    }
}
