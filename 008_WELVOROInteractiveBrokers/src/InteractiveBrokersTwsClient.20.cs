namespace WELVORO.InteractiveBrokers;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WELVORO.Core.Backtest;
using WELVORO.Core.Common;
using WELVORO.Core.DataSource;
using WELVORO.Core.Domain;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.LiveBroker.Blackbox;
using WELVORO.Core.Logging;
using WELVORO.Core.RiskManager.Backtest;
using WELVORO.Data.Entities;
using WELVORO.Engine.Native;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OpenAPI.Net;

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<global::OpenAPI.Net.ProtoOAExecutionEvent, global::OpenAPI.Net.ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<global::OpenAPI.Net.ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    private sealed partial class TrackedOrder : IEquatable<TrackedOrder>
    {
        /// <summary>
        /// Field-for-field copy used by Clone15. Strings are immutable, so sharing them between the
        /// copy and the original cannot leak changes; a field added to the type must also be added
        /// here, or clones silently lose it.
        /// </summary>
        private TrackedOrder(TrackedOrder original)
        {
            day = original.day;
            nativeId = original.nativeId;
            conid = original.conid;
            securityType = original.securityType;
            account = original.account;
            clientId = original.clientId;
            permId = original.permId;
            reference = original.reference;
            side = original.side;
            quantity = original.quantity;
            orderType = original.orderType;
            tif = original.tif;
            limit = original.limit;
            stop = original.stop;
            status = original.status;
            filled = original.filled;
            averageFillPrice = original.averageFillPrice;
            updated = original.updated;
            parentId = original.parentId;
            ocaGroup = original.ocaGroup;
            ocaType = original.ocaType;
            transmit = original.transmit;
            outsideRth = original.outsideRth;
            observedAt = original.observedAt;
        }

        /// <summary>
        /// Writes every member as label/value pairs in a fixed order, for diagnostics only. The
        /// return value always reports that something was written.
        /// </summary>
        private bool AppendTo(StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException instead of overflowing the stack if
            // rendering is reached through deep nesting.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append(Resources.Messages.In());
            builder.Append(Id.ToString());
            builder.Append(Resources.Messages.Px());
            builder.Append(NativeId.ToString());
            builder.Append(Resources.Messages.c());
            builder.Append(Conid.ToString());
            builder.Append(Resources.Messages.Gt());
            builder.Append((object)SecurityType);
            builder.Append(Resources.Messages.PY());
            builder.Append((object)Account);
            builder.Append(Resources.Messages.Py());
            builder.Append(ClientId.ToString());
            builder.Append(Resources.Messages.PZ());
            builder.Append(PermId.ToString());
            builder.Append(Resources.Messages.Mf());
            builder.Append((object)Reference);
            builder.Append(Resources.Messages.BQ());
            builder.Append((object)Side);
            builder.Append(Resources.Messages.Mg());
            builder.Append(Quantity.ToString());
            builder.Append(Resources.Messages.PJ());
            builder.Append((object)Type);
            builder.Append(Resources.Messages.Pz());
            builder.Append((object)Tif);
            builder.Append(Resources.Messages.pA());
            // A null Limit or Stop renders as empty text, so an unset price and a missing label
            // look alike. Numbers use the current culture's format.
            builder.Append(Limit.ToString());
            builder.Append(Resources.Messages.pa());
            builder.Append(Stop.ToString());
            builder.Append(Resources.Messages.lx());
            builder.Append((object)Status);
            builder.Append(Resources.Messages.pB());
            builder.Append(Filled.ToString());
            builder.Append(Resources.Messages.pb());
            builder.Append(AverageFillPrice.ToString());
            builder.Append(Resources.Messages.Ps());
            builder.Append(Updated.ToString());
            builder.Append(Resources.Messages.PR());
            builder.Append(ParentId.ToString());
            builder.Append(Resources.Messages.CL());
            builder.Append((object)OcaGroup);
            builder.Append(Resources.Messages.pC());
            builder.Append(OcaType.ToString());
            builder.Append(Resources.Messages.Pv());
            builder.Append(Transmit.ToString());
            builder.Append(Resources.Messages.bY());
            builder.Append(OutsideRth.ToString());
            builder.Append(Resources.Messages.pc());
            builder.Append(ObservedAt.ToString());
            return true;
        }

        /// <summary>
        /// Defined through == so the two operators can never disagree.
        /// </summary>
        public static bool operator !=(TrackedOrder left, TrackedOrder right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Same reference, including both null, is equal. A null left side with a non-null right is
        /// unequal. A null right side is handled inside Equals.
        /// </summary>
        public static bool operator ==(TrackedOrder left, TrackedOrder right)
        {
            if ((object)left == (object)right)
            {
                return true;
            }
            if ((object)left == null)
            {
                return false;
            }
            return left.Equals(right);
        }

        /// <summary>
        /// Hashes exactly the fields Equals compares, in the same order, so equal instances always
        /// share a hash. Changing the field list in one method without the other breaks dictionary
        /// and set lookups.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract);
            hash = hash * -1521134295 + EqualityComparer<long>.Default.GetHashCode(day);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(nativeId);
            hash = hash * -1521134295 + EqualityComparer<long>.Default.GetHashCode(conid);
            // Default string comparison is ordinal and case-sensitive, and a null string hashes to
            // zero, so null and null match.
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(securityType);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(account);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(clientId);
            hash = hash * -1521134295 + EqualityComparer<long>.Default.GetHashCode(permId);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(reference);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(side);
            // Decimal equality ignores trailing zeros. 1.0m and 1.00m compare and hash equal even
            // though they print differently.
            hash = hash * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(quantity);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(orderType);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(tif);
            // Two null prices are equal. Double.Equals treats NaN as equal to NaN, so NaN limits
            // also match.
            hash = hash * -1521134295 + EqualityComparer<double?>.Default.GetHashCode(limit);
            hash = hash * -1521134295 + EqualityComparer<double?>.Default.GetHashCode(stop);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(status);
            hash = hash * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(filled);
            hash = hash * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(averageFillPrice);
            hash = hash * -1521134295 + EqualityComparer<long>.Default.GetHashCode(updated);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(parentId);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ocaGroup);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(ocaType);
            hash = hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(transmit);
            hash = hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(outsideRth);
            // Updated and ObservedAt take part in equality, so two snapshots of the same order
            // taken at different times are never equal.
            hash = hash * -1521134295 + EqualityComparer<long>.Default.GetHashCode(observedAt);
            return hash;
        }

        public override bool Equals(object obj)
        {
            // Any object that is not a TrackedOrder, and null, becomes null here, and Equals then
            // returns false.
            return Equals(obj as TrackedOrder);
        }

        public bool Equals(TrackedOrder other)
        {
            if ((object)this == (object)other)
            {
                return true;
            }
            // The EqualityContract check keeps equality tied to the exact runtime type before any
            // field is compared. The first differing field ends the comparison.
            return (object)other != null
                && EqualityContract == other.EqualityContract
                && EqualityComparer<long>.Default.Equals(day, other.day)
                && EqualityComparer<int>.Default.Equals(nativeId, other.nativeId)
                && EqualityComparer<long>.Default.Equals(conid, other.conid)
                && EqualityComparer<string>.Default.Equals(securityType, other.securityType)
                && EqualityComparer<string>.Default.Equals(account, other.account)
                && EqualityComparer<int>.Default.Equals(clientId, other.clientId)
                && EqualityComparer<long>.Default.Equals(permId, other.permId)
                && EqualityComparer<string>.Default.Equals(reference, other.reference)
                && EqualityComparer<string>.Default.Equals(side, other.side)
                && EqualityComparer<decimal>.Default.Equals(quantity, other.quantity)
                && EqualityComparer<string>.Default.Equals(orderType, other.orderType)
                && EqualityComparer<string>.Default.Equals(tif, other.tif)
                && EqualityComparer<double?>.Default.Equals(limit, other.limit)
                && EqualityComparer<double?>.Default.Equals(stop, other.stop)
                && EqualityComparer<string>.Default.Equals(status, other.status)
                && EqualityComparer<decimal>.Default.Equals(filled, other.filled)
                && EqualityComparer<decimal>.Default.Equals(averageFillPrice, other.averageFillPrice)
                && EqualityComparer<long>.Default.Equals(updated, other.updated)
                && EqualityComparer<int>.Default.Equals(parentId, other.parentId)
                && EqualityComparer<string>.Default.Equals(ocaGroup, other.ocaGroup)
                && EqualityComparer<int>.Default.Equals(ocaType, other.ocaType)
                && EqualityComparer<bool>.Default.Equals(transmit, other.transmit)
                && EqualityComparer<bool>.Default.Equals(outsideRth, other.outsideRth)
                && EqualityComparer<long>.Default.Equals(observedAt, other.observedAt);
        }

        /// <summary>
        /// Returns a new instance that is equal by value but never the same reference.
        /// </summary>
        public TrackedOrder Clone15()
        {
            return new TrackedOrder(this);
        }

        /// <summary>
        /// The order of the out parameters fixes positional deconstruction and pattern order.
        /// Reordering them silently swaps values at every call site that deconstructs this type.
        /// </summary>
        public void Deconstruct(out long id, out int nativeId, out long conid, out string securityType, out string account, out int clientId, out long permId, out string reference, out string side, out decimal quantity, out string type, out string tif, out double? limit, out double? stop, out string status, out decimal filled, out decimal averageFillPrice, out long updated, out int parentId, out string ocaGroup, out int ocaType, out bool transmit, out bool outsideRth, out long observedAt)
        {
            id = this.Id;
            nativeId = this.NativeId;
            conid = this.Conid;
            securityType = this.SecurityType;
            account = this.Account;
            clientId = this.ClientId;
            permId = this.PermId;
            reference = this.Reference;
            side = this.Side;
            quantity = this.Quantity;
            type = this.Type;
            tif = this.Tif;
            limit = this.Limit;
            stop = this.Stop;
            status = this.Status;
            filled = this.Filled;
            averageFillPrice = this.AverageFillPrice;
            updated = this.Updated;
            parentId = this.ParentId;
            ocaGroup = this.OcaGroup;
            ocaType = this.OcaType;
            transmit = this.Transmit;
            outsideRth = this.OutsideRth;
            observedAt = this.ObservedAt;
        }
    }

    private sealed partial class ExecutionRecord : IEquatable<ExecutionRecord>
    {
        private readonly string id;
        private readonly long orderId;
        private readonly long conid;
        private readonly string securityType;
        private readonly string account;
        private readonly string side;
        private readonly decimal quantity;
        private readonly decimal price;
        private readonly long timestamp;
        private readonly int nativeId;
        private readonly int clientId;
        private readonly string reference;

        /// <summary>
        /// NativeId and ClientId may be omitted and then default to 0 and -1, so callers that leave
        /// them out are indistinguishable from callers that pass those values.
        /// </summary>
        public ExecutionRecord(string Id, long OrderId, long Conid, string SecurityType, string Account, string Side, decimal Quantity, decimal Price, long Timestamp, int NativeId = 0, int ClientId = -1, string Reference = "")
        {
            id = Id;
            orderId = OrderId;
            conid = Conid;
            securityType = SecurityType;
            account = Account;
            side = Side;
            quantity = Quantity;
            price = Price;
            timestamp = Timestamp;
            nativeId = NativeId;
            clientId = ClientId;
            reference = Reference;
        }

        /// <summary>
        /// Both records are sealed, so this is always the type itself. It exists only so equality
        /// can compare it.
        /// </summary>
        private System.Type EqualityContract
        {
            get { return typeof(ExecutionRecord); }
        }

        /// <summary>
        /// Init accessors let an object initializer override a constructor value once, during
        /// creation. After that, the readonly fields never change.
        /// </summary>
        public string Id { get => id; init => id = value; }
        public long OrderId { get => orderId; init => orderId = value; }
        public long Conid { get => conid; init => conid = value; }
        public string SecurityType { get => securityType; init => securityType = value; }
        public string Account { get => account; init => account = value; }
        public string Side { get => side; init => side = value; }
        public decimal Quantity { get => quantity; init => quantity = value; }
        public decimal Price { get => price; init => price = value; }
        public long Timestamp { get => timestamp; init => timestamp = value; }
        public int NativeId { get => nativeId; init => nativeId = value; }
        public int ClientId { get => clientId; init => clientId = value; }
        public string Reference { get => reference; init => reference = value; }

        public override string ToString()
        {
            System.Text.StringBuilder builder = new();
            builder.Append(Resources.Messages.pD());
            builder.Append(Resources.Messages.B());
            // The space goes before the closing brace only when AppendProperties reports that it
            // wrote members.
            if (AppendProperties(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }
    }
}
