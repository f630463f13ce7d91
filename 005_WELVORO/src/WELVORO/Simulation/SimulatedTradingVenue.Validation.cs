/*
 * Checks the venue's netting, order and deal data for consistency, stores protobuf messages as
 * Base64 text and parses them back, and shuts the venue down. Each validator throws
 * InvalidDataException at the first rule that fails. Dispose cancels and waits for the connection
 * task, saves state, and only then reports any failure from cancelling or waiting. The two events
 * swap their handler lists without locks.
 */
using Google.Protobuf;
using WELVORO.Core.MarketData;
using Localization;
using System.IO;

namespace WELVORO.Simulation;

public sealed partial class SimulatedTradingVenue : IDisposable
{
    public event EventHandler<DepthSnapshot>? DepthUpdated
    {
        // Each accessor retries a compare-and-swap until no other thread replaced the delegate
        // between the read and the write, so concurrent subscriptions aren't lost; current + value
        // builds a new combined delegate rather than changing the old one.
        add { while (true) { EventHandler<DepthSnapshot>? current = depthSnapshot, updated = current + value; if (System.Threading.Interlocked.CompareExchange(ref depthSnapshot, updated, current) == current) break; } }
        remove { while (true) { EventHandler<DepthSnapshot>? current = depthSnapshot, updated = current - value; if (System.Threading.Interlocked.CompareExchange(ref depthSnapshot, updated, current) == current) break; } }
    }
    public event EventHandler<MarketByOrderSnapshot>? MarketByOrderUpdated
    {
        add { while (true) { EventHandler<MarketByOrderSnapshot>? current = marketByOrderSnapshot, updated = current + value; if (System.Threading.Interlocked.CompareExchange(ref marketByOrderSnapshot, updated, current) == current) break; } }
        remove { while (true) { EventHandler<MarketByOrderSnapshot>? current = marketByOrderSnapshot, updated = current - value; if (System.Threading.Interlocked.CompareExchange(ref marketByOrderSnapshot, updated, current) == current) break; } }
    }
    /// <summary>
    /// On a non-netting account the per-symbol map must be empty. On a netting account the counts
    /// must match and each entry must point to an existing open position of that symbol with
    /// positive volume. Because a position has one symbol, this means each position is listed
    /// exactly once.
    /// </summary>
    private void ValidateNettingState()
    {
        if (!IsNettingAccount)
        {
            if (netPositionIdsBySymbol.Count != 0)
                throw new InvalidDataException(StringTable.StringAt132());
            return;
        }
        if (netPositionIdsBySymbol.Count != positionsById.Count)
            throw new InvalidDataException(StringTable.StringAt133());
        foreach (var (symbolId, positionId) in netPositionIdsBySymbol)
        {
            // When TradeData is null, the symbol comparison is already true, so the check throws
            // before TradeData.Volume is read.
            if (!positionsById.TryGetValue(positionId, out ProtoOAPosition? position)
                || position.TradeData?.SymbolId != symbolId
                || position.PositionStatus != ProtoOAPositionStatus.PositionStatusOpen
                || position.TradeData.Volume <= 0)
                throw new InvalidDataException($"{StringTable.StringAt134()}{symbolId}{StringTable.StringAt103()}{positionId}{StringTable.StringAt91()}");
        }
    }
    /// <summary>
    /// Base64 turns the binary protobuf bytes into text; DecodeMessage reverses it with the
    /// matching parser.
    /// </summary>
    private static string EncodeMessage<TMessage>(TMessage message) where TMessage : class, IMessage<TMessage> => Convert.ToBase64String(message.ToByteArray());
    private static TMessage DecodeMessage<TMessage>(string? encoded, MessageParser<TMessage> parser, string name) where TMessage : class, IMessage<TMessage>
    {
        // Null, empty or whitespace input is reported with the message name instead of being
        // parsed as an empty message.
        if (string.IsNullOrWhiteSpace(encoded))
            throw new InvalidDataException(StringTable.StringAt141() + name + StringTable.StringAt142());
        return parser.ParseFrom(Convert.FromBase64String(encoded));
    }
    private void ValidateOrder(ProtoOAOrder order, bool isPendingOrder)
    {
        ProtoOATradeData? tradeData = order.TradeData;
        // The checks short-circuit from left to right, so tradeData is non-null and its symbol is
        // known before the volume is checked against that symbol.
        bool invalid = order.OrderId <= 0
            || tradeData == null
            || tradeData.SymbolId <= 0
            || !symbolStates.ContainsKey(tradeData.SymbolId)
            || tradeData.TradeSide is not (ProtoOATradeSide.Buy or ProtoOATradeSide.Sell)
            || !IsVolumeValid(tradeData.SymbolId, tradeData.Volume)
            || order.OrderType is not (ProtoOAOrderType.Market or ProtoOAOrderType.Limit or ProtoOAOrderType.Stop or ProtoOAOrderType.StopLimit)
            || order.OrderStatus is not (ProtoOAOrderStatus.OrderStatusAccepted or ProtoOAOrderStatus.OrderStatusFilled or ProtoOAOrderStatus.OrderStatusRejected or ProtoOAOrderStatus.OrderStatusExpired or ProtoOAOrderStatus.OrderStatusCancelled);
        if (invalid)
            throw new InvalidDataException($"{StringTable.StringAt135()}{order.OrderId}{StringTable.StringAt136()}");
        // A pending order must also still be accepted and must not be a market order.
        if (isPendingOrder && (order.OrderStatus != ProtoOAOrderStatus.OrderStatusAccepted || order.OrderType == ProtoOAOrderType.Market))
            throw new InvalidDataException($"{StringTable.StringAt117()}{order.OrderId}{StringTable.StringAt137()}");
    }
    private void ValidateDeal(ProtoOADeal deal)
    {
        // A deal must be fully filled (status Filled and FilledVolume equal to Volume), with
        // positive ids, price and timestamps.
        bool invalid = deal.DealId <= 0
            || deal.OrderId <= 0
            || deal.PositionId <= 0
            || deal.SymbolId <= 0
            || !symbolStates.ContainsKey(deal.SymbolId)
            || deal.TradeSide is not (ProtoOATradeSide.Buy or ProtoOATradeSide.Sell)
            || deal.DealStatus != ProtoOADealStatus.Filled
            || deal.Volume <= 0
            || deal.FilledVolume != deal.Volume
            || !IsVolumeValid(deal.SymbolId, deal.FilledVolume)
            || deal.ExecutionPrice <= 0d
            || deal.ExecutionTimestamp <= 0
            || deal.UtcLastUpdateTimestamp <= 0;
        if (invalid)
            throw new InvalidDataException($"{StringTable.StringAt138()}{deal.DealId}{StringTable.StringAt136()}");
        ProtoOAClosePositionDetail? closeDetail = deal.ClosePositionDetail;
        // A deal without close detail passes with only the checks above.
        if (closeDetail == null)
            return;
        // Every close-detail field must be present, the closed volume must equal the filled
        // volume, money digits must match the venue's, and the balance version must be at least 2.
        bool closeDetailValid = closeDetail.HasEntryPrice
            && closeDetail.EntryPrice > 0d
            && closeDetail.HasClosedVolume
            && closeDetail.ClosedVolume == deal.FilledVolume
            && closeDetail.HasGrossProfit
            && closeDetail.HasCommission
            && closeDetail.HasSwap
            && closeDetail.HasPnlConversionFee
            && closeDetail.HasBalance
            && closeDetail.HasBalanceVersion
            && closeDetail.HasMoneyDigits
            && closeDetail.MoneyDigits == moneyDigits
            && closeDetail.BalanceVersion >= 2;
        if (!closeDetailValid)
            throw new InvalidDataException($"{StringTable.StringAt139()}{deal.DealId}{StringTable.StringAt140()}");
    }
    public void Dispose()
    {
        // Repeated calls return at once.
        if (disposed)
            return;
        disposed = true;
        isStarted = false;
        // The fields are copied to locals and cleared before cancelling, so later code sees no
        // running connection even if cancelling or waiting throws.
        CancellationTokenSource? cancellation = cancellationSource;
        Task? task = connectionTask;
        cancellationSource = null;
        connectionTask = null;
        Exception? error = null;
        if (cancellation != null)
        {
            try
            {
                cancellation.Cancel();
            }
            catch (Exception ex)
            {
                error = ex;
            }
        }
        try
        {
            // Blocks until the connection task ends; a task that ended by cancellation also throws
            // here and is kept as an error.
            task?.GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // If both cancelling and waiting fail, both exceptions are kept in an
            // AggregateException.
            error = error == null ? ex : new AggregateException(error, ex);
        }
        finally
        {
            // The token source is released even when the wait throws.
            cancellation?.Dispose();
        }
        // State is saved after the task has stopped and before any error is rethrown, so a failed
        // shutdown still saves state.
        SaveState();
        if (error != null)
            throw new InvalidOperationException(StringTable.StringAt143(), error);
    }
}
