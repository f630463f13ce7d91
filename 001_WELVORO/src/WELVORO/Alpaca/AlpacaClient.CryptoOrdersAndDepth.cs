/*
 * Handles crypto trade-print subscriptions, crypto symbol normalization and order-book depth for
 * the Alpaca client. Subscribe and unsubscribe keep a per-symbol count in OrderSymbolIds under
 * streamGate. A stream message goes out only on a symbol's first subscriber, or when the whole
 * count map empties; a failed send requests a stream reconnect. Incoming depth messages are parsed
 * into price levels, merged into a per-symbol DepthBook under depthLock, and stored as a
 * DepthSnapshot capped at 100 grouped prices per side with a rising sequence. GetDepthSnapshot
 * trims that stored snapshot to the largest level count subscribed.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using WELVORO.Core.Events;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Engine.Native;
using OpenAPI.Net;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient :
    ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    IDisposable,
    ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerLatestQuoteSource,
    ILiveBrokerCapabilityGate,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy
{
    /// <summary>
    /// Throws only in crypto mode, when the symbol lacks a case-insensitive "/USD" ending; in
    /// equity mode every symbol passes. For example, "eth/usd" passes and "ETH/BTC" throws.
    /// </summary>
    private void ValidateCryptoSymbol(string symbol)
    {
        if (UseCrypto && !symbol.EndsWith("/USD", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException(
                $"Crypto symbol '{symbol}' is not supported by this client.");
        }
    }

    /// <summary>
    /// Forwards every argument, plus the dispatch barrier that BrokerSubmissionGuard.RunAsync
    /// supplies, to the overload that takes a barrier, with markExitOrder set to false.
    /// </summary>
    public Task<ProtoOAExecutionEvent> PlaceCryptoOrderAsync(
        long symbolId,
        ProtoOAOrderType orderType,
        ProtoOATradeSide side,
        long volume,
        string timeInForce = "gtc",
        double? limitPrice = null,
        double? stopPrice = null,
        string? label = null,
        string? comment = null,
        CancellationToken cancellationToken = default) =>
        BrokerSubmissionGuard.RunAsync(
            dispatchBarrier => PlaceCryptoOrderAsync(
                symbolId,
                orderType,
                side,
                volume,
                timeInForce,
                limitPrice,
                stopPrice,
                label,
                comment,
                dispatchBarrier,
                cancellationToken),
            markExitOrder: false);

    /// <summary>
    /// Trims and upper-cases first. Symbols that already contain a slash, or whose asset class is
    /// not "crypto" (null included), are returned after that step alone. Otherwise the first
    /// matching suffix splits the pair, so "solusdc" becomes "SOL/USDC".
    /// </summary>
    private static string NormalizeSymbol(string value, string? assetClass = null)
    {
        var normalized = value.Trim().ToUpperInvariant();
        if (normalized.Contains('/') ||
            !string.Equals(assetClass, "crypto", StringComparison.OrdinalIgnoreCase))
        {
            return normalized;
        }

        var suffixes = new[] { "USDT", "USDC", "USD", "BTC", "ETH" };
        foreach (var suffix in suffixes)
        {
            // The length test needs at least one base character, so a bare "USD" matches no suffix
            // and falls through to the exception.
            if (normalized.Length > suffix.Length &&
                normalized.EndsWith(suffix, StringComparison.Ordinal))
            {
                return normalized[..^suffix.Length] + "/" + suffix;
            }
        }

        throw new AlpacaApiException(
            $"Cannot locate a known quote-currency suffix in symbol '{value}'.");
    }

    /// <summary>
    /// True when crypto mode and the slash agree: "BTC/USD" counts in crypto mode, and a slash-free
    /// ticker counts in equity mode.
    /// </summary>
    private bool IsCryptoSymbol(string symbol) =>
        UseCrypto == symbol.Contains('/');

    private string SerializeRequest(
        string action,
        string[] trades,
        string[] quotes)
    {
        var message = new Dictionary<string, object?>
        {
            ["action"] = action,
            ["trades"] = trades,
            ["quotes"] = quotes
        };
        // The crypto branch reassigns both keys, with quotes taking the trades array. The callers
        // here pass the same one-symbol array for both, so the JSON comes out the same either way.
        if (UseCrypto)
        {
            message["trades"] = trades;
            message["quotes"] = trades;
        }

        return JsonSerializer.Serialize(message);
    }

    public async Task SubscribeTradePrintsAsync(
        long symbolId,
        CancellationToken cancellationToken = default)
    {
        // Unknown crypto ids fail before the gate is taken, so no count is touched.
        if (UseCrypto &&
            !symbolEntries.ContainsKey(symbolId))
        {
            throw new ArgumentException(
                $"Crypto stream trade prints for symbol {symbolId.ToString(CultureInfo.InvariantCulture)} require a declared crypto contract before subscription.",
                nameof(symbolId));
        }
        bool shouldUpdateServer;
        string symbol;
        await streamGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            symbol = GetRequiredSymbolLocked(symbolId);
            ValidateCryptoSymbol(symbol);
            // Starts the count at 1 or increments it with overflow checking. Only the step to 1
            // leads to a server subscribe.
            var subscribers = OrderSymbolIds.AddOrUpdate(
                symbolId,
                1,
                static (_, current) => checked(current + 1));
            // With no live streamConnection the count still rises, but no message is sent.
            shouldUpdateServer = subscribers == 1 && streamConnection is not null;
            if (shouldUpdateServer)
            {
                // The generation bump and the disposal of transient price sequences happen inside
                // the gate, before the subscribe message is sent.
                ++MarketDataValidationGeneration;
                DisposeTransientPriceSequences();
            }
        }
        finally
        {
            streamGate.Release();
        }

        if (!shouldUpdateServer)
        {
            return;
        }

        try
        {
            if (UseCrypto)
            {
                await SendStreamMessageAsync(
                    SerializeRequest(
                        action: "subscribe",
                        trades: [symbol],
                        quotes: [symbol]),
                    cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await SendStreamMessageAsync(
                    $$"""{"action":"subscribe","trades":["{{symbol}}"],"quotes":["{{symbol}}"]}""",
                    cancellationToken).ConfigureAwait(false);
            }
        }
        catch
        {
            // The rollback waits with CancellationToken.None, so a cancelled token cannot skip
            // undoing the count. The reconnect is then requested and the original exception
            // rethrown.
            await streamGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                DecrementSubscription(symbolId);
            }
            finally
            {
                streamGate.Release();
            }

            RequestStreamReconnect();
            throw;
        }
    }

    public async Task UnsubscribeTradePrintsAsync(
        long symbolId,
        CancellationToken cancellationToken = default)
    {
        bool shouldUpdateServer;
        string symbol;
        await streamGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            symbol = GetRequiredSymbolLocked(symbolId);
            // An id with no count leaves the map unchanged but still reaches the emptiness check
            // below.
            if (OrderSymbolIds.TryGetValue(symbolId, out var current))
            {
                if (current <= 1)
                {
                    OrderSymbolIds.TryRemove(symbolId, out _);
                    // Removing a symbol's last subscriber resets only that symbol's price
                    // sequences.
                    ResetPriceSequencesLocked(new HashSet<long> { symbolId });
                }
                else
                {
                    OrderSymbolIds[symbolId] = current - 1;
                }
            }

            // The server unsubscribe is sent only once the whole map is empty. With A at 1 and B
            // at 2, unsubscribing A removes A locally and sends nothing.
            shouldUpdateServer = OrderSymbolIds.IsEmpty && streamConnection is not null;
            if (OrderSymbolIds.IsEmpty)
            {
                // Runs even without a connection, clearing every depth book and price sequence.
                ClearDepthBooksLocked();
                ClearPriceSequencesLocked();
            }
        }
        finally
        {
            streamGate.Release();
        }

        if (shouldUpdateServer)
        {
            try
            {
                if (UseCrypto)
                {
                    await SendStreamMessageAsync(
                        SerializeRequest(
                            action: "unsubscribe",
                            trades: [symbol],
                            quotes: [symbol]),
                        cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await SendStreamMessageAsync(
                        $$"""{"action":"unsubscribe","trades":["{{symbol}}"],"quotes":["{{symbol}}"]}""",
                        cancellationToken).ConfigureAwait(false);
                }
            }
            catch
            {
                // The local count stays decremented here; only a reconnect is requested before
                // rethrowing.
                RequestStreamReconnect();
                throw;
            }
        }
    }

    /// <summary>
    /// The caller holds streamGate. A missing entry or a count of 1 or less is removed; otherwise
    /// the count drops by one.
    /// </summary>
    private void DecrementSubscription(long symbolId)
    {
        if (!OrderSymbolIds.TryGetValue(symbolId, out var current) || current <= 1)
        {
            OrderSymbolIds.TryRemove(symbolId, out _);
            return;
        }

        OrderSymbolIds[symbolId] = current - 1;
    }

    /// <summary>
    /// Throws once disposed. Returns null while isAuthenticating is false, after a fault, or when
    /// the symbol lacks either a depth subscription or a stored snapshot.
    /// </summary>
    public DepthSnapshot? GetDepthSnapshot(long symbolId)
    {
        ObjectDisposedException.ThrowIf(
            isDisposed,
            this);

        lock (depthLock)
        {
            if (!isAuthenticating)
            {
                return null;
            }

            if (faultException is not null)
            {
                return null;
            }

            if (!depthSubscriptions.TryGetValue(symbolId, out var levels) ||
                !depthSnapshots.TryGetValue(symbolId, out var anchor))
            {
                return null;
            }

            var maxLevels = levels.Max();
            // Copies the stored record with new trimmed arrays, leaving the stored snapshot
            // intact. With subscribed levels {5, 20}, a 100-level bid side yields 20 bids, while 3
            // asks stay 3.
            return anchor with
            {
                Bids = anchor.Bids.Take(Math.Min(maxLevels, anchor.Bids.Count)).ToArray(),
                Asks = anchor.Asks.Take(Math.Min(maxLevels, anchor.Asks.Count)).ToArray()
            };
        }

    }

    /// <summary>
    /// Throws when disposed, when the client is in equity mode, or when isConnected is false.
    /// </summary>
    private void EnsureReady()
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);
        if (!UseCrypto)
        {
            throw new NotSupportedException(
                "This Alpaca client is configured for equities.");
        }

        if (!isConnected)
        {
            throw new InvalidOperationException(
                "The reserved crypto REST fallback has not been activated by a promotion proof.");
        }
    }

    private void ApplyDepthUpdate(JsonElement message)
    {
        // The symbol comes from "S" or "T" and is matched upper-cased; unknown symbols are dropped
        // silently.
        var symbol = GetRequiredMessageString(message, "S", "T").Trim().ToUpperInvariant();
        if (!symbolIds.TryGetValue(symbol, out var symbolId))
        {
            return;
        }

        if (!depthSubscriptions.ContainsKey(symbolId) &&
            !OrderSymbolIds.ContainsKey(symbolId) &&
            !SymbolNamesById.ContainsKey(symbolId))
        {
            return;
        }

        var timestamp = ParseTimestampMillis(message, "t");
        // Only a JSON true counts as a reset. A present "r" that is not a boolean throws below.
        var isReset = message.TryGetProperty("r", out var reset) &&
                      reset.ValueKind == JsonValueKind.True;
        if (message.TryGetProperty("r", out reset) &&
            reset.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new global::Orders.WebSocketException(
                "The order book reset flag is not a boolean.");
        }

        // Both sides are parsed before the lock, so a malformed level aborts before any book
        // changes.
        var bids = ParseLevels(message, "b");
        var asks = ParseLevels(message, "a");
        DepthSnapshot snapshot;
        lock (depthLock)
        {
            if (!depthBooks.TryGetValue(symbolId, out var book))
            {
                // A symbol's first book must start with a reset message, which creates the book.
                if (!isReset)
                {
                    throw new global::Orders.WebSocketException(
                        $"Order book update for {symbol} arrived before its snapshot.");
                }

                book = new DepthBook();
                depthBooks[symbolId] = book;
            }

            // Equal timestamps are accepted; only strictly older updates throw.
            if (timestamp < book.Timestamp)
            {
                throw new global::Orders.WebSocketException(
                    $"Order book update for {symbol} is older than the current book.");
            }

            if (isReset)
            {
                book.Bids.Clear();
                book.Asks.Clear();
            }

            ApplyDepthLevels(book.Bids, bids);
            ApplyDepthLevels(book.Asks, asks);
            // The 100000-level limit is checked after the levels are merged into the book.
            if (book.Bids.Count > 100000 || book.Asks.Count > 100000)
            {
                throw new global::Orders.WebSocketException(
                    "The order book exceeded the level limit.");
            }

            book.Timestamp = timestamp;
            // aliasIds holds a per-symbol counter, so a symbol's first update gets sequence 1;
            // overflow throws.
            var sequence = checked(aliasIds.GetValueOrDefault(symbolId) + 1L);
            aliasIds[symbolId] = sequence;
            snapshot = new DepthSnapshot
            {
                SymbolId = symbolId,
                TimestampUnixMilliseconds = timestamp,
                Bids = GroupLevels(book.Bids.Reverse(), 100),
                Asks = GroupLevels(book.Asks, 100),
                Sequence = sequence,
                SizeScale = 1_000_000_000L
            };
            depthSnapshots[symbolId] = snapshot;
        }

        // Snapshots are stored for every tracked symbol, but only depth subscribers get them
        // published and a flush scheduled, outside the lock.
        if (depthSubscriptions.ContainsKey(symbolId))
        {
            latestDepthBySymbol[symbolId] = snapshot;
            ScheduleDepthFlush();
        }
    }

    private static List<KeyValuePair<decimal, long>> ParseLevels(
        JsonElement message,
        string property)
    {
        // The field must be an array of at most 100000 entries. Each level needs a positive "p"
        // and an "s" size.
        if (!message.TryGetProperty(property, out var levels) ||
            levels.ValueKind != JsonValueKind.Array)
        {
            throw new global::Orders.WebSocketException(
                $"The order book field '{property}' is missing or not an array.");
        }

        if (levels.GetArrayLength() > 100000)
        {
            throw new global::Orders.WebSocketException(
                "The order book message has too many levels.");
        }

        var result = new List<KeyValuePair<decimal, long>>(levels.GetArrayLength());
        var seenPrices = new HashSet<decimal>();
        foreach (var level in levels.EnumerateArray())
        {
            var price = GetPositiveDecimalNumber(level, "p", "order book level");
            // A price must stay positive after MarketDepthPrice.Normalize and must not repeat. The
            // duplicate test uses decimal equality, so 1.0 and 1.00 clash.
            if (MarketDepthPrice.Normalize(price) <= decimal.Zero || !seenPrices.Add(price))
            {
                throw new global::Orders.WebSocketException(
                    "The order book level price is not positive or is repeated.");
            }

            var size = ToScaledInt64(GetDecimal(level, "s", "order book level"));
            result.Add(new KeyValuePair<decimal, long>(price, size));
        }

        return result;
    }

    private static WELVORO.Core.MarketData.DepthLevel[] GroupLevels(
        IEnumerable<KeyValuePair<decimal, long>> levels,
        int maxLevels)
    {
        // GroupBy keeps first-seen price order and sums the sizes, so (10,5),(10,3),(11,2) becomes
        // [(10,8),(11,2)] before the first maxLevels groups are taken.
        return levels
            .GroupBy(static level => level.Key)
            .Take(maxLevels)
            .Select(static group => new WELVORO.Core.MarketData.DepthLevel(
                group.Key,
                group.Sum(static level => level.Value)))
            .ToArray();
    }
}
