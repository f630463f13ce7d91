/*
 * Turns one parsed stream message into the matching event for a known symbol: a depth update is
 * applied to that symbol's book, a trade becomes a one-print batch, a closed minute bar becomes a
 * bar event, and any other message that carries bid and ask becomes a spot quote. Depth snapshots
 * are written to a channel that a loop task drains; the task is started on first use under
 * stateLock. The state kept per symbol (last trade id and last bar open time) drops repeated or
 * stale messages. The rest of the file serves account, position and adjustment lookups.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using App.Serialization;
using Resources;

namespace WELVORO.Binance;

public sealed partial class BinanceClient :
    ILiveBrokerAccountValuesSource,
    IDisposable,
    ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerDepthStream,
    ILiveBrokerTradePrintStream,
    ILiveBrokerTimeInForceCapability,
    ILiveBrokerExecutionInventoryAdjustmentSource
{
    internal void HandleStreamMessage(JsonElement root)
    {
        var symbolName = JsonElementExtensions.GetStringProperty(
            root,
            StringTable.ResourceText25(),
            StringTable.ResourceText26());
        // Messages for symbols missing from symbolsByName are dropped before any other field is
        // read.
        if (!symbolsByName.TryGetValue(symbolName, out var metadata))
            return;

        var symbolId = metadata.SymbolId;
        var eventType = JsonElementExtensions.GetStringProperty(
            root,
            StringTable.ResourceText27(),
            StringTable.ResourceText26());

        // Depth branch. GetProperty throws if either level array is missing, so a malformed update
        // escapes this method instead of being skipped.
        if (eventType == StringTable.ResourceText28())
        {
            if (!depthBooks.TryGetValue(symbolId, out var book))
                return;

            var update = new OrderBookUpdate(
                JsonElementExtensions.GetInt64Property(root, StringTable.ResourceText29(), 0L),
                JsonElementExtensions.GetInt64Property(root, StringTable.ResourceText30(), 0L),
                JsonElementExtensions.GetInt64Property(root, StringTable.ResourceText31(), 0L),
                ParseLevels(root.GetProperty(StringTable.ResourceText32())),
                ParseLevels(root.GetProperty(StringTable.ResourceText33())));

            // This is read before ApplyUpdate, so it reflects the book's state before this update.
            var hadSnapshot = book.Snapshot is not null;
            if (!book.ApplyUpdate(update))
            {
                // A rejected update raises a fault only when the book already had a snapshot. The
                // stream is started again in both cases.
                if (hadSnapshot)
                {
                    Interlocked.Increment(ref lastMessageTicks);
                    marketDataFaultHandler?.Invoke(this, new LiveBrokerMarketDataFault
                    {
                        Code = StringTable.ResourceText34(),
                        Description = StringTable.ResourceText35() + metadata.Symbol + StringTable.ResourceText36(),
                        OccurredAtUtc = clock()
                    });
                }

                // The returned task is discarded, so this method does not wait for the new stream
                // and never sees its errors.
                _ = StartSymbolStreamAsync(symbolId);
                return;
            }

            var snapshot = book.Snapshot;
            // An accepted update can still leave the book without a snapshot, and then nothing is
            // queued.
            if (snapshot is null)
                return;

            EnqueueDepthSnapshot(snapshot);
            return;
        }

        if (eventType == StringTable.ResourceText22())
        {
            var tradeId = JsonElementExtensions.GetInt64Property(root, StringTable.ResourceText37(), 0L);
            // An id equal to or below the last one seen is dropped. For example, with 7 recorded,
            // ids 7 and 5 are ignored and 8 goes through.
            if (lastTradeIdBySymbol.TryGetValue(symbolId, out var lastTradeId) && tradeId <= lastTradeId)
                return;

            var (size, sizeScale) = BinanceVolumeEncoding.Encode(
                JsonElementExtensions.GetDecimalProperty(root, StringTable.ResourceText38(), decimal.Zero));
            lastTradeIdBySymbol[symbolId] = tradeId;

            var print = new TradePrint
            {
                SymbolId = symbolId,
                TimestampUnixMilliseconds = JsonElementExtensions.GetInt64Property(root, StringTable.ResourceText39(), 0L),
                Price = JsonElementExtensions.GetDecimalProperty(root, StringTable.ResourceText40(), decimal.Zero),
                Size = size,
                SizeScale = sizeScale,
                Aggressor = JsonElementExtensions.GetBooleanProperty(root, StringTable.ResourceText41(), false)
                    ? TradeAggressor.Sell
                    : TradeAggressor.Buy,
                TradeId = tradeId.ToString()
            };
            tradePrintsReceived?.Invoke(this, new TradePrintBatch(
                symbolId,
                new[] { print }));
            return;
        }

        if (eventType == StringTable.ResourceText42())
        {
            var minuteBar = root.GetProperty(StringTable.ResourceText43());
            // Only bars whose flag is true are sent on; a missing flag counts as false, so the bar
            // is dropped.
            if (!JsonElementExtensions.GetBooleanProperty(minuteBar, StringTable.ResourceText44(), false))
                return;

            var openTime = JsonElementExtensions.GetInt64Property(minuteBar, StringTable.ResourceText37(), 0L);
            // clientOrderMap holds the last delivered open time per symbol. The first bar for a
            // symbol skips both checks below.
            if (clientOrderMap.TryGetValue(symbolId, out var lastOpenTime))
            {
                if (openTime <= lastOpenTime)
                    return;

                // A jump of more than one minute raises a fault, but the bar is still delivered.
                // For example, last 0 and next 120000 gives a gap fault.
                if (openTime > lastOpenTime + 60000L)
                {
                    marketDataFaultHandler?.Invoke(this, new LiveBrokerMarketDataFault
                    {
                        Code = StringTable.ResourceText45(),
                        Description = StringTable.ResourceText46(),
                        OccurredAtUtc = clock()
                    });
                }
            }

            var (volume, volumeScale) = BinanceVolumeEncoding.Encode(
                JsonElementExtensions.GetDecimalProperty(minuteBar, StringTable.ResourceText47(), decimal.Zero));
            clientOrderMap[symbolId] = openTime;

            minuteBarHandler?.Invoke(this, new LiveBrokerMinuteBar
            {
                SymbolId = symbolId,
                TimestampUnixMilliseconds = JsonElementExtensions.GetInt64Property(minuteBar, StringTable.ResourceText37(), 0L),
                Open = JsonElementExtensions.GetDecimalProperty(minuteBar, StringTable.ResourceText48(), decimal.Zero),
                High = JsonElementExtensions.GetDecimalProperty(minuteBar, StringTable.ResourceText49(), decimal.Zero),
                Low = JsonElementExtensions.GetDecimalProperty(minuteBar, StringTable.ResourceText50(), decimal.Zero),
                Close = JsonElementExtensions.GetDecimalProperty(minuteBar, StringTable.ResourceText51(), decimal.Zero),
                Volume = volume,
                VolumeScale = volumeScale
            });
            return;
        }

        // Fallback branch: bid must be a JSON string. Ask only has to exist; its kind is not
        // checked.
        if (!root.TryGetProperty(StringTable.ResourceText32(), out var bid) ||
            bid.ValueKind != JsonValueKind.String)
            return;

        if (!root.TryGetProperty(StringTable.ResourceText33(), out var ask))
            return;

        // Prices are scaled by a factor taken from the number of decimal places in the symbol's
        // tick size. The ulong cast drops any fraction left after scaling.
        var priceScale = PowerOfTen(CountDecimalPlaces(metadata.TickSize));
        spotEventHandler?.Invoke(this, new ProtoOASpotEvent
        {
            SymbolId = symbolId,
            Bid = (ulong)(JsonElementExtensions.ParseDecimal(bid) * priceScale),
            Ask = (ulong)(JsonElementExtensions.ParseDecimal(ask) * priceScale),
            Timestamp = JsonElementExtensions.GetInt64Property(
                root,
                StringTable.ResourceText31(),
                new DateTimeOffset(clock()).ToUnixTimeMilliseconds())
        });
    }

    internal void EnqueueDepthSnapshot(DepthSnapshot snapshot)
    {
        // stateLock is shared with CompleteDepthChannel, so a write here cannot interleave with
        // completion of the channel.
        lock (stateLock)
        {
            if (isClosed)
                return;

            // The drain loop starts lazily on the first snapshot and only once, because the null
            // check and the assignment happen under the lock.
            if (marketLoopTask is null)
                marketLoopTask = Task.Run(RunDepthLoopAsync);

            // A failed write throws instead of dropping the snapshot silently.
            if (!depthChannel.Writer.TryWrite((
                    snapshot,
                    Interlocked.Read(ref lastMessageTicks))))
                throw new InvalidDataException(StringTable.ResourceText52());
        }
    }

    private void CompleteDepthChannel()
    {
        lock (stateLock)
            depthChannel.Writer.TryComplete();
    }

    private static (decimal Price, decimal Quantity)[] ParseLevels(
        JsonElement element)
    {
        // Each level is an array whose elements 0 and 1 are parsed as price and quantity. An empty
        // array yields no levels.
        return [.. element.EnumerateArray().Select(
            level => (JsonElementExtensions.ParseDecimal(level[0]), JsonElementExtensions.ParseDecimal(level[1])))];
    }

    private void EnsureReady()
    {
        if (isStarted && faultRaised)
            return;

        throw new InvalidOperationException(StringTable.ResourceText53());
    }

    public bool TryGetExecutionInventoryAdjustment(
        long dealId,
        [NotNullWhen(true)] out LiveBrokerExecutionInventoryAdjustment? adjustment)
    {
        // The dictionary is read under adjustmentLock, so lookups do not race with writers that
        // hold the same lock.
        lock (adjustmentLock)
            return adjustmentsByDealId.TryGetValue(dealId, out adjustment);
    }

    /// <summary>
    /// The configured currency is trimmed and upper-cased; for example, " usdt " returns "USDT".
    /// The task is already completed, and the token is not used.
    /// </summary>
    public Task<string> GetAccountCurrencyAsync(
        CancellationToken cancellationToken = default) =>
        Task.FromResult(apiConfiguration.AccountCurrency.Trim().ToUpperInvariant());

    /// <summary>
    /// The position id is the symbol id, so each symbol maps to one position. Quantity above zero
    /// gives Open, while zero or below gives Closed. The side is always Buy.
    /// </summary>
    private ProtoOAPosition BuildPosition(
        BinanceSymbol metadata,
        decimal quantity,
        decimal averageEntryPrice,
        long lastUpdateTimestamp) =>
        new()
        {
            PositionId = metadata.SymbolId,
            PositionStatus = quantity > 0m
                ? ProtoOAPositionStatus.PositionStatusOpen
                : ProtoOAPositionStatus.PositionStatusClosed,
            Price = (double)averageEntryPrice,
            UtcLastUpdateTimestamp = lastUpdateTimestamp,
            TradeData = new ProtoOATradeData
            {
                SymbolId = metadata.SymbolId,
                TradeSide = ProtoOATradeSide.Buy,
                Volume = CryptoQuantityEncoding.Encode(quantity)
            }
        };
}
