/*
 * Small holder classes, each keeping one or two values in public fields and exposing one
 * single-argument method that returns a key, a flag, a mapped value or a task, so the method fits
 * predicate, selector or loader use. The fields must be set before the method is called. An async
 * iterator streams stored quotes for a symbol as pairs of Unix millisecond time and one price
 * side.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using App.Memory;

namespace WELVORO.Simulation;

public sealed partial class SimulatedTradingVenue
{
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Null yields false, and so does zero; only values strictly above zero pass.
        /// </summary>
        internal bool HasPositiveValue(long? value)
        {
            if (value.HasValue)
                return value.Value > 0L;
            return false;
        }

        /// <summary>
        /// Reading Value on a null nullable throws InvalidOperationException, so check HasValue or
        /// use HasPositiveValue first.
        /// </summary>
        internal long GetValue(long? value) => value.Value;

        internal bool HasSymbol(SimulatedSymbol symbol) => symbol != null;

        internal bool HasSymbolReference(SimulatedSymbol symbol) => symbol != null;

        internal long GetOrderId(ProtoOAOrder order) => order.OrderId;

        internal long GetDealPositionId(ProtoOADeal deal) => deal.PositionId;

        internal long GetDealId(ProtoOADeal deal) => deal.DealId;

        internal long GetSymbolId(SimulatedSymbol symbol) => symbol.SymbolId;

        /// <summary>
        /// Copies only the id and name into a new state object.
        /// </summary>
        internal SimulationSymbolState ToSymbolState(SimulatedSymbol symbol) =>
            new SimulationSymbolState { SymbolId = symbol.SymbolId, SymbolName = symbol.SymbolName };

        internal long Identity(long value) => value;

        internal long GetOrderIdOfOrder(ProtoOAOrder order) => order.OrderId;

        internal long GetPositionId2(ProtoOAPosition position) => position.PositionId;

        internal long GetOrderIdValue(ProtoOAOrder order) => order.OrderId;

        internal long GetDealIdValue(ProtoOADeal deal) => deal.DealId;
    }

    private sealed class OrderIdMatcher
    {
        public ProtoOAOrder Order;

        /// <summary>
        /// Matches by order id alone, against the order set in the Order field.
        /// </summary>
        internal bool MatchesOrderId(ProtoOAOrder order) => order.OrderId == Order.OrderId;
    }

    private sealed class DayLoader
    {
        public SimulationOrderFlowEngine Engine;
        public DateOnly Day;

        internal SimulationOrderFlowDay LoadDay() => Engine.GetDay(Day);
    }

    private sealed class ConnectionLoop
    {
        public SimulatedTradingVenue Venue;
        public CancellationToken Token;

        internal Task RunAsync() => Venue.RunSessionAsync(Token);
    }

    private sealed class OrderHistoryFilter
    {
        public long From;
        public long To;

        /// <summary>
        /// Both bounds are inclusive: with From 100 and To 200, timestamps 100 and 200 pass and 201
        /// fails.
        /// </summary>
        internal bool IsInRange(ProtoOAOrder order)
        {
            if (order.UtcLastUpdateTimestamp >= From)
                return order.UtcLastUpdateTimestamp <= To;
            return false;
        }
    }

    private sealed class DealHistoryFilter
    {
        public long From;
        public long To;

        internal bool IsInRange(ProtoOADeal deal)
        {
            if (deal.ExecutionTimestamp >= From)
                return deal.ExecutionTimestamp <= To;
            return false;
        }
    }

    private sealed class OrderFillFilter
    {
        public long OrderId;

        /// <summary>
        /// True only when the event carries an order, its id equals OrderId, and the type is
        /// OrderFilled; events with no order give false.
        /// </summary>
        internal bool IsFillOfOrder(ProtoOAExecutionEvent executionEvent)
        {
            var order = executionEvent.Order;
            var matches = order != null && order.OrderId == OrderId;
            if (matches)
                return executionEvent.ExecutionType == ProtoOAExecutionType.OrderFilled;
            return false;
        }
    }

    /// <summary>
    /// Converts the millisecond bounds to UTC times for the calendar, then converts each quote time
    /// back to milliseconds; any quote type other than Ask yields the bid value.
    /// </summary>
    private async IAsyncEnumerable<(long, long)> StreamQuotesAsync(
        long symbolId,
        long fromMs,
        long toMs,
        [EnumeratorCancellation] CancellationToken token,
        ProtoOAQuoteType quoteType)
    {
        ThrowIfDisposed();
        var symbol = GetSeries(symbolId);
        var start = DateTimeOffset.FromUnixTimeMilliseconds(fromMs).UtcDateTime;
        var end = DateTimeOffset.FromUnixTimeMilliseconds(toMs).UtcDateTime;
        await foreach (var quote in calendar.StreamQuotes(symbol, start, end, token).ConfigureAwait(false))
        {
            // Checking on each item stops the stream between quotes even if the source does not
            // observe the token.
            token.ThrowIfCancellationRequested();
            yield return (
                new DateTimeOffset(quote.TimestampUtc).ToUnixTimeMilliseconds(),
                quoteType == ProtoOAQuoteType.Ask ? quote.AskRelative : quote.BidRelative);
        }
    }
}
