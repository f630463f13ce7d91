/*
 * Small holder classes that bind a service instance, a symbol, a time window or a cancellation
 * token to instance methods, so that download and parse steps can be passed around with only the
 * remaining arguments. The parsing collectors each take one JSON element and read its fields
 * through static helpers on AlpacaDataService, bounded by their StartTime and EndTime. They then
 * add the parsed record to a collection that the caller creates and assigns beforehand. A repeat
 * of an existing key is accepted only when it equals the stored record; any other repeat throws
 * InvalidDataException.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using WELVORO.Core.Models;
using WELVORO.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaDataService : IDisposable
{
    private sealed partial class FetchContext
    {
        /// <summary>
        /// Awaits the Task-returning FetchSymbolsAsync so it can be used where a ValueTask is
        /// expected, without resuming on the captured context.
        /// </summary>
        internal async ValueTask FetchSymbolsAsValueTaskAsync(string[] symbols, CancellationToken cancellationToken)
        {
            await FetchSymbolsAsync(symbols, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Holds every argument of DownloadBarsAsync except the window, so only start and end are
    /// supplied at each call.
    /// </summary>
    private sealed class BarDownloadContext
    {
        public AlpacaDataService Service;
        public Symbol Symbol;
        public string Feed;
        public AlpacaDownloadResolution Resolution;
        public CancellationToken CancelToken;

        internal Task<long> DownloadBarsAsync(DateTime start, DateTime end)
            => Service.DownloadBarsAsync(Symbol, Feed, Resolution, start, end, CancelToken);
    }

    /// <summary>
    /// Same binding as BarDownloadContext, but for trades, with no feed or resolution.
    /// </summary>
    private sealed class RangeContext
    {
        public AlpacaDataService Service;
        public Symbol Symbol;
        public CancellationToken CancelToken;

        internal Task<long> DownloadTradesAsync(DateTime start, DateTime end)
            => Service.DownloadTradesAsync(Symbol, start, end, CancelToken);
    }

    private sealed class BarCollector
    {
        public DateTime StartTime;
        public DateTime EndTime;
        /// <summary>
        /// Must be assigned before ParseBar runs, because it is read and written without a null
        /// check.
        /// </summary>
        public Dictionary<DateTime, Orders.Bar2> BarsByTime;

        internal void ParseBar(JsonElement bar)
        {
            DateTime tUtc = AlpacaDataService.ParseTimestamp(bar, StartTime, EndTime);
            var normalized = new Orders.Bar2(
                tUtc,
                AlpacaDataService.GetPositiveDecimal(bar, Resources.Messages.DT(), Resources.Messages.Mz()),
                AlpacaDataService.GetPositiveDecimal(bar, Resources.Messages.dB(), Resources.Messages.Mz()),
                AlpacaDataService.GetPositiveDecimal(bar, Resources.Messages.db(), Resources.Messages.Mz()),
                AlpacaDataService.GetPositiveDecimal(bar, Resources.Messages.dC(), Resources.Messages.Mz()),
                AlpacaDataService.ParseNonNegativeDecimal(bar, Resources.Messages.dD(), Resources.Messages.Mz()));
            // Rejects bars whose extremes don't enclose open and close. For example, open 10,
            // close 12 and high 11 throws, because 11 is less than max(10, 12) = 12.
            if (normalized.High < Math.Max(normalized.Open, normalized.Close)
                || normalized.Low > Math.Min(normalized.Open, normalized.Close)
                || normalized.High < normalized.Low)
                throw new InvalidDataException(Resources.Messages.mA());
            // A second bar at the same timestamp is only an error when it differs from the stored
            // one, so an identical repeat just overwrites with an equal value.
            if (BarsByTime.TryGetValue(tUtc, out Orders.Bar2 prev) && prev != normalized)
                throw new InvalidDataException(Resources.Messages.ma() + tUtc.ToString(Resources.Messages.cw()) + Resources.Messages.By());
            BarsByTime[tUtc] = normalized;
        }
    }

    private sealed class BarsRequestState
    {
        public DateTime StartTime;
        public DateTime EndTime;
        /// <summary>
        /// Keyed by the parsed trade id, so trades from overlapping responses collapse into one
        /// entry each.
        /// </summary>
        public Dictionary<long, Orders.Trade> TradesById;

        internal void ParseTrade(JsonElement bar)
        {
            var trade = new Orders.Trade(
                AlpacaDataService.ParseTimestamp(bar, StartTime, EndTime),
                AlpacaDataService.GetPositiveDecimal(bar, Resources.Messages.aw(), Resources.Messages.mB()),
                AlpacaDataService.GetPositiveDecimal(bar, Resources.Messages.aY(), Resources.Messages.mB()),
                AlpacaDataService.GetPositiveInt64(bar, Resources.Messages.az(), Resources.Messages.mB()));
            WELVORO.Core.Models.CryptoQuantityEncoding.Encode(trade.Size);
            if (TradesById.TryGetValue(trade.TradeId, out Orders.Trade prev) && prev != trade)
                throw new InvalidDataException(Resources.Messages.MN() + trade.TradeId + Resources.Messages.mb());
            TradesById[trade.TradeId] = trade;
        }
    }

    private sealed class QuoteCollector
    {
        public DateTime StartTime;
        public DateTime EndTime;
        public long LastSequence;
        public long NextSequence;
        public HashSet<Orders.Quote> SeenQuotes;
        public List<Orders.Quote> Quotes;

        internal void ParseQuote(JsonElement bar)
        {
            DateTime tUtc = AlpacaDataService.ParseTimestamp(bar, StartTime, EndTime);
            decimal bidPrice = AlpacaDataService.GetDecimal(bar, Resources.Messages.Dv(), Resources.Messages.mC());
            decimal askPrice = AlpacaDataService.GetDecimal(bar, Resources.Messages.DW(), Resources.Messages.mC());
            decimal bidSize = AlpacaDataService.ParseNonNegativeDecimal(bar, Resources.Messages.FF(), Resources.Messages.mC());
            decimal askSize = AlpacaDataService.ParseNonNegativeDecimal(bar, Resources.Messages.FE(), Resources.Messages.mC());
            // Quotes with a non-positive price are counted in LastSequence and dropped. This check
            // runs first, so a quote with bid 0 and ask -1 is counted here and never reaches the
            // crossed-quote check.
            if (bidPrice <= 0m || askPrice <= 0m)
            {
                LastSequence++;
                return;
            }

            // Crossed quotes, where the ask is below the bid, are counted in NextSequence and not
            // stored.
            if (askPrice < bidPrice)
            {
                NextSequence++;
                return;
            }

            var normalized = new Orders.Quote(tUtc, bidPrice, askPrice, bidSize, askSize);
            // Exact repeats are dropped by the set, and Quotes keeps first-arrival order.
            if (SeenQuotes.Add(normalized))
                Quotes.Add(normalized);
        }
    }

    private sealed class BarStream
    {
        public string PropertyName;
        public Func<JsonProperty, bool> Predicate;

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so a property whose name differs only in
        /// letter case counts as not named.
        /// </summary>
        internal bool IsNotNamedProperty(JsonProperty prop)
            => !string.Equals(prop.Name, PropertyName, StringComparison.Ordinal);
    }

    private sealed class PayloadWriter
    {
        public byte[] PrimaryBytes;
        public byte[] SecondaryBytes;

        /// <summary>
        /// Wraps the existing array without copying it, and turns the ValueTask from WriteAsync
        /// into a Task.
        /// </summary>
        internal Task WritePrimaryAsync(Stream stream, CancellationToken ct)
            => stream.WriteAsync(new ReadOnlyMemory<byte>(PrimaryBytes), ct).AsTask();

        internal Task WriteSecondaryAsync(Stream stream, CancellationToken ct)
            => stream.WriteAsync(new ReadOnlyMemory<byte>(SecondaryBytes), ct).AsTask();
    }

    private sealed class ClientFactory
    {
        public string SymbolKey;
        public ILoggerFactory LoggerFactory;
        public AlpacaApiConfiguration Configuration;
        public AlpacaDataService Service;

        internal Orders.AlpacaQuoteArchive CreateClient()
        {
            // Yields a null logger when no LoggerFactory is set.
            ILogger<Orders.AlpacaQuoteArchive>? logger = LoggerFactory?.CreateLogger<Orders.AlpacaQuoteArchive>();
            return new Orders.AlpacaQuoteArchive(
                SymbolKey,
                logger,
                Configuration.UseCrypto ? null : AlpacaStoragePaths.ResolveQuoteTickDirectory(SymbolKey),
                Configuration.ExactHistoricalSymbols,
                true,
                Service.StoreFeed);
        }
    }

    private sealed partial class DownloadContext
    {
        public AlpacaDataService Service;
        public AlpacaDownloadRequest Request;
        /// <summary>
        /// Per-symbol state shared by one download run: the two concurrent dictionaries sit
        /// alongside a plain List, plain counters and a SyncRoot object.
        /// </summary>
        public ConcurrentDictionary<string, AlpacaQuoteDiscardCounts> DiscardCountsBySymbol;
        public object SyncRoot;
        public int RetryCount;
        public int ProcessedCount;
        public long TotalBytes;
        public ConcurrentDictionary<string, string> SymbolAliases;
        public List<string> FailedSymbols;
    }
}
