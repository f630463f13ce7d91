using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// Fetches the latest uncorrected live trade for a symbol within a time range.
    /// </summary>
    /// <param name="symbol">The ticker symbol.</param>
    /// <param name="from">Inclusive range start.</param>
    /// <param name="to">Inclusive range end.</param>
    /// <param name="useDelayedFeed">True when the delayed feed is required.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The latest valid trade, or null when none was found.</returns>
    public async Task<MassiveTradeTick?> GetLatestLiveTradeTickAsync(string symbol, DateTime from, DateTime to, bool useDelayedFeed, CancellationToken cancellationToken)
    {
        string normalizedSymbol = TradingVenueSymbolResolver.NormalizeMassiveSymbol(symbol, Resources.ArchiveLayout.DJ());
        (from, to) = NormalizeUtcRange(from, to, Resources.ArchiveLayout.MH());
        long fromNanoseconds = MassiveQuoteArchive.ToUnixNanoseconds(from);
        // Adding one tick (100 ns) moves the inclusive end just past `to`, so a trade stamped
        // exactly at `to` still falls inside the range. For example, 12:00:00.0000000 becomes
        // 12:00:00.0000001.
        long endNanoseconds = MassiveQuoteArchive.ToUnixNanoseconds(to.AddTicks(1L));
        string path = string.Concat(Resources.ArchiveLayout.kB(), Uri.EscapeDataString(normalizedSymbol));
        var query = new Dictionary<string, string>
        {
            [Resources.ArchiveLayout.dl()] = fromNanoseconds.ToString(CultureInfo.InvariantCulture),
            [Resources.ArchiveLayout.dM()] = endNanoseconds.ToString(CultureInfo.InvariantCulture),
            [Resources.ArchiveLayout.dm()] = Resources.ArchiveLayout.km(),
            [Resources.ArchiveLayout.dn()] = Resources.ArchiveLayout.dO(),
            [Resources.ArchiveLayout.@do()] = Resources.ArchiveLayout.Mh()
        };

        // The first flag is set when either the caller or the configuration asks for the delayed
        // feed. The second carries only the caller's request.
        JsonElement[] results = await RestClient.EnumerateAllAsync(path, query, cancellationToken, useDelayedFeed).ToArrayAsync(cancellationToken).ConfigureAwait(false);
        MassiveTradeTick? latest = null;
        // This starting value is never compared on its own, because the `latest is null` check
        // accepts the first trade that passes the filter.
        long latestKey = long.MinValue;
        foreach (JsonElement element in results)
        {
            (MassiveTradeTick tick, long key) = ParseTradeTick(element, normalizedSymbol, fromNanoseconds, endNanoseconds);
            // A missing correction counts as zero, so trades without a correction field are kept.
            // Any nonzero correction is skipped.
            if (!IsValidTrade(tick) || tick.Correction.GetValueOrDefault() != 0)
                continue;

            // Results may come in any order. The larger key wins, and on an equal key the higher
            // sequence number wins. On a full tie, the trade seen first is kept.
            if (latest is null
                || key > latestKey
                || (key == latestKey && tick.SequenceNumber > latest.SequenceNumber))
            {
                latest = tick;
                latestKey = key;
            }
        }

        // Null when the response was empty or every trade was filtered out.
        return latest;
    }

    /// <summary>
    /// Fetches the latest stock quote for a symbol.
    /// </summary>
    /// <param name="symbol">The ticker symbol.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The normalized latest quote.</returns>
    public async Task<MassiveQuoteTick> GetLatestStockQuoteAsync(string symbol, CancellationToken cancellationToken)
    {
        string normalizedSymbol = TradingVenueSymbolResolver.NormalizeMassiveSymbol(symbol, Resources.ArchiveLayout.DJ());
        using (JsonDocument document = await RestClient.SendJsonAsync(string.Concat(Resources.ArchiveLayout.MI(), Uri.EscapeDataString(normalizedSymbol)), null, cancellationToken).ConfigureAwait(false))
        {
            // A missing or non-object results property does not return null. It falls through to
            // the exception below.
            if (document.RootElement.TryGetProperty(Resources.ArchiveLayout.EN(), out JsonElement results)
                && results.ValueKind == JsonValueKind.Object)
            {
                long timestamp = ReadPositiveLong(results, Resources.ArchiveLayout.hV(), normalizedSymbol);
                (decimal bidPrice, long bidSize) = ReadPriceAndSize(results, Resources.ArchiveLayout.Ib(), Resources.ArchiveLayout.Ic(), normalizedSymbol);
                (decimal askPrice, long askSize) = ReadPriceAndSize(results, Resources.ArchiveLayout.Mj(), Resources.ArchiveLayout.MK(), normalizedSymbol);
                return new MassiveQuoteTick(
                    normalizedSymbol,
                    UnixMicrosToDateTime(timestamp, normalizedSymbol, Resources.ArchiveLayout.Mk()),
                    bidPrice,
                    askPrice,
                    bidSize,
                    askSize,
                    timestamp,
                    null,
                    GetOptionalInt64(results, Resources.ArchiveLayout.hY()),
                    null,
                    null,
                    null,
                    GetInt32Array(results, Resources.ArchiveLayout.IA()),
                    null,
                    null);
            }

            throw new InvalidDataException(string.Concat(Resources.ArchiveLayout.Mi(), normalizedSymbol, Resources.ArchiveLayout.MJ()));
        }
    }

    /// <summary>
    /// Fetches live aggregate bars for a symbol within a normalized time range.
    /// </summary>
    /// <param name="symbol">The ticker symbol.</param>
    /// <param name="timespan">The requested aggregate timespan.</param>
    /// <param name="from">Inclusive range start.</param>
    /// <param name="to">Inclusive range end.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="multiplier">The timespan multiplier.</param>
    /// <param name="adjusted">True when split/dividend adjusted bars are required.</param>
    /// <param name="marketHoursOnly">True when RTH-only bars are required.</param>
    /// <returns>Fetched bars for the requested range.</returns>
    public async Task<IReadOnlyList<MassiveAggregateBar>> GetLiveAggregateBarsAsync(string symbol, string timespan, DateTime from, DateTime to, CancellationToken cancellationToken, int multiplier, bool adjusted, bool marketHoursOnly)
    {
        (from, to) = NormalizeUtcRange(from, to, Resources.ArchiveLayout.ML());
        // The range is normalized before the symbol. The last two arguments are always null here.
        return await GetAggregateBarsDetailedAsync(TradingVenueSymbolResolver.NormalizeMassiveSymbol(symbol, Resources.ArchiveLayout.DJ()), timespan, from, to, cancellationToken, multiplier, adjusted, marketHoursOnly, null, null).ConfigureAwait(false);
    }
}
