/*
 * Gives two nested types that hold order and execution data a fixed shape for copying, comparing,
 * hashing, deconstructing and printing. TrackedOrder carries twenty-four members, and every
 * member-wise routine here walks them in the same declaration order: the copy constructor and
 * Clone15 duplicate them, Equals and GetHashCode compare and mix them, Deconstruct hands them out,
 * and AppendTo writes them as label and value pairs. ExecutionRecord keeps its twelve values in
 * readonly fields behind init-only properties, so it cannot change once construction and any
 * object initializer finish. Its ToString wraps the text from AppendProperties between leading
 * text and a closing brace.
 */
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
using WELVORO.Core.LiveBroker;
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
    private sealed partial record TrackedOrder : IEquatable<TrackedOrder>
    {
        /// <summary>
        /// Copies all twenty-four members one by one. String members share the same string objects,
        /// which is harmless because strings are immutable. Clone15 builds its copies through this
        /// constructor, so a member added to the record must also be copied here, or clones will
        /// hold that member's default value.
        /// </summary>
        private TrackedOrder(TrackedOrder original)
        {
            Id = original.Id;
            NativeId = original.NativeId;
            Conid = original.Conid;
            SecurityType = original.SecurityType;
            Account = original.Account;
            ClientId = original.ClientId;
            PermId = original.PermId;
            Reference = original.Reference;
            Side = original.Side;
            Quantity = original.Quantity;
            Type = original.Type;
            Tif = original.Tif;
            Limit = original.Limit;
            Stop = original.Stop;
            Status = original.Status;
            Filled = original.Filled;
            AverageFillPrice = original.AverageFillPrice;
            Updated = original.Updated;
            ParentId = original.ParentId;
            OcaGroup = original.OcaGroup;
            OcaType = original.OcaType;
            Transmit = original.Transmit;
            OutsideRth = original.OutsideRth;
            ObservedAt = original.ObservedAt;
        }

        private bool AppendTo(StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException when the stack is nearly used up, so very
            // deep nested formatting fails with a catchable exception instead of overflowing the
            // stack.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            // Each member is written as a piece of text from Resources.Messages followed by the
            // member's value, in declaration order. This order should stay in step with the other
            // member-wise routines so the output reads the same way Deconstruct and the copy
            // constructor list members.
            builder.Append(Resources.Messages.In());
            builder.Append(Id.ToString());
            builder.Append(Resources.Messages.Px());
            builder.Append(NativeId.ToString());
            builder.Append(Resources.Messages.c());
            builder.Append(Conid.ToString());
            builder.Append(Resources.Messages.Gt());
            // The cast selects Append(object), which appends nothing for null, so a null string
            // member prints as an empty value instead of throwing.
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
            // For a null Limit, Nullable ToString returns an empty string, so a missing limit or
            // stop price prints as nothing after its label.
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
            // Always returns true, meaning members were written. In the matching
            // ExecutionRecord.ToString pattern, a true result makes the caller add a space before
            // the closing brace.
            return true;
        }

        /// <summary>
        /// Uses the same members as Equals, so two orders that compare equal always get the same
        /// hash code, which dictionary and set lookups rely on.
        /// </summary>
        public override int GetHashCode()
        {
            // Seeding with EqualityContract makes the hash depend on the runtime type, the same
            // type that Equals also checks.
            int hash = EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract);
            // Each step multiplies the running hash and adds the next member's hash. For example,
            // with a seed of 1 and Id 5, where a long's hash is 5, the result is 1 * -1521134295 +
            // 5 = -1521134290. The member order therefore changes the final value.
            hash = hash * -1521134295 + EqualityComparer<long>.Default.GetHashCode(Id);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(NativeId);
            hash = hash * -1521134295 + EqualityComparer<long>.Default.GetHashCode(Conid);
            // The default comparer returns 0 for a null string, so null members hash without
            // throwing.
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(SecurityType);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Account);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(ClientId);
            hash = hash * -1521134295 + EqualityComparer<long>.Default.GetHashCode(PermId);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Reference);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Side);
            // Decimal hashing ignores trailing zeros, so quantities 1.0m and 1.00m hash alike,
            // which matches decimal equality treating them as equal.
            hash = hash * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(Quantity);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Type);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Tif);
            // Nullable comparison treats two nulls as equal, and double.Equals treats two NaN
            // values as equal, so such Limit or Stop values do not make otherwise identical orders
            // unequal.
            hash = hash * -1521134295 + EqualityComparer<double?>.Default.GetHashCode(Limit);
            hash = hash * -1521134295 + EqualityComparer<double?>.Default.GetHashCode(Stop);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Status);
            hash = hash * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(Filled);
            hash = hash * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(AverageFillPrice);
            hash = hash * -1521134295 + EqualityComparer<long>.Default.GetHashCode(Updated);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(ParentId);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(OcaGroup);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(OcaType);
            hash = hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(Transmit);
            hash = hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(OutsideRth);
            hash = hash * -1521134295 + EqualityComparer<long>.Default.GetHashCode(ObservedAt);
            return hash;
        }

        public bool Equals(TrackedOrder other)
        {
            // Comparing an instance with itself returns at once, without walking all twenty-four
            // members.
            if ((object)this == (object)other)
            {
                return true;
            }
            // A null other gives false. Then the runtime types must match, and the members are
            // compared in order, stopping at the first difference. Strings compare ordinally and
            // case-sensitively, so an Account differing only in letter case makes two orders
            // unequal.
            return (object)other != null
                && EqualityContract == other.EqualityContract
                && EqualityComparer<long>.Default.Equals(Id, other.Id)
                && EqualityComparer<int>.Default.Equals(NativeId, other.NativeId)
                && EqualityComparer<long>.Default.Equals(Conid, other.Conid)
                && EqualityComparer<string>.Default.Equals(SecurityType, other.SecurityType)
                && EqualityComparer<string>.Default.Equals(Account, other.Account)
                && EqualityComparer<int>.Default.Equals(ClientId, other.ClientId)
                && EqualityComparer<long>.Default.Equals(PermId, other.PermId)
                && EqualityComparer<string>.Default.Equals(Reference, other.Reference)
                && EqualityComparer<string>.Default.Equals(Side, other.Side)
                && EqualityComparer<decimal>.Default.Equals(Quantity, other.Quantity)
                && EqualityComparer<string>.Default.Equals(Type, other.Type)
                && EqualityComparer<string>.Default.Equals(Tif, other.Tif)
                && EqualityComparer<double?>.Default.Equals(Limit, other.Limit)
                && EqualityComparer<double?>.Default.Equals(Stop, other.Stop)
                && EqualityComparer<string>.Default.Equals(Status, other.Status)
                && EqualityComparer<decimal>.Default.Equals(Filled, other.Filled)
                && EqualityComparer<decimal>.Default.Equals(AverageFillPrice, other.AverageFillPrice)
                && EqualityComparer<long>.Default.Equals(Updated, other.Updated)
                && EqualityComparer<int>.Default.Equals(ParentId, other.ParentId)
                && EqualityComparer<string>.Default.Equals(OcaGroup, other.OcaGroup)
                && EqualityComparer<int>.Default.Equals(OcaType, other.OcaType)
                && EqualityComparer<bool>.Default.Equals(Transmit, other.Transmit)
                && EqualityComparer<bool>.Default.Equals(OutsideRth, other.OutsideRth)
                && EqualityComparer<long>.Default.Equals(ObservedAt, other.ObservedAt);
        }

        /// <summary>
        /// Returns a new instance that is equal by value but never the same Reference.
        /// </summary>
        public TrackedOrder Clone15()
        {
            // The result compares equal and hashes equal to this instance, so value-keyed
            // collections treat the two as one entry, while reference checks see two objects.
            return new TrackedOrder(this);
        }

        /// <summary>
        /// The out parameters follow the same order as the copy constructor, so positional
        /// deconstruction such as var (id, nativeId, ...) = order binds by position. Most
        /// parameters share their names with properties and hide them, which is why each value is
        /// read through this.
        /// </summary>
        public void Deconstruct(out long id, out int NativeId, out long Conid, out string SecurityType, out string Account, out int ClientId, out long PermId, out string Reference, out string Side, out decimal Quantity, out string type, out string Tif, out double? Limit, out double? Stop, out string Status, out decimal Filled, out decimal AverageFillPrice, out long Updated, out int ParentId, out string OcaGroup, out int OcaType, out bool Transmit, out bool OutsideRth, out long ObservedAt)
        {
            id = this.Id;
            NativeId = this.NativeId;
            Conid = this.Conid;
            SecurityType = this.SecurityType;
            Account = this.Account;
            ClientId = this.ClientId;
            PermId = this.PermId;
            Reference = this.Reference;
            Side = this.Side;
            Quantity = this.Quantity;
            // The lowercase parameter type receives the Type property. Only this parameter and id
            // differ in case from their properties.
            type = this.Type;
            Tif = this.Tif;
            Limit = this.Limit;
            Stop = this.Stop;
            Status = this.Status;
            Filled = this.Filled;
            AverageFillPrice = this.AverageFillPrice;
            Updated = this.Updated;
            ParentId = this.ParentId;
            OcaGroup = this.OcaGroup;
            OcaType = this.OcaType;
            Transmit = this.Transmit;
            OutsideRth = this.OutsideRth;
            ObservedAt = this.ObservedAt;
        }
    }

    private sealed partial class ExecutionRecord : IEquatable<ExecutionRecord>
    {
        /// <summary>
        /// These readonly fields are written only by the constructor and the init accessors below,
        /// so an ExecutionRecord cannot change after its initializer finishes.
        /// </summary>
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
        /// NativeId defaults to 0, ClientId to -1 and Reference to an empty string, so callers that
        /// omit them still get non-null values, and -1 stays distinct from a real client id of 0.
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
        /// Returns a fixed type. Because the class is sealed, every instance reports the same
        /// value.
        /// </summary>
        private System.Type EqualityContract
        {
            get { return typeof(ExecutionRecord); }
        }

        /// <summary>
        /// The init accessors let an object initializer replace a constructor value. For example,
        /// new ExecutionRecord(..., Price: 5m, ...) { Price = 10m } ends with Price 10.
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
            // A space is added only when AppendProperties reports that it wrote members, so an
            // empty member list gives no stray space before the brace.
            if (AppendProperties(builder))
            {
                builder.Append(' ');
            }
            // The closing brace is always written, even when no members were appended.
            builder.Append('}');
            return builder.ToString();
        }
    }
}
