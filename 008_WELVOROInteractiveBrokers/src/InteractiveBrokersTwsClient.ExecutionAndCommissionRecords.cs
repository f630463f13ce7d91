/*
 * Defines three immutable value types nested in the TWS client: an execution fill, the commission
 * charged against it, and a versioned snapshot that bundles owned orders, tracked orders,
 * executions and commissions. ExecutionRecord and CommissionRecord compare by value over every
 * field plus an exact type check. They hash the same fields with a fixed multiplier, copy
 * themselves through a private copy constructor and deconstruct in constructor order. Text output
 * comes from a ToString that calls a per-type AppendProperties, which writes resource-supplied
 * labels, each followed by a property value. The equality operators first test reference identity
 * and then defer to the typed Equals.
 */
using System;
using System.Collections.Generic;
using System.Text;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers
{
	public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
        {
		    private sealed partial class ExecutionRecord :
		        System.IEquatable<ExecutionRecord>
		    {
		        /// <summary>
		        /// Writes each label from Resources.Messages followed by the matching property, in
		        /// the same order in which the fields are compared and deconstructed. It always
		        /// returns true, which the ToString pattern in this file uses to add a space before
		        /// the closing brace.
		        /// </summary>
		        private bool AppendProperties(
		            StringBuilder builder)
		        {
		            // Throws InsufficientExecutionStackException instead of overflowing the stack
		            // if formatting recurses too deeply through nested values.
		            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

		            builder.Append(Resources.Messages.In());

		            builder.Append(Id);

		            builder.Append(Resources.Messages.pd());

		            builder.Append(OrderId);

		            builder.Append(Resources.Messages.c());

		            builder.Append(Conid);

		            builder.Append(Resources.Messages.Gt());

		            builder.Append(SecurityType);

		            builder.Append(Resources.Messages.PY());

		            builder.Append(Account);

		            builder.Append(Resources.Messages.BQ());

		            builder.Append(Side);

		            builder.Append(Resources.Messages.Mg());

		            builder.Append(Quantity);

		            builder.Append(Resources.Messages.Cj());

		            builder.Append(Price);

		            builder.Append(Resources.Messages.Px());

		            builder.Append(Timestamp);

		            builder.Append(Resources.Messages.MH());

		            builder.Append(NativeId);

		            builder.Append(Resources.Messages.Py());

		            builder.Append(ClientId);

		            builder.Append(Resources.Messages.Mf());

		            builder.Append(Reference);

		            return true;
		        }

		        /// <summary>
		        /// Defined as the negation of ==, so the two operators can never disagree; null !=
		        /// null is false.
		        /// </summary>
		        public static bool operator !=(ExecutionRecord? left, ExecutionRecord? right)
		        {
		            return !(left == right);
		        }

		        /// <summary>
		        /// Handles null on either side. Two nulls, or the same instance, are equal through
		        /// ReferenceEquals, and a null left with a non-null right is unequal. Otherwise the
		        /// typed Equals decides, and it returns false for a null right.
		        /// </summary>
		        public static bool operator ==(ExecutionRecord? left, ExecutionRecord? right)
		        {
		            if (ReferenceEquals(left, right))
		            {
		                return true;
		            }

		            return left is not null && left.Equals(right);
		        }

		        /// <summary>
		        /// Folds the type hash and each field hash into one value as h = h * -1521134295 +
		        /// fieldHash, in the same field order as Equals, so equal records always get equal
		        /// hashes. The multiplications overflow and wrap under C#'s default unchecked
		        /// arithmetic, and null strings hash to 0 through the default comparer.
		        /// </summary>
		        public override int GetHashCode()
		        {
		            return (((((((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) *
		                -1521134295 + EqualityComparer<string>.Default.GetHashCode(id)) * -1521134295
		                + EqualityComparer<long>.Default.GetHashCode(orderId)) * -1521134295 +
		                EqualityComparer<long>.Default.GetHashCode(conid)) * -1521134295 +
		                EqualityComparer<string>.Default.GetHashCode(securityType)) * -1521134295 +
		                EqualityComparer<string>.Default.GetHashCode(account)) * -1521134295 +
		                EqualityComparer<string>.Default.GetHashCode(side)) * -1521134295 +
		                EqualityComparer<decimal>.Default.GetHashCode(quantity)) * -1521134295 +
		                EqualityComparer<decimal>.Default.GetHashCode(price)) * -1521134295 +
		                EqualityComparer<long>.Default.GetHashCode(timestamp)) * -1521134295 +
		                EqualityComparer<int>.Default.GetHashCode(nativeId)) * -1521134295 +
		                EqualityComparer<int>.Default.GetHashCode(clientId)) * -1521134295 +
		                EqualityComparer<string>.Default.GetHashCode(reference);
		        }

		        /// <summary>
		        /// Any object that is not an ExecutionRecord becomes null through the as cast and
		        /// so compares unequal.
		        /// </summary>
		        public override bool Equals(object? obj)
		        {
		            return Equals(obj as ExecutionRecord);
		        }

		        /// <summary>
		        /// Compares every field, not just Id, so two fills with the same Id but a different
		        /// Reference are unequal. Decimals compare by numeric value: a Quantity of 2.0m
		        /// equals 2.00m, and their hashes match too.
		        /// </summary>
		        public bool Equals(ExecutionRecord? other)
		        {
		            if (ReferenceEquals(this, other))
		            {
		                return true;
		            }

		            // EqualityContract is checked first; because the class is sealed, it is the
		            // same type on both sides whenever other is not null.
		            return other is not null &&
		                EqualityContract == other.EqualityContract &&
		                EqualityComparer<string>.Default.Equals(id, other.id) &&
		                EqualityComparer<long>.Default.Equals(orderId, other.orderId) &&
		                EqualityComparer<long>.Default.Equals(conid, other.conid) &&
		                EqualityComparer<string>.Default.Equals(securityType, other.securityType) &&
		                EqualityComparer<string>.Default.Equals(account, other.account) &&
		                EqualityComparer<string>.Default.Equals(side, other.side) &&
		                EqualityComparer<decimal>.Default.Equals(quantity, other.quantity) &&
		                EqualityComparer<decimal>.Default.Equals(price, other.price) &&
		                EqualityComparer<long>.Default.Equals(timestamp, other.timestamp) &&
		                EqualityComparer<int>.Default.Equals(nativeId, other.nativeId) &&
		                EqualityComparer<int>.Default.Equals(clientId, other.clientId) &&
		                EqualityComparer<string>.Default.Equals(reference, other.reference);
		        }

		        /// <summary>
		        /// Returns a new instance with every field copied. The fields are strings and value
		        /// types, so the copy shares nothing that can change.
		        /// </summary>
		        public ExecutionRecord Clone16()
		        {
		            return new ExecutionRecord(this);
		        }

		        /// <summary>
		        /// Private, so copies are made only through Clone16; it reads the backing fields
		        /// directly rather than the properties.
		        /// </summary>
		        private ExecutionRecord(ExecutionRecord original)
		        {
		            id = original.id;

		            orderId = original.orderId;

		            conid = original.conid;

		            securityType = original.securityType;

		            account = original.account;

		            side = original.side;

		            quantity = original.quantity;

		            price = original.price;

		            timestamp = original.timestamp;

		            nativeId = original.nativeId;

		            clientId = original.clientId;

		            reference = original.reference;
		        }

		        /// <summary>
		        /// The out parameters follow constructor order, which positional deconstruction
		        /// such as var (id, orderId, ...) = record depends on. Reordering them silently
		        /// swaps values at every call site whose types still line up.
		        /// </summary>
		        public void Deconstruct(
		            out string id,
		            out long orderId,
		            out long conid,
		            out string securityType,
		            out string account,
		            out string side,
		            out decimal quantity,
		            out decimal price,
		            out long timestamp,
		            out int nativeId,
		            out int clientId,
		            out string reference)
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
		    }

		    /// <summary>
		    /// Holds a commission amount and its currency, keyed by Id. It is compared, hashed,
		    /// copied and printed the same way as ExecutionRecord.
		    /// </summary>
		    private sealed class CommissionRecord :
		        System.IEquatable<CommissionRecord>
		    {
		        /// <summary>
		        /// Stores the arguments as given with no validation. A null Id or Currency is
		        /// accepted; it then hashes to 0 and compares equal only to another null.
		        /// </summary>
		        public CommissionRecord(
		            string Id,
		            decimal Amount,
		            string Currency)
		        {
		            id = Id;

		            amount = Amount;

		            currency = Currency;
		        }

		        private readonly string id;

		        private readonly decimal amount;

		        private readonly string currency;

		        /// <summary>
		        /// Constant for this sealed type; it takes part in Equals and GetHashCode so that
		        /// the type itself is part of equality.
		        /// </summary>
		        private System.Type EqualityContract
		        {
		            get
		            {
		                return typeof(CommissionRecord);
		            }
		        }

		        public string Id
		        {
		            get
		            {
		                return id;
		            }
		            // The init accessor lets an object initializer set the readonly field right
		            // after the constructor runs. Nothing can change the field once construction
		            // ends.
		            init
		            {
		                id = value;
		            }
		        }

		        public decimal Amount
		        {
		            get
		            {
		                return amount;
		            }
		            init
		            {
		                amount = value;
		            }
		        }

		        public string Currency
		        {
		            get
		            {
		                return currency;
		            }
		            init
		            {
		                currency = value;
		            }
		        }

		        /// <summary>
		        /// Builds the text as a type label, an opening piece, the property list, a space
		        /// and a closing brace. The space is added only because AppendProperties returns
		        /// true.
		        /// </summary>
		        public override string ToString()
		        {
		            StringBuilder stringBuilder = new StringBuilder();
		            stringBuilder.Append(Resources.Messages.pE());
		            stringBuilder.Append(Resources.Messages.B());
		            if (this.AppendProperties(stringBuilder))
		            {
		                stringBuilder.Append(' ');
		            }

		            stringBuilder.Append('}');
		            return stringBuilder.ToString();
		        }

		        /// <summary>
		        /// Appends Id, Amount and Currency, each after its own resource label, with the
		        /// same stack guard as ExecutionRecord.
		        /// </summary>
		        private bool AppendProperties(StringBuilder builder)
		        {
		            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
		            builder.Append(Resources.Messages.In());
		            builder.Append(Id);
		            builder.Append(Resources.Messages.pe());
		            builder.Append(Amount);
		            builder.Append(Resources.Messages.Bj());
		            builder.Append(Currency);
		            return true;
		        }

		        public static bool operator !=(CommissionRecord? left, CommissionRecord? right)
		        {
		            return !(left == right);
		        }

		        public static bool operator ==(CommissionRecord? left, CommissionRecord? right)
		        {
		            if (ReferenceEquals(left, right))
		            {
		                return true;
		            }

		            return left is not null && left.Equals(right);
		        }

		        /// <summary>
		        /// With k = -1521134295 and each letter standing for that field's default-comparer
		        /// hash, the result is ((T * k + I) * k + A) * k + C. Changing the order of terms
		        /// changes the hash, so it must stay aligned with Equals only in field set, not
		        /// order.
		        /// </summary>
		        public override int GetHashCode()
		        {
		            return ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) *
		                -1521134295 + EqualityComparer<string>.Default.GetHashCode(id)) * -1521134295
		                + EqualityComparer<decimal>.Default.GetHashCode(amount)) * -1521134295 +
		                EqualityComparer<string>.Default.GetHashCode(currency);
		        }

		        public override bool Equals(object? obj)
		        {
		            return Equals(obj as CommissionRecord);
		        }

		        /// <summary>
		        /// Amounts compare by numeric value, so two records with the same Id and currency
		        /// and amounts of 1.5m and 1.50m are equal.
		        /// </summary>
		        public bool Equals(CommissionRecord? other)
		        {
		            if (ReferenceEquals(this, other))
		            {
		                return true;
		            }

		            return other is not null &&
		                EqualityContract == other.EqualityContract &&
		                EqualityComparer<string>.Default.Equals(id, other.id) &&
		                EqualityComparer<decimal>.Default.Equals(amount, other.amount) &&
		                EqualityComparer<string>.Default.Equals(currency, other.currency);
		        }

		        /// <summary>
		        /// Copies Id, Amount and Currency into a new instance. All three are immutable
		        /// types, so the copy is independent of the original.
		        /// </summary>
		        public CommissionRecord Clone17()
		        {
		            return new CommissionRecord(this);
		        }

		        private CommissionRecord(CommissionRecord original)
		        {
		            id = original.id;

		            amount = original.amount;

		            currency = original.currency;
		        }

		        /// <summary>
		        /// The order is Id, Amount, Currency, matching the constructor.
		        /// </summary>
		        public void Deconstruct(
		            out string id,
		            out decimal amount,
		            out string currency)
		        {
		            id = Id;

		            amount = Amount;

		            currency = Currency;
		        }
		    }

		    private sealed partial class AccountSnapshot :
		        System.IEquatable<AccountSnapshot>
		    {
		        /// <summary>
		        /// Keeps the caller's array instances rather than copying them, so later writes
		        /// into those arrays show through this snapshot. The readonly fields only fix which
		        /// array is referenced, not its contents.
		        /// </summary>
		        public AccountSnapshot(int Version, OrderRecord[] Owned, TrackedOrder[] Orders, ExecutionRecord[] Executions, CommissionRecord[] Commissions)
		        {
		            version = Version;

		            owned = Owned;

		            orderEntries = Orders;

		            executionEntries = Executions;

		            commissionEntries = Commissions;
		        }

		        /// <summary>
		        /// Stored exactly as passed; nothing in this type checks or advances it.
		        /// </summary>
		        private readonly int version;

		        private readonly OrderRecord[] owned;

		        private readonly TrackedOrder[] orderEntries;

		        private readonly ExecutionRecord[] executionEntries;

		        private readonly CommissionRecord[] commissionEntries;

		        private System.Type EqualityContract
		        {
		            get
		            {
		                return typeof(AccountSnapshot);
		            }
		        }

		        public int Version
		        {
		            get
		            {
		                return version;
		            }
		            init
		            {
		                version = value;
		            }
		        }

		        public OrderRecord[] Owned
		        {
		            get
		            {
		                return owned;
		            }
		            init
		            {
		                owned = value;
		            }
		        }

		        public TrackedOrder[] Orders
		        {
		            get
		            {
		                return orderEntries;
		            }
		            init
		            {
		                orderEntries = value;
		            }
		        }

		        public ExecutionRecord[] Executions
		        {
		            get
		            {
		                return executionEntries;
		            }
		            init
		            {
		                executionEntries = value;
		            }
		        }

		        public CommissionRecord[] Commissions
		        {
		            get
		            {
		                return commissionEntries;
		            }
		            init
		            {
		                commissionEntries = value;
		            }
		        }

		        /// <summary>
		        /// Uses the same layout as CommissionRecord.ToString, with the snapshot's own type
		        /// label in front.
		        /// </summary>
		        public override string ToString()
		        {
		            StringBuilder stringBuilder = new StringBuilder();
		            stringBuilder.Append(Resources.Messages.pF());
		            stringBuilder.Append(Resources.Messages.B());
		            if (this.AppendProperties(stringBuilder))
		            {
		                stringBuilder.Append(' ');
		            }

		            stringBuilder.Append('}');
		            return stringBuilder.ToString();
		        }

		        /// <summary>
		        /// Writes Version and then the four arrays in constructor order, each after its
		        /// resource label. The arrays go through StringBuilder.Append(object), so each
		        /// contributes whatever its ToString returns.
		        /// </summary>
		        private bool AppendProperties(StringBuilder builder)
		        {
		            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
		            builder.Append(Resources.Messages.bA());
		            builder.Append(Version);
		            builder.Append(Resources.Messages.pf());
		            builder.Append(Owned);
		            builder.Append(Resources.Messages.pG());
		            builder.Append(Orders);
		            builder.Append(Resources.Messages.pg());
		            builder.Append(Executions);
		            builder.Append(Resources.Messages.pH());
		            builder.Append(Commissions);
		            return true;
		        }

		        public static bool operator !=(AccountSnapshot? left, AccountSnapshot? right)
		        {
		            return !(left == right);
		        }

		        /// <summary>
		        /// Uses the same null and identity handling as the other two types. When the sides
		        /// are different non-null instances, the result is whatever left.Equals(right)
		        /// returns.
		        /// </summary>
		        public static bool operator ==(AccountSnapshot? left, AccountSnapshot? right)
		        {
		            if (ReferenceEquals(left, right))
		            {
		                return true;
		            }

		            return left is not null && left.Equals(right);
		        }
		    }
		}
}
