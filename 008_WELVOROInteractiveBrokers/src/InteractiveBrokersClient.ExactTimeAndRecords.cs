/*
 * Defines value types the client uses for execution data and tracked orders, plus a one-shot
 * release handle for a conversation lock. ExactTime pairs a long time value with a flag that says
 * whether that value is exact to the millisecond. ExecutionRecord carries account, contract,
 * order, side, quantity, price, timestamp, commission, amount and currency fields, and uses a
 * nullable ExactTime as its timestamp. TrackedOrderSnapshot builds text, a hash, equality, copies
 * and deconstruction from the same list of order members. ConversationLockRelease holds a
 * SemaphoreSlim and a CrossProcessFileLock, and a single Dispose frees both, the file lock first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using WELVORO.Core.Concurrency;
using WELVORO.Core.LiveBroker;
namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Equality, hashing and text all use both members, so two times with the same Value but
    /// different ExactMilliseconds flags are different keys.
    /// </summary>
    private readonly struct ExactTime : IEquatable<ExactTime>
    {
        public ExactTime(long Value, bool ExactMilliseconds)
        {
            this.Value = Value;
            this.ExactMilliseconds = ExactMilliseconds;
        }

        public long Value { get; init; }
        public bool ExactMilliseconds { get; init; }

        /// <summary>
        /// The text is built in this order: two resource strings, then the members, then a space,
        /// then a closing brace.
        /// </summary>
        public override string ToString()
        {
            var blockId = new StringBuilder();
            blockId.Append(Resources.Messages.MC());
            blockId.Append(Resources.Messages.B());
            // AppendMembers always returns true, so the space before the closing brace is always
            // written.
            if (this.AppendMembers(blockId))
                blockId.Append(' ');
            blockId.Append('}');
            return blockId.ToString();
        }

        private bool AppendMembers(StringBuilder blockIdBuilder)
        {
            blockIdBuilder.Append(Resources.Messages.Mc());
            blockIdBuilder.Append(this.Value.ToString());

            blockIdBuilder.Append(Resources.Messages.MD());
            // bool.ToString writes "True" or "False".
            blockIdBuilder.Append(this.ExactMilliseconds.ToString());
            return true;
        }

        public static bool operator !=(ExactTime left, ExactTime right) => !(left == right);

        /// <summary>
        /// != is defined as the negation of ==, and == calls Equals, so the two operators can never
        /// disagree.
        /// </summary>
        public static bool operator ==(ExactTime left, ExactTime right) => left.Equals(right);

        public override int GetHashCode()
        {
            // The long hash is multiplied by -1521134295 and the bool hash is added. For example,
            // Value 1 gives a long hash of 1, so true (hash 1) yields -1521134294 and false (hash
            // 0) yields -1521134295.
            return EqualityComparer<long>.Default.GetHashCode(this.Value) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.ExactMilliseconds);
        }

        /// <summary>
        /// This overload returns true only for a boxed ExactTime whose members match, and false for
        /// null or any other type.
        /// </summary>
        public override bool Equals(object? obj) => obj is ExactTime other && Equals(other);

        public bool Equals(ExactTime other)
        {
            return EqualityComparer<long>.Default.Equals(this.Value, other.Value) && EqualityComparer<bool>.Default.Equals(this.ExactMilliseconds, other.ExactMilliseconds);
        }

        /// <summary>
        /// Lets callers write var (value, exact) = time.
        /// </summary>
        public void Deconstruct(
            out long Value,
            out bool ExactMilliseconds)
        {
            Value = this.Value;
            ExactMilliseconds = this.ExactMilliseconds;
        }
    }

    private sealed partial record ExecutionRecord : IEquatable<ExecutionRecord>
    {
        /// <summary>
        /// These fields are readonly and are set only by the constructor or the init accessors
        /// below. Once constructed, a record's values can change only through a copy.
        /// </summary>
        private readonly string account;
        private readonly long? contract;
        private readonly long? order;
        private readonly string? reference;
        private readonly long? parent;
        private readonly string? side;
        private readonly decimal? quantity;
        private readonly decimal? price;
        private readonly ExactTime? timestamp;
        private readonly decimal? commission;
        private readonly decimal? netAmount;
        private readonly string? currency;
        private readonly string? commissionCurrency;
        private readonly string? securityType;
        private readonly string? exchange;

        /// <summary>
        /// Each argument is stored exactly as given, with no checks. Account is declared
        /// non-nullable, but nothing here rejects a null.
        /// </summary>
        public ExecutionRecord(
    string Account,
    long? Contract,
    long? Order,
    string? Reference,
    long? Parent,
    string? Side,
    decimal? Quantity,
    decimal? Price,
    ExactTime? Timestamp,
    decimal? Commission,
    decimal? NetAmount,
    string? Currency,
    string? CommissionCurrency,
    string? SecurityType,
    string? Exchange)
        {
            this.account = Account;
            this.contract = Contract;
            this.order = Order;
            this.reference = Reference;
            this.parent = Parent;
            this.side = Side;
            this.quantity = Quantity;
            this.price = Price;
            this.timestamp = Timestamp;
            this.commission = Commission;
            this.netAmount = NetAmount;
            this.currency = Currency;
            this.commissionCurrency = CommissionCurrency;
            this.securityType = SecurityType;
            this.exchange = Exchange;
        }

        /// <summary>
        /// Record equality compares this Type so that instances of different record types never
        /// count as equal.
        /// </summary>
        private Type EqualityContract => typeof(ExecutionRecord);

        /// <summary>
        /// The init accessors assign the readonly backing fields, so object initializers and
        /// with-expressions can set a property only while the instance is being created.
        /// </summary>
        public string Account { get => account; init => account = value; }
        public long? Contract { get => contract; init => contract = value; }
        public long? Order { get => order; init => order = value; }
        public string? Reference { get => reference; init => reference = value; }
        public long? Parent { get => parent; init => parent = value; }
        public string? Side { get => side; init => side = value; }
        public decimal? Quantity { get => quantity; init => quantity = value; }
        public decimal? Price { get => price; init => price = value; }
        public ExactTime? Timestamp { get => timestamp; init => timestamp = value; }
        public decimal? Commission { get => commission; init => commission = value; }
        public decimal? NetAmount { get => netAmount; init => netAmount = value; }
        public string? Currency { get => currency; init => currency = value; }
    }

    private sealed class ConversationLockRelease : IDisposable
    {
        /// <summary>
        /// The flag is 0 until the first Dispose and 1 after it.
        /// </summary>
        private int disposedFlag;
        private SemaphoreSlim? gate;
        private CrossProcessFileLock? fileLock;

        public ConversationLockRelease(SemaphoreSlim gate, CrossProcessFileLock file)
        {
            this.gate = gate;
            this.fileLock = file;
        }

        public void Dispose()
        {
            // Interlocked.Exchange makes only the first caller, even when threads race, get past
            // this check. A second Release would add an extra slot to the semaphore, or throw if
            // that exceeds its maximum.
            if (Interlocked.Exchange(ref this.disposedFlag, 1) != 0)
                return;

            // The file lock is freed before the semaphore. By the time another waiter is admitted
            // through the gate, this holder no longer owns the file lock.
            this.fileLock!.Dispose();
            this.gate!.Release();
        }
    }

    private sealed partial record TrackedOrderSnapshot : IEquatable<TrackedOrderSnapshot>
    {
        private bool AppendMembers(StringBuilder builder)
        {
            // This throws InsufficientExecutionStackException when the stack is nearly used up.
            // The members' ToString calls can nest, so this raises a catchable error before a
            // stack overflow.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append(Resources.Messages.CI());
            builder.Append(OrderId.ToString());
            builder.Append(Resources.Messages.c());
            builder.Append(Conid.ToString());
            builder.Append(Resources.Messages.BQ());
            builder.Append(Side.ToString());
            builder.Append(Resources.Messages.lX());
            // Casting to object selects Append(object). A null member adds nothing to the text,
            // and a non-null member adds its ToString result.
            builder.Append((object?)RawOrderType);
            builder.Append(Resources.Messages.bu());
            builder.Append(OrderType.ToString());
            builder.Append(Resources.Messages.lx());
            builder.Append(Status.ToString());
            builder.Append(Resources.Messages.lY());
            builder.Append((object?)RawStatus);
            builder.Append(Resources.Messages.bU());
            builder.Append(Volume.ToString());
            builder.Append(Resources.Messages.ly());
            builder.Append(ExecutedVolume.ToString());
            builder.Append(Resources.Messages.lZ());
            // For a null double? value, ToString returns an empty string, so only its label
            // appears.
            builder.Append(LimitPrice.ToString());
            builder.Append(Resources.Messages.lz());
            builder.Append(StopPrice.ToString());
            builder.Append(Resources.Messages.MA());
            builder.Append(ParentOrderId.ToString());
            builder.Append(Resources.Messages.BZ());
            builder.Append((object?)ClientOrderId);
            builder.Append(Resources.Messages.Ma());
            builder.Append((object?)OcaGroupId);
            builder.Append(Resources.Messages.MB());
            builder.Append(UpdatedTimestampMs.ToString());
            builder.Append(Resources.Messages.Mb());
            builder.Append((object?)ProtoOrder);
            return true;
        }

        public override int GetHashCode()
        {
            // The runtime type starts the running value. Each step multiplies the result by
            // -1521134295 and adds the next member's hash, so member order matters. Swapping
            // OrderId and Conid values gives a different hash. The member list matches Equals, so
            // equal snapshots hash alike.
            return (((((((((((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295
                + EqualityComparer<long>.Default.GetHashCode(OrderId)) * -1521134295
                + EqualityComparer<long>.Default.GetHashCode(Conid)) * -1521134295
                + EqualityComparer<ProtoOATradeSide>.Default.GetHashCode(Side)) * -1521134295
                + EqualityComparer<string?>.Default.GetHashCode(RawOrderType!)) * -1521134295
                + EqualityComparer<ProtoOAOrderType>.Default.GetHashCode(OrderType)) * -1521134295
                + EqualityComparer<ProtoOAOrderStatus>.Default.GetHashCode(Status)) * -1521134295
                + EqualityComparer<string?>.Default.GetHashCode(RawStatus!)) * -1521134295
                + EqualityComparer<long>.Default.GetHashCode(Volume)) * -1521134295
                + EqualityComparer<long>.Default.GetHashCode(ExecutedVolume)) * -1521134295
                + EqualityComparer<double?>.Default.GetHashCode(LimitPrice)) * -1521134295
                + EqualityComparer<double?>.Default.GetHashCode(StopPrice)) * -1521134295
                + EqualityComparer<long?>.Default.GetHashCode(ParentOrderId)) * -1521134295
                + EqualityComparer<string?>.Default.GetHashCode(ClientOrderId!)) * -1521134295
                + EqualityComparer<string?>.Default.GetHashCode(OcaGroupId!)) * -1521134295
                + EqualityComparer<long>.Default.GetHashCode(UpdatedTimestampMs)) * -1521134295
                + EqualityComparer<ProtoOAOrder>.Default.GetHashCode(ProtoOrder!);
        }

        public bool Equals(TrackedOrderSnapshot? other)
        {
            // If both references point to the same instance, the member checks are skipped.
            if ((object)this == other)
                return true;

            // A derived record type with the same member values is unequal because
            // EqualityContract differs. ProtoOrder uses the default comparer of ProtoOAOrder, so
            // its result depends on that type's own Equals.
            return other is not null
                && EqualityContract == other.EqualityContract
                && EqualityComparer<long>.Default.Equals(OrderId, other.OrderId)
                && EqualityComparer<long>.Default.Equals(Conid, other.Conid)
                && EqualityComparer<ProtoOATradeSide>.Default.Equals(Side, other.Side)
                && EqualityComparer<string?>.Default.Equals(RawOrderType, other.RawOrderType)
                && EqualityComparer<ProtoOAOrderType>.Default.Equals(OrderType, other.OrderType)
                && EqualityComparer<ProtoOAOrderStatus>.Default.Equals(Status, other.Status)
                && EqualityComparer<string?>.Default.Equals(RawStatus, other.RawStatus)
                && EqualityComparer<long>.Default.Equals(Volume, other.Volume)
                && EqualityComparer<long>.Default.Equals(ExecutedVolume, other.ExecutedVolume)
                && EqualityComparer<double?>.Default.Equals(LimitPrice, other.LimitPrice)
                && EqualityComparer<double?>.Default.Equals(StopPrice, other.StopPrice)
                && EqualityComparer<long?>.Default.Equals(ParentOrderId, other.ParentOrderId)
                && EqualityComparer<string?>.Default.Equals(ClientOrderId, other.ClientOrderId)
                && EqualityComparer<string?>.Default.Equals(OcaGroupId, other.OcaGroupId)
                && EqualityComparer<long>.Default.Equals(UpdatedTimestampMs, other.UpdatedTimestampMs)
                && EqualityComparer<ProtoOAOrder>.Default.Equals(ProtoOrder, other.ProtoOrder);
        }

        /// <summary>
        /// Returns a new instance built by the private copy constructor. The copy starts with the
        /// same member values as the original.
        /// </summary>
        public TrackedOrderSnapshot Clone11() => new TrackedOrderSnapshot(this);

        /// <summary>
        /// Each member is assigned from the original in declaration order. This is the same list
        /// that Equals, GetHashCode and Deconstruct use.
        /// </summary>
        private TrackedOrderSnapshot(TrackedOrderSnapshot original)
        {
            OrderId = original.OrderId;
            Conid = original.Conid;
            Side = original.Side;
            RawOrderType = original.RawOrderType;
            OrderType = original.OrderType;
            Status = original.Status;
            RawStatus = original.RawStatus;
            Volume = original.Volume;
            ExecutedVolume = original.ExecutedVolume;
            LimitPrice = original.LimitPrice;
            StopPrice = original.StopPrice;
            ParentOrderId = original.ParentOrderId;
            ClientOrderId = original.ClientOrderId;
            OcaGroupId = original.OcaGroupId;
            UpdatedTimestampMs = original.UpdatedTimestampMs;
            ProtoOrder = original.ProtoOrder;
        }

        /// <summary>
        /// The out parameters follow the same member order as the copy constructor, so positional
        /// patterns such as var (orderId, conid, side, ...) = snapshot map one-to-one.
        /// </summary>
        public void Deconstruct(
            out long OrderId,
            out long Conid,
            out ProtoOATradeSide Side,
            out string? RawOrderType,
            out ProtoOAOrderType OrderType,
            out ProtoOAOrderStatus Status,
            out string? RawStatus,
            out long Volume,
            out long ExecutedVolume,
            out double? LimitPrice,
            out double? StopPrice,
            out long? ParentOrderId,
            out string? ClientOrderId,
            out string? OcaGroupId,
            out long UpdatedTimestampMs,
            out ProtoOAOrder ProtoOrder)
        {
            OrderId = this.OrderId;
            Conid = this.Conid;
            Side = this.Side;
            RawOrderType = this.RawOrderType;
            OrderType = this.OrderType;
            Status = this.Status;
            RawStatus = this.RawStatus;
            Volume = this.Volume;
            ExecutedVolume = this.ExecutedVolume;
            LimitPrice = this.LimitPrice;
            StopPrice = this.StopPrice;
            ParentOrderId = this.ParentOrderId;
            ClientOrderId = this.ClientOrderId;
            OcaGroupId = this.OcaGroupId;
            UpdatedTimestampMs = this.UpdatedTimestampMs;
            ProtoOrder = this.ProtoOrder;
        }
    }
}
