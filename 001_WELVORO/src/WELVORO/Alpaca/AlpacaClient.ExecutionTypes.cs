/*
 * Defines three immutable value types nested in the Alpaca client that carry execution and
 * position data: a filled deal, a change in a symbol's net quantity with its position snapshot and
 * optional prior quantity, and an execution event kept in a buffer with its raw JSON payload,
 * implied prior and resulting quantities and the time it was buffered. Each type gets
 * field-by-field value equality, a hash built from the same fields in the same order, a ToString
 * that prints a fixed label then "Name = value" pairs, and a positional Deconstruct. The == and !=
 * operators and Equals(object) all route through the typed Equals, so every comparison path gives
 * the same answer.
 */
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using Orders;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace WELVORO.Alpaca;

/// <summary>
/// Client for Alpaca's public and trading HTTP + WebSocket APIs.
/// </summary>
public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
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
    private readonly partial struct DealExecution : IEquatable<DealExecution>
    {
        /// <inheritdoc />
        public override string ToString()
        {
            // The printed label is "PositionReductionFilled", not the struct's name, so log
            // searches must use that text.
            StringBuilder builder = new StringBuilder();
            { builder.Append("PositionReductionFilled"); builder.Append(" { "); AppendFields(builder); builder.Append(" }"); }
            return builder.ToString();
        }

        /// <summary>
        /// Always returns true; this ToString ignores the result and closes with " }", which gives
        /// the same shape as the other two types, e.g. "PositionReductionFilled { DealId = 1,
        /// OrderId = 2, ..., ExecutionTimestamp = 7 }".
        /// </summary>
        private bool AppendFields(StringBuilder builder)
        {
            builder.Append("DealId"); builder.Append(" = "); builder.Append(DealId.ToString()); builder.Append(", ");
            builder.Append("OrderId"); builder.Append(" = "); builder.Append(OrderId.ToString()); builder.Append(", ");
            builder.Append("SymbolId"); builder.Append(" = "); builder.Append(SymbolId.ToString()); builder.Append(", ");
            builder.Append("TradeSide"); builder.Append(" = "); builder.Append(TradeSide.ToString()); builder.Append(", ");
            builder.Append("FilledVolume"); builder.Append(" = "); builder.Append(FilledVolume.ToString()); builder.Append(", ");
            builder.Append("ExecutionPrice"); builder.Append(" = "); builder.Append(ExecutionPrice.ToString()); builder.Append(", ");
            builder.Append("ExecutionTimestamp"); builder.Append(" = "); builder.Append(ExecutionTimestamp.ToString());
            return true;
        }

        /// <summary>
        /// Defined as the negation of == so the two operators can never disagree.
        /// </summary>
        public static bool operator !=(DealExecution left, DealExecution right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Delegates to the typed Equals, avoiding the boxing that Equals(object) would cause.
        /// </summary>
        public static bool operator ==(DealExecution left, DealExecution right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Each step multiplies the running hash by the same constant before adding the next
            // field, so position matters: swapping the dealId and orderId values generally gives a
            // different hash. Fields and order must stay in step with Equals, or equal values
            // could land in different hash buckets.
            return (((((EqualityComparer<long>.Default.GetHashCode(dealId) * -1521134295
                + EqualityComparer<long>.Default.GetHashCode(orderId)) * -1521134295
                + EqualityComparer<long>.Default.GetHashCode(symbolId)) * -1521134295
                + EqualityComparer<ProtoOATradeSide>.Default.GetHashCode(tradeSide)) * -1521134295
                + EqualityComparer<long>.Default.GetHashCode(filledVolume)) * -1521134295
                + EqualityComparer<double>.Default.GetHashCode(executionPrice)) * -1521134295
                + EqualityComparer<long>.Default.GetHashCode(executionTimestamp);
        }

        /// <summary>
        /// A null argument or a boxed value of any other type fails the pattern test and returns
        /// false.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is DealExecution other && Equals(other);
        }

        public bool Equals(DealExecution other)
        {
            // The double comparer uses double.Equals, so two NaN prices compare equal here, unlike
            // with the == operator on doubles; this keeps Equals consistent for use as a
            // dictionary key.
            return EqualityComparer<long>.Default.Equals(dealId, other.dealId)
                && EqualityComparer<long>.Default.Equals(orderId, other.orderId)
                && EqualityComparer<long>.Default.Equals(symbolId, other.symbolId)
                && EqualityComparer<ProtoOATradeSide>.Default.Equals(tradeSide, other.tradeSide)
                && EqualityComparer<long>.Default.Equals(filledVolume, other.filledVolume)
                && EqualityComparer<double>.Default.Equals(executionPrice, other.executionPrice)
                && EqualityComparer<long>.Default.Equals(executionTimestamp, other.executionTimestamp);
        }

        /// <summary>
        /// The out parameters follow the same order as ToString, so positional deconstruction such
        /// as "var (deal, order, symbol, side, volume, price, time) = execution" reads the fields
        /// left to right.
        /// </summary>
        public void Deconstruct(out long deal, out long order, out long symbol, out ProtoOATradeSide side, out long volume, out double price, out long timestamp)
        {
            deal = DealId;
            order = OrderId;
            symbol = SymbolId;
            side = TradeSide;
            volume = FilledVolume;
            price = ExecutionPrice;
            timestamp = ExecutionTimestamp;
        }
    }

    /// <summary>
    /// Records a symbol's net quantity together with the position snapshot it came from; the label
    /// printed by ToString is "AlpacaPositionPhysicalObservation".
    /// </summary>
    private readonly struct PositionChange : IEquatable<PositionChange>
    {
        private readonly long symbolId;
        private readonly decimal netQuantity;
        private readonly PositionSnapshot state;
        /// <summary>
        /// Null means no prior quantity was supplied, which is distinct from a prior quantity of
        /// zero in both equality and hashing.
        /// </summary>
        private readonly decimal? beforeQuantity;

        /// <summary>
        /// BeforeQuantity defaults to null, so three-argument calls produce a change with no
        /// recorded prior quantity.
        /// </summary>
        public PositionChange(long SymbolId, decimal NetQuantity, PositionSnapshot State, decimal? BeforeQuantity = default)
        {
            symbolId = SymbolId;
            netQuantity = NetQuantity;
            state = State;
            beforeQuantity = BeforeQuantity;
        }

        /// <summary>
        /// The init accessors let a "with" expression copy the struct and replace single fields,
        /// e.g. change with { NetQuantity = 0m }, while the value itself stays read-only.
        /// </summary>
        public long SymbolId
        {
            get { return symbolId; }
            init { symbolId = value; }
        }

        public decimal NetQuantity
        {
            get { return netQuantity; }
            init { netQuantity = value; }
        }

        public PositionSnapshot State
        {
            get { return state; }
            init { state = value; }
        }

        public decimal? BeforeQuantity
        {
            get { return beforeQuantity; }
            init { beforeQuantity = value; }
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // The output always ends in " }" because AppendFields returns true and the space is
            // added before the closing brace.
            StringBuilder builder = new StringBuilder();
            { builder.Append("AlpacaPositionPhysicalObservation"); builder.Append(" { "); if (AppendFields(builder)) builder.Append(' '); builder.Append('}'); }
            return builder.ToString();
        }

        private bool AppendFields(StringBuilder builder)
        {
            builder.Append("SymbolId"); builder.Append(" = "); builder.Append(SymbolId.ToString()); builder.Append(", ");
            builder.Append("NetQuantity"); builder.Append(" = "); builder.Append(NetQuantity.ToString()); builder.Append(", ");
            builder.Append("State"); builder.Append(" = "); builder.Append(State.ToString()); builder.Append(", ");
            // A null BeforeQuantity prints as nothing, giving "BeforeQuantity = " with an empty
            // value.
            builder.Append("BeforeQuantity"); builder.Append(" = "); builder.Append(BeforeQuantity.ToString());
            return true;
        }

        public static bool operator !=(PositionChange left, PositionChange right)
        {
            return !(left == right);
        }

        public static bool operator ==(PositionChange left, PositionChange right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // decimal hashing ignores trailing zeros, so NetQuantity 1.0m and 1.00m hash alike,
            // matching Equals, which treats them as equal even though ToString prints "1.0" and
            // "1.00".
            return ((EqualityComparer<long>.Default.GetHashCode(symbolId) * -1521134295
                + EqualityComparer<decimal>.Default.GetHashCode(netQuantity)) * -1521134295
                + EqualityComparer<PositionSnapshot>.Default.GetHashCode(state)) * -1521134295
                + EqualityComparer<decimal?>.Default.GetHashCode(beforeQuantity);
        }

        public override bool Equals(object obj)
        {
            return obj is PositionChange other && Equals(other);
        }

        public bool Equals(PositionChange other)
        {
            // Two changes are equal only when the snapshot also compares equal under
            // PositionSnapshot's own default equality.
            return EqualityComparer<long>.Default.Equals(symbolId, other.symbolId)
                && EqualityComparer<decimal>.Default.Equals(netQuantity, other.netQuantity)
                && EqualityComparer<PositionSnapshot>.Default.Equals(state, other.state)
                && EqualityComparer<decimal?>.Default.Equals(beforeQuantity, other.beforeQuantity);
        }

        /// <summary>
        /// Lets callers write "var (symbol, net, snapshot, before) = change" in constructor order.
        /// </summary>
        public void Deconstruct(out long symbol, out decimal net, out PositionSnapshot snapshot, out decimal? before)
        {
            symbol = SymbolId;
            net = NetQuantity;
            snapshot = State;
            before = BeforeQuantity;
        }
    }

    /// <summary>
    /// Holds one execution event while it waits in a buffer, pairing the parsed order snapshot with
    /// the raw JSON payload and the quantities before and after the fill; ToString labels it
    /// "AlpacaExecutionEvent".
    /// </summary>
    private readonly struct BufferedExecutionEvent : IEquatable<BufferedExecutionEvent>
    {
        private readonly string eventName;
        private readonly OrderSnapshot order;
        private readonly DateTime eventTimestampUtc;
        private readonly string executionIdentity;
        /// <summary>
        /// A JsonElement points into the JsonDocument it was parsed from; if that document is
        /// disposed, reading EventData, including through ToString, throws ObjectDisposedException.
        /// </summary>
        private readonly JsonElement eventData;
        private readonly long symbolId;
        private readonly decimal impliedPriorQuantity;
        private readonly decimal resultingQuantity;
        /// <summary>
        /// Part of equality and hashing, so the same broker event buffered at two different times
        /// gives two unequal values.
        /// </summary>
        private readonly DateTime bufferedAtUtc;

        public BufferedExecutionEvent(string EventName, OrderSnapshot Order, DateTime EventTimestampUtc, string ExecutionIdentity, JsonElement EventData, long SymbolId, decimal ImpliedPriorQuantity, decimal ResultingQuantity, DateTime BufferedAtUtc)
        {
            eventName = EventName;
            order = Order;
            eventTimestampUtc = EventTimestampUtc;
            executionIdentity = ExecutionIdentity;
            eventData = EventData;
            symbolId = SymbolId;
            impliedPriorQuantity = ImpliedPriorQuantity;
            resultingQuantity = ResultingQuantity;
            bufferedAtUtc = BufferedAtUtc;
        }

        public string EventName
        {
            get { return eventName; }
            init { eventName = value; }
        }

        public OrderSnapshot Order
        {
            get { return order; }
            init { order = value; }
        }

        public DateTime EventTimestampUtc
        {
            get { return eventTimestampUtc; }
            init { eventTimestampUtc = value; }
        }

        public string ExecutionIdentity
        {
            get { return executionIdentity; }
            init { executionIdentity = value; }
        }

        public JsonElement EventData
        {
            get { return eventData; }
            init { eventData = value; }
        }

        public long SymbolId
        {
            get { return symbolId; }
            init { symbolId = value; }
        }

        public decimal ImpliedPriorQuantity
        {
            get { return impliedPriorQuantity; }
            init { impliedPriorQuantity = value; }
        }

        public decimal ResultingQuantity
        {
            get { return resultingQuantity; }
            init { resultingQuantity = value; }
        }

        public DateTime BufferedAtUtc
        {
            get { return bufferedAtUtc; }
            init { bufferedAtUtc = value; }
        }

        /// <inheritdoc />
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            { builder.Append("AlpacaExecutionEvent"); builder.Append(" { "); if (AppendFields(builder)) builder.Append(' '); builder.Append('}'); }
            return builder.ToString();
        }

        private bool AppendFields(StringBuilder builder)
        {
            // A null EventName or ExecutionIdentity appends nothing rather than throwing, leaving
            // "EventName = " empty.
            builder.Append("EventName"); builder.Append(" = "); builder.Append(EventName); builder.Append(", ");
            builder.Append("Order"); builder.Append(" = "); builder.Append(Order); builder.Append(", ");
            builder.Append("EventTimestampUtc"); builder.Append(" = "); builder.Append(EventTimestampUtc.ToString()); builder.Append(", ");
            builder.Append("ExecutionIdentity"); builder.Append(" = "); builder.Append(ExecutionIdentity); builder.Append(", ");
            // For an object or array payload JsonElement.ToString returns its raw JSON text, so
            // logs show the full event data.
            builder.Append("EventData"); builder.Append(" = "); builder.Append(EventData.ToString()); builder.Append(", ");
            builder.Append("SymbolId"); builder.Append(" = "); builder.Append(SymbolId.ToString()); builder.Append(", ");
            builder.Append("ImpliedPriorQuantity"); builder.Append(" = "); builder.Append(ImpliedPriorQuantity.ToString()); builder.Append(", ");
            builder.Append("ResultingQuantity"); builder.Append(" = "); builder.Append(ResultingQuantity.ToString()); builder.Append(", ");
            builder.Append("BufferedAtUtc"); builder.Append(" = "); builder.Append(BufferedAtUtc.ToString());
            return true;
        }

        public static bool operator !=(BufferedExecutionEvent left, BufferedExecutionEvent right)
        {
            return !(left == right);
        }

        public static bool operator ==(BufferedExecutionEvent left, BufferedExecutionEvent right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // The string comparer hashes null to zero, so null names and identities do not throw
            // here.
            return (((((((EqualityComparer<string>.Default.GetHashCode(eventName) * -1521134295
                + EqualityComparer<OrderSnapshot>.Default.GetHashCode(order)) * -1521134295
                + EqualityComparer<DateTime>.Default.GetHashCode(eventTimestampUtc)) * -1521134295
                + EqualityComparer<string>.Default.GetHashCode(executionIdentity)) * -1521134295
                + EqualityComparer<JsonElement>.Default.GetHashCode(eventData)) * -1521134295
                + EqualityComparer<long>.Default.GetHashCode(symbolId)) * -1521134295
                + EqualityComparer<decimal>.Default.GetHashCode(impliedPriorQuantity)) * -1521134295
                + EqualityComparer<decimal>.Default.GetHashCode(resultingQuantity)) * -1521134295
                + EqualityComparer<DateTime>.Default.GetHashCode(bufferedAtUtc);
        }

        public override bool Equals(object obj)
        {
            return obj is BufferedExecutionEvent other && Equals(other);
        }

        public bool Equals(BufferedExecutionEvent other)
        {
            // DateTime equality compares ticks only and ignores Kind, so a UTC and an
            // unspecified-kind timestamp with the same ticks are equal. JsonElement has no
            // content-based equality, so EventData matches only when both values refer to the same
            // parsed document and position, not merely identical JSON text.
            return EqualityComparer<string>.Default.Equals(eventName, other.eventName)
                && EqualityComparer<OrderSnapshot>.Default.Equals(order, other.order)
                && EqualityComparer<DateTime>.Default.Equals(eventTimestampUtc, other.eventTimestampUtc)
                && EqualityComparer<string>.Default.Equals(executionIdentity, other.executionIdentity)
                && EqualityComparer<JsonElement>.Default.Equals(eventData, other.eventData)
                && EqualityComparer<long>.Default.Equals(symbolId, other.symbolId)
                && EqualityComparer<decimal>.Default.Equals(impliedPriorQuantity, other.impliedPriorQuantity)
                && EqualityComparer<decimal>.Default.Equals(resultingQuantity, other.resultingQuantity)
                && EqualityComparer<DateTime>.Default.Equals(bufferedAtUtc, other.bufferedAtUtc);
        }

        public void Deconstruct(out string name, out OrderSnapshot orderSnapshot, out DateTime eventTimestamp, out string ExecutionIdentity, out JsonElement data, out long symbol, out decimal impliedPrior, out decimal resulting, out DateTime bufferedAt)
        {
            name = EventName;
            orderSnapshot = Order;
            eventTimestamp = EventTimestampUtc;
            // The out parameter named ExecutionIdentity hides the property, so "this." is needed
            // to read the struct's value instead of assigning the parameter to itself.
            ExecutionIdentity = this.ExecutionIdentity;
            data = EventData;
            symbol = SymbolId;
            impliedPrior = ImpliedPriorQuantity;
            resulting = ResultingQuantity;
            bufferedAt = BufferedAtUtc;
        }
    }
}
