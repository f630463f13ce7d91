/*
 * Holds the value types that AlpacaClient uses for market-data state, quote caching, position
 * snapshots and deal executions. Each type keeps its data in read-only fields or init-only
 * properties and defines field-by-field equality, a matching hash and positional deconstruction.
 * Array and list members are compared by reference, so equal contents held in different instances
 * do not make two values equal. ClientSession is a mutable spool of JSON updates. It caps both the
 * number of updates and their total UTF-8 size, and it throws WebSocketProtocolException when
 * either cap would be passed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using WebSocketErrors;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    IDisposable, ILiveBrokerMinuteBarStream,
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
    internal sealed partial record AlpacaMarketDataSnapshot : IEquatable<AlpacaMarketDataSnapshot>
    {
        /// <summary>
        /// BarFaults is compared by list reference. Two health values with equal faults in
        /// different lists are unequal.
        /// </summary>
        public bool Equals(AlpacaMarketDataSnapshot? other)
            => ReferenceEquals(this, other) ||
               other is not null &&
               EqualityContract == other.EqualityContract &&
               EqualityComparer<bool>.Default.Equals(Ready, other.Ready) &&
               EqualityComparer<LiveBrokerMarketDataFault>.Default.Equals(TerminalFault, other.TerminalFault) &&
               EqualityComparer<IReadOnlyList<LiveBrokerMarketDataFault>>.Default.Equals(BarFaults, other.BarFaults);

        /// <summary>
        /// The record uses this copy constructor for `with` expressions and cloning. It copies the
        /// BarFaults reference and not the list, so a copy and its source share one fault list.
        /// </summary>
        private AlpacaMarketDataSnapshot(AlpacaMarketDataSnapshot original)
        {
            Ready = original.Ready;
            TerminalFault = original.TerminalFault;
            BarFaults = original.BarFaults;
        }

        /// <summary>
        /// Outputs follow the order Ready, TerminalFault, BarFaults, so positional patterns and
        /// tuple deconstruction must use that order.
        /// </summary>
        public void Deconstruct(out bool Ready, out LiveBrokerMarketDataFault TerminalFault, out IReadOnlyList<LiveBrokerMarketDataFault> BarFaults) { Ready = this.Ready; TerminalFault = this.TerminalFault; BarFaults = this.BarFaults; }
    }

    /// <summary>
    /// A record-style class with value equality over three string arrays. Each array is compared by
    /// reference, so two batches built from separate arrays with identical strings are unequal.
    /// </summary>
    private sealed class MarketDataBatch : IEquatable<MarketDataBatch>
    {
        /// <summary>
        /// The constructor, the init accessors and Clone store the arrays exactly as passed,
        /// without copying. Later changes to an array's elements show through every batch that
        /// holds it.
        /// </summary>
        private readonly string[] quotes;
        private readonly string[] bars;
        private readonly string[] updatedBars;

        public MarketDataBatch(string[] Quotes, string[] Bars, string[] UpdatedBars)
        {
            quotes = Quotes;
            bars = Bars;
            updatedBars = UpdatedBars;
        }

        /// <summary>
        /// The class is sealed, so this is always MarketDataBatch. It still takes part in Equals
        /// and GetHashCode to keep their structure consistent.
        /// </summary>
        private Type EqualityContract => typeof(MarketDataBatch);

        public string[] Quotes { get => quotes; init => quotes = value; }
        public string[] Bars { get => bars; init => bars = value; }
        public string[] UpdatedBars { get => updatedBars; init => updatedBars = value; }

        /// <summary>
        /// Writes the type name and the identity prefix, then the members. Because AppendMembers
        /// always returns true, a space always comes before the closing brace.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(Resources.Messages.MarketDataBatchTypeName());
            builder.Append(Resources.Messages.ActivityIdentityPrefix());
            if (AppendMembers(builder)) builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool AppendMembers(StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException when the thread's stack is close to
            // exhausted, so deep nesting fails with that exception and not a stack overflow.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append(Resources.Messages.QuotesMemberLabel());
            builder.Append(Quotes);
            builder.Append(Resources.Messages.BarsMemberLabel());
            builder.Append(Bars);
            builder.Append(Resources.Messages.UpdatedBarsMemberLabel());
            builder.Append(UpdatedBars);
            return true;
        }

        public static bool operator !=(MarketDataBatch? left, MarketDataBatch? right) => !(left == right);

        /// <summary>
        /// The reference check runs first, so two nulls compare equal, while a null left operand
        /// against a non-null right one yields false without calling Equals.
        /// </summary>
        public static bool operator ==(MarketDataBatch? left, MarketDataBatch? right)
            => ReferenceEquals(left, right) || left is not null && left.Equals(right);

        /// <summary>
        /// Folds the hashes as ((hType*m + hQuotes)*m + hBars)*m + hUpdated with m = -1521134295.
        /// Array hashes are reference-based, which keeps this consistent with Equals.
        /// </summary>
        public override int GetHashCode()
            => ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 +
                 EqualityComparer<string[]>.Default.GetHashCode(quotes)) * -1521134295 +
                EqualityComparer<string[]>.Default.GetHashCode(bars)) * -1521134295 +
               EqualityComparer<string[]>.Default.GetHashCode(updatedBars);

        /// <summary>
        /// A null or a non-batch object becomes null through `as`, and the typed Equals then
        /// returns false.
        /// </summary>
        public override bool Equals(object? obj) => Equals(obj as MarketDataBatch);

        public bool Equals(MarketDataBatch? other)
            => ReferenceEquals(this, other) ||
               other is not null &&
               EqualityContract == other.EqualityContract &&
               EqualityComparer<string[]>.Default.Equals(quotes, other.quotes) &&
               EqualityComparer<string[]>.Default.Equals(bars, other.bars) &&
               EqualityComparer<string[]>.Default.Equals(updatedBars, other.updatedBars);

        /// <summary>
        /// Makes a shallow copy: the new batch points at the same three arrays as this one.
        /// </summary>
        public MarketDataBatch Clone() => new MarketDataBatch(this);

        private MarketDataBatch(MarketDataBatch original)
        {
            quotes = original.quotes;
            bars = original.bars;
            updatedBars = original.updatedBars;
        }

        public void Deconstruct(out string[] Quotes, out string[] Bars, out string[] UpdatedBars) { Quotes = this.Quotes; Bars = this.Bars; UpdatedBars = this.UpdatedBars; }
    }

    /// <summary>
    /// Collects JSON updates up to 1024 entries and 16 MiB (16,777,216 bytes) of UTF-8 raw text.
    /// Updates exposes the live list and not a copy.
    /// </summary>
    private sealed class ClientSession
    {
        /// <summary>
        /// Running UTF-8 byte total of every update accepted by AddUpdate. Nothing in this class
        /// resets or lowers it.
        /// </summary>
        private int totalBytes;
        private readonly List<JsonElement> updates = new List<JsonElement>();

        public List<JsonElement> Updates => updates;

        public void AddUpdate(JsonElement update)
        {
            // The count is checked before the size. With 1024 updates already held, the next call
            // throws and the list stays at 1024.
            if (Updates.Count >= 1024)
                throw new WebSocketProtocolException($"{Resources.Messages.UpdateSpoolCountLimitPrefix()}{1024}{Resources.Messages.UpdateSpoolCountLimitSuffix()}");
            int byteCount = Encoding.UTF8.GetByteCount(update.GetRawText());
            // The check compares against the remaining budget, so totalBytes + byteCount is never
            // computed and cannot overflow. For example, with totalBytes at 16,000,000 there are
            // 777,216 bytes left: an update of exactly 777,216 bytes is accepted, and one byte
            // more throws. A rejected update leaves the count and the total unchanged.
            if (byteCount > 16 * 1024 * 1024 - totalBytes) throw new WebSocketProtocolException(Resources.Messages.UpdateSpoolByteLimitExceeded());
            // The clone stays usable after the JsonDocument that produced the element is disposed.
            // The total is updated only after Add succeeds, so a failure here leaves the counter
            // unchanged.
            Updates.Add(update.Clone());
            totalBytes += byteCount;
        }
    }

    /// <summary>
    /// A bid/ask pair tagged with a timestamp in milliseconds and a stream generation. Equality
    /// covers all four fields, so identical prices from different generations or times are unequal.
    /// </summary>
    private readonly struct CachedQuote : IEquatable<CachedQuote>
    {
        private readonly long streamGeneration;
        private readonly long timestampMs;
        private readonly decimal bid;
        private readonly decimal ask;

        public CachedQuote(long StreamGeneration, long TimestampMs, decimal Bid, decimal Ask)
        {
            streamGeneration = StreamGeneration;
            timestampMs = TimestampMs;
            bid = Bid;
            ask = Ask;
        }

        public long StreamGeneration { get => streamGeneration; init => streamGeneration = value; }
        public long TimestampMs { get => timestampMs; init => timestampMs = value; }
        public decimal Bid { get => bid; init => bid = value; }
        public decimal Ask { get => ask; init => ask = value; }

        /// <summary>
        /// The numbers are formatted with parameterless ToString, so decimal separators follow the
        /// current culture.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(Resources.Messages.CachedQuoteTypeName());
            builder.Append(Resources.Messages.ActivityIdentityPrefix());
            if (AppendMembers(builder)) builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool AppendMembers(StringBuilder builder)
        {
            builder.Append(Resources.Messages.StreamGenerationMemberLabel());
            builder.Append(StreamGeneration.ToString());
            builder.Append(Resources.Messages.TimestampMsMemberLabel());
            builder.Append(TimestampMs.ToString());
            builder.Append(Resources.Messages.BidMemberLabel());
            builder.Append(Bid.ToString());
            builder.Append(Resources.Messages.AskMemberLabel());
            builder.Append(Ask.ToString());
            return true;
        }

        public static bool operator !=(CachedQuote left, CachedQuote right) => !(left == right);

        /// <summary>
        /// A struct can't be null, so the operator delegates straight to the field comparison.
        /// </summary>
        public static bool operator ==(CachedQuote left, CachedQuote right) => left.Equals(right);

        public override int GetHashCode()
            => ((EqualityComparer<long>.Default.GetHashCode(streamGeneration) * -1521134295 +
                 EqualityComparer<long>.Default.GetHashCode(timestampMs)) * -1521134295 +
                EqualityComparer<decimal>.Default.GetHashCode(bid)) * -1521134295 +
               EqualityComparer<decimal>.Default.GetHashCode(ask);

        public override bool Equals(object? obj)
            => obj is CachedQuote other && Equals(other);

        /// <summary>
        /// Decimal equality is numeric, so 1.0m and 1.00m are equal. Their hashes also match,
        /// because the decimal hash ignores scale.
        /// </summary>
        public bool Equals(CachedQuote other)
            => EqualityComparer<long>.Default.Equals(streamGeneration, other.streamGeneration) &&
               EqualityComparer<long>.Default.Equals(timestampMs, other.timestampMs) &&
               EqualityComparer<decimal>.Default.Equals(bid, other.bid) &&
               EqualityComparer<decimal>.Default.Equals(ask, other.ask);

        public void Deconstruct(out long StreamGeneration, out long TimestampMs, out decimal Bid, out decimal Ask)
        {
            StreamGeneration = this.StreamGeneration;
            TimestampMs = this.TimestampMs;
            Bid = this.Bid;
            Ask = this.Ask;
        }
    }

    /// <summary>
    /// A net quantity and an average entry price, compared field by field.
    /// </summary>
    private readonly struct PositionSnapshot : IEquatable<PositionSnapshot>
    {
        private readonly decimal netQuantity;
        private readonly decimal averageEntryPrice;

        public PositionSnapshot(decimal NetQuantity, decimal AverageEntryPrice)
        {
            netQuantity = NetQuantity;
            averageEntryPrice = AverageEntryPrice;
        }

        public decimal NetQuantity { get => netQuantity; init => netQuantity = value; }
        public decimal AverageEntryPrice { get => averageEntryPrice; init => averageEntryPrice = value; }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(Resources.Messages.PositionSnapshotTypeName());
            builder.Append(Resources.Messages.ActivityIdentityPrefix());
            if (AppendMembers(builder)) builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool AppendMembers(StringBuilder builder)
        {
            builder.Append(Resources.Messages.NetQuantityMemberLabel());
            builder.Append(NetQuantity.ToString());
            builder.Append(Resources.Messages.AverageEntryPriceMemberLabel());
            builder.Append(AverageEntryPrice.ToString());
            return true;
        }

        public static bool operator !=(PositionSnapshot left, PositionSnapshot right) => !(left == right);

        public static bool operator ==(PositionSnapshot left, PositionSnapshot right) => left.Equals(right);

        /// <summary>
        /// Combines the two field hashes with the same multiplier used by the other types in this
        /// file.
        /// </summary>
        public override int GetHashCode()
            => EqualityComparer<decimal>.Default.GetHashCode(netQuantity) * -1521134295 +
               EqualityComparer<decimal>.Default.GetHashCode(averageEntryPrice);

        public override bool Equals(object? obj)
            => obj is PositionSnapshot other && Equals(other);

        public bool Equals(PositionSnapshot other)
            => EqualityComparer<decimal>.Default.Equals(netQuantity, other.netQuantity) &&
               EqualityComparer<decimal>.Default.Equals(averageEntryPrice, other.averageEntryPrice);

        public void Deconstruct(out decimal NetQuantity, out decimal AverageEntryPrice)
        {
            NetQuantity = this.NetQuantity;
            AverageEntryPrice = this.AverageEntryPrice;
        }
    }

    private readonly partial struct DealExecution : IEquatable<DealExecution>
    {
        /// <summary>
        /// Identifiers, side, filled volume and timestamp are stored as long integers, while the
        /// price is a double, unlike the decimal prices in CachedQuote and PositionSnapshot.
        /// </summary>
        private readonly long dealId;
        private readonly long orderId;
        private readonly long symbolId;
        private readonly ProtoOATradeSide tradeSide;
        private readonly long filledVolume;
        /// <summary>
        /// As a double, the price comparisons elsewhere in this file follow binary floating-point
        /// rules, not decimal rules.
        /// </summary>
        private readonly double executionPrice;
        private readonly long executionTimestamp;

        public DealExecution(long DealId, long OrderId, long SymbolId, ProtoOATradeSide TradeSide,
            long FilledVolume, double ExecutionPrice, long ExecutionTimestamp)
        {
            dealId = DealId;
            orderId = OrderId;
            symbolId = SymbolId;
            tradeSide = TradeSide;
            filledVolume = FilledVolume;
            executionPrice = ExecutionPrice;
            executionTimestamp = ExecutionTimestamp;
        }

        public long DealId { get => dealId; init => dealId = value; }
        public long OrderId { get => orderId; init => orderId = value; }
        public long SymbolId { get => symbolId; init => symbolId = value; }
        public ProtoOATradeSide TradeSide { get => tradeSide; init => tradeSide = value; }
        public long FilledVolume { get => filledVolume; init => filledVolume = value; }
        public double ExecutionPrice { get => executionPrice; init => executionPrice = value; }
        public long ExecutionTimestamp { get => executionTimestamp; init => executionTimestamp = value; }
    }
}
