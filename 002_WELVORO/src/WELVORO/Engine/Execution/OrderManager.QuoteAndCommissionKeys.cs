/*
 * Defines the small value types and mutable holders that OrderManager uses to key and accumulate
 * quote and commission data. ObservedQuote captures a bid/ask pair at a timestamp.
 * CommissionGroupKey pairs a scope identity with a group id. Three composite keys embed it, adding
 * a component index and period, an order identity and lifecycle, or an execution account and
 * period. Every key compares all of its fields for equality and combines them in a fixed order for
 * hashing, so equality on the outer key cascades into the nested group key.
 * CommissionPeriodAmounts and DueCommissionLiability are reference types whose amounts are filled
 * in after construction.
 */
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    private readonly partial struct ObservedQuote : IEquatable<ObservedQuote>
    {
        /// <summary>
        /// Values are stored exactly as given: nothing here requires Bid to be at or below Ask or
        /// constrains the DateTime Kind, so a crossed or zero quote is still representable.
        /// </summary>
        public ObservedQuote(DateTime Timestamp, decimal Bid, decimal Ask)
        {
            this.Timestamp = Timestamp;
            this.Bid = Bid;
            this.Ask = Ask;
        }

        public DateTime Timestamp { get; init; }
        public decimal Bid { get; init; }
        public decimal Ask { get; init; }

        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append(nameof(ObservedQuote));
            builder.Append("{ ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Timestamp = ");
            // DateTime.ToString() uses the current culture's general format without fractional
            // seconds, so two quotes 10 ms apart can print identically while still comparing
            // unequal.
            builder.Append(Timestamp.ToString());
            builder.Append(", ");
            builder.Append("Bid = ");
            // Decimal text keeps its scale, so a Bid of 1.50m prints "1.50" and 1.5m prints "1.5",
            // even though the two values are equal and hash alike.
            builder.Append(Bid.ToString());
            builder.Append(", ");
            builder.Append("Ask = ");
            builder.Append(Ask.ToString());
            return true;
        }

        public static bool operator !=(ObservedQuote left, ObservedQuote right) => !(left == right);

        public static bool operator ==(ObservedQuote left, ObservedQuote right) => left.Equals(right);

        public override int GetHashCode()
        {
            // Each step multiplies the running hash by a fixed constant and adds the next field's
            // hash, so field order matters; in an unchecked context the products wrap instead of
            // throwing.
            return (EqualityComparer<DateTime>.Default.GetHashCode(Timestamp) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(Bid)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(Ask);
        }

        public override bool Equals(object obj)
        {
            // A null or differently typed argument fails the type test and yields false; otherwise
            // the unboxed copy goes to the typed Equals.
            return obj is ObservedQuote && Equals((ObservedQuote)obj);
        }
    }
    private readonly partial struct CommissionGroupKey : IEquatable<CommissionGroupKey>
    {
        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append(nameof(CommissionGroupKey));
            builder.Append("{ ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("ScopeIdentity = ");
            // Appending a null string adds nothing, so a null ScopeIdentity prints as
            // "ScopeIdentity = , " rather than failing.
            builder.Append(ScopeIdentity);
            builder.Append(", ");
            builder.Append("GroupId = ");
            builder.Append(GroupId);
            return true;
        }

        public static bool operator !=(CommissionGroupKey left, CommissionGroupKey right) => !(left == right);

        public static bool operator ==(CommissionGroupKey left, CommissionGroupKey right) => left.Equals(right);

        public override int GetHashCode()
        {
            // Hash and equality both read ScopeIdentity and GroupId. Keep these two methods over the
            // same pair so that keys comparing equal always hash alike.
            return (EqualityComparer<string>.Default.GetHashCode(ScopeIdentity) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(GroupId);
        }

        public override bool Equals(object obj)
        {
            // Boxed comparisons route here, so a key stored as object still matches a key that is
            // equal by value.
            return obj is CommissionGroupKey && Equals((CommissionGroupKey)obj);
        }

        public bool Equals(CommissionGroupKey other)
        {
            // The default string comparer is ordinal and case-sensitive, so "Desk" and "desk" form
            // different groups; two null ids count as equal.
            return EqualityComparer<string>.Default.Equals(ScopeIdentity, other.ScopeIdentity) && EqualityComparer<string>.Default.Equals(GroupId, other.GroupId);
        }

        /// <summary>
        /// Lets callers write var (scope, group) = key; the out parameters follow the same order as
        /// equality.
        /// </summary>
        public void Deconstruct(out string ScopeIdentity, out string GroupId)
        {
            ScopeIdentity = this.ScopeIdentity;
            GroupId = this.GroupId;
        }
    }
    /// <summary>
    /// Identifies one commission component of a group within one period; two keys match only if the
    /// group, ComponentIndex and PeriodKey all agree.
    /// </summary>
    private readonly struct CommissionComponentPeriodKey : IEquatable<CommissionComponentPeriodKey>
    {
        public CommissionComponentPeriodKey(CommissionGroupKey Group, int ComponentIndex, int PeriodKey)
        {
            this.Group = Group;
            this.ComponentIndex = ComponentIndex;
            this.PeriodKey = PeriodKey;
        }

        public CommissionGroupKey Group { get; init; }
        public int ComponentIndex { get; init; }
        public int PeriodKey { get; init; }

        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append(nameof(CommissionComponentPeriodKey));
            builder.Append("{ ");
            // PrintMembers always returns true, so a space always precedes the closing brace, e.g.
            // CommissionComponentPeriodKey{ Group = CommissionGroupKey{ ScopeIdentity = s, GroupId = g }, ComponentIndex = 2, PeriodKey = 7 }.
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Group = ");
            // The nested group renders through its own ToString, which produces the embedded
            // braces in the printed form.
            builder.Append(Group.ToString());
            builder.Append(", ");
            builder.Append("ComponentIndex = ");
            builder.Append(ComponentIndex.ToString());
            builder.Append(", ");
            builder.Append("PeriodKey = ");
            builder.Append(PeriodKey.ToString());
            return true;
        }

        public static bool operator !=(CommissionComponentPeriodKey left, CommissionComponentPeriodKey right) => !(left == right);

        public static bool operator ==(CommissionComponentPeriodKey left, CommissionComponentPeriodKey right) => left.Equals(right);

        public override int GetHashCode()
        {
            // The group's hash comes from CommissionGroupKey's own override, so any change to
            // which fields that key hashes flows into this hash too.
            return (EqualityComparer<CommissionGroupKey>.Default.GetHashCode(Group) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(ComponentIndex)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(PeriodKey);
        }

        public override bool Equals(object obj)
        {
            return obj is CommissionComponentPeriodKey && Equals((CommissionComponentPeriodKey)obj);
        }

        public bool Equals(CommissionComponentPeriodKey other)
        {
            // The && chain short-circuits, so the nested string comparisons in Group run first and
            // the integer checks run only when the groups match.
            return EqualityComparer<CommissionGroupKey>.Default.Equals(Group, other.Group) && EqualityComparer<int>.Default.Equals(ComponentIndex, other.ComponentIndex) && EqualityComparer<int>.Default.Equals(PeriodKey, other.PeriodKey);
        }

        /// <summary>
        /// Out order matches the constructor, so var (group, index, period) = key reads the fields
        /// back in order.
        /// </summary>
        public void Deconstruct(out CommissionGroupKey Group, out int ComponentIndex, out int PeriodKey)
        {
            Group = this.Group;
            ComponentIndex = this.ComponentIndex;
            PeriodKey = this.PeriodKey;
        }
    }
    /// <summary>
    /// Keys commission data by order within a group: the same OrderId under a different
    /// IdentityDomain or LifecycleKey gives a distinct key, so an id repeated across domains or
    /// lifecycles does not collide.
    /// </summary>
    private readonly struct CommissionOrderKey : IEquatable<CommissionOrderKey>
    {
        public CommissionOrderKey(CommissionGroupKey Group, string IdentityDomain, long OrderId, int LifecycleKey)
        {
            this.Group = Group;
            this.IdentityDomain = IdentityDomain;
            this.OrderId = OrderId;
            this.LifecycleKey = LifecycleKey;
        }

        public CommissionGroupKey Group { get; init; }
        public string IdentityDomain { get; init; }
        public long OrderId { get; init; }
        public int LifecycleKey { get; init; }

        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append(nameof(CommissionOrderKey));
            builder.Append("{ ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Group = ");
            builder.Append(Group.ToString());
            builder.Append(", ");
            builder.Append("IdentityDomain = ");
            builder.Append(IdentityDomain);
            builder.Append(", ");
            builder.Append("OrderId = ");
            builder.Append(OrderId.ToString());
            builder.Append(", ");
            builder.Append("LifecycleKey = ");
            builder.Append(LifecycleKey.ToString());
            return true;
        }

        public static bool operator !=(CommissionOrderKey left, CommissionOrderKey right) => !(left == right);

        public static bool operator ==(CommissionOrderKey left, CommissionOrderKey right) => left.Equals(right);

        public override int GetHashCode()
        {
            // Four fields fold in the order Group, IdentityDomain, OrderId, LifecycleKey; a null
            // IdentityDomain contributes 0 from the default comparer.
            return ((EqualityComparer<CommissionGroupKey>.Default.GetHashCode(Group) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(IdentityDomain)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(OrderId)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(LifecycleKey);
        }

        public override bool Equals(object obj)
        {
            return obj is CommissionOrderKey && Equals((CommissionOrderKey)obj);
        }

        public bool Equals(CommissionOrderKey other)
        {
            // IdentityDomain is compared ordinally, like the group strings, so case differences
            // keep keys apart.
            return EqualityComparer<CommissionGroupKey>.Default.Equals(Group, other.Group) && EqualityComparer<string>.Default.Equals(IdentityDomain, other.IdentityDomain) && EqualityComparer<long>.Default.Equals(OrderId, other.OrderId) && EqualityComparer<int>.Default.Equals(LifecycleKey, other.LifecycleKey);
        }

        public void Deconstruct(out CommissionGroupKey Group, out string IdentityDomain, out long OrderId, out int LifecycleKey)
        {
            Group = this.Group;
            IdentityDomain = this.IdentityDomain;
            OrderId = this.OrderId;
            LifecycleKey = this.LifecycleKey;
        }
    }
    /// <summary>
    /// Keys a group's totals for one execution account in one period; the account comes first here,
    /// unlike the other composite keys, but equality still requires all three fields to match.
    /// </summary>
    private readonly struct CommissionAccountPeriodKey : IEquatable<CommissionAccountPeriodKey>
    {
        public CommissionAccountPeriodKey(string ExecutionAccountId, CommissionGroupKey Group, int PeriodKey)
        {
            this.ExecutionAccountId = ExecutionAccountId;
            this.Group = Group;
            this.PeriodKey = PeriodKey;
        }

        public string ExecutionAccountId { get; init; }
        public CommissionGroupKey Group { get; init; }
        public int PeriodKey { get; init; }

        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append(nameof(CommissionAccountPeriodKey));
            builder.Append("{ ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("ExecutionAccountId = ");
            builder.Append(ExecutionAccountId);
            builder.Append(", ");
            builder.Append("Group = ");
            builder.Append(Group.ToString());
            builder.Append(", ");
            builder.Append("PeriodKey = ");
            builder.Append(PeriodKey.ToString());
            return true;
        }

        public static bool operator !=(CommissionAccountPeriodKey left, CommissionAccountPeriodKey right) => !(left == right);

        public static bool operator ==(CommissionAccountPeriodKey left, CommissionAccountPeriodKey right) => left.Equals(right);

        public override int GetHashCode()
        {
            // The field order here, account then group then period, differs from
            // CommissionComponentPeriodKey, so the two key types mix their parts differently.
            return (EqualityComparer<string>.Default.GetHashCode(ExecutionAccountId) * -1521134295 + EqualityComparer<CommissionGroupKey>.Default.GetHashCode(Group)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(PeriodKey);
        }

        public override bool Equals(object obj)
        {
            return obj is CommissionAccountPeriodKey && Equals((CommissionAccountPeriodKey)obj);
        }

        public bool Equals(CommissionAccountPeriodKey other)
        {
            return EqualityComparer<string>.Default.Equals(ExecutionAccountId, other.ExecutionAccountId) && EqualityComparer<CommissionGroupKey>.Default.Equals(Group, other.Group) && EqualityComparer<int>.Default.Equals(PeriodKey, other.PeriodKey);
        }

        public void Deconstruct(out string ExecutionAccountId, out CommissionGroupKey Group, out int PeriodKey)
        {
            ExecutionAccountId = this.ExecutionAccountId;
            Group = this.Group;
            PeriodKey = this.PeriodKey;
        }
    }
    /// <summary>
    /// Holds per-component amounts for one period; both arrays share one length, set at
    /// construction, and each slot lines up with a component position.
    /// </summary>
    private sealed class CommissionPeriodAmounts
    {
        public CommissionPeriodAmounts(int componentCount)
        {
            // A componentCount of zero gives empty arrays, and a negative count throws
            // OverflowException; every element starts at 0m.
            RawAmounts = new decimal[componentCount];
            AssessedAmounts = new decimal[componentCount];
        }

        /// <summary>
        /// The getters return the live arrays, so callers update amounts by writing elements in
        /// place and no copy is taken.
        /// </summary>
        public decimal[] RawAmounts { get; }
        public decimal[] AssessedAmounts { get; }
        /// <summary>
        /// Starts at 0m and is the only member that can be replaced after construction.
        /// </summary>
        public decimal Notional { get; set; }
    }
    /// <summary>
    /// Records a commission due for one account and period; apart from RawLiability, every value is
    /// fixed at construction.
    /// </summary>
    private sealed class DueCommissionLiability
    {
        public DueCommissionLiability(CommissionScheduleState state, Symbol representativeSymbol, string executionAccountId, int periodKey, DateTime dueUtc)
        {
            State = state;
            RepresentativeSymbol = representativeSymbol;
            ExecutionAccountId = executionAccountId;
            PeriodKey = periodKey;
            DueUtc = dueUtc;
        }

        public CommissionScheduleState State { get; }
        public Symbol RepresentativeSymbol { get; }
        public string ExecutionAccountId { get; }
        public int PeriodKey { get; }
        public DateTime DueUtc { get; }
        /// <summary>
        /// Starts at 0m and is the only settable member, so the liability can be added to after the
        /// object is created.
        /// </summary>
        public decimal RawLiability { get; set; }
    }
}
