using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersDataService : IDisposable
{
    private bool disposed;

    /// <summary>
    /// Reads the route that LoadBarsToDuckDbAsync cached under the normalized instrument.
    /// </summary>
    private bool TryGetRoute(string symbolText, out InteractiveBrokersMarketDataRoute route) =>
        routeCache.TryGetValue(NormalizeInstrument(symbolText), out route!);

    /// <summary>
    /// Fetches the route's data contract bars as archive bars in timestamp order.
    /// </summary>
    private async Task<List<CryptoArchiveBar>> GetNativeHistoricalBarsAsync(
        InteractiveBrokersMarketDataRoute route, Timeframe resolution, DateTime fromUtc, DateTime toUtc,
        CancellationToken cancellationToken)
    {
        var symbol = await client!.GetSymbolDetailsAsync(route.DataConid, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Symbol details not found: {route.DataSymbol}.");
        var bars = await FetchHistoryBarsAsync(route.DataConid, symbol, resolution, fromUtc, toUtc, cancellationToken)
            .ConfigureAwait(false);
        return bars.Select(bar => new CryptoArchiveBar(new DateTimeOffset(bar.TimestampUtc).ToUnixTimeMilliseconds(),
            bar.Open, bar.High, bar.Low, bar.Close, bar.Volume)).ToList();
    }
}
