/*
 * Supplies the value types and the per-schedule holder that OrderManager uses for quotes, bid/ask
 * bars and commission bookkeeping. ObservedQuote gets member-wise equality and deconstruction
 * here. BidAskBar and PendingCommission are immutable structs with record-style ToString, hashing,
 * equality and deconstruction written out by hand. CommissionScheduleState bundles a schedule, its
 * native evaluator, a time zone and a group key with seven decimal arrays, each sized to the
 * evaluator's component count, plus a settable generation counter. A PendingCommission holds a
 * reference to one such state together with its own Generation value, so several entries can point
 * at the same state and its arrays.
 */
using System.Runtime.CompilerServices;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    private readonly partial struct ObservedQuote : IEquatable<ObservedQuote>
    {
        /// <summary>
        /// Compares Timestamp, Bid and Ask in that order and stops at the first mismatch. DateTime
        /// equality looks at ticks alone, so two quotes that differ only in Kind still match.
        /// Decimal equality ignores scale, so a Bid of 1.50 equals a Bid of 1.5.
        /// </summary>
        public bool Equals(ObservedQuote other)
        {
            return EqualityComparer<DateTime>.Default.Equals(Timestamp, other.Timestamp)
                && EqualityComparer<decimal>.Default.Equals(Bid, other.Bid)
                && EqualityComparer<decimal>.Default.Equals(Ask, other.Ask);
        }

        /// <summary>
        /// Lets callers write var (time, bid, ask) = quote. The outputs come in the same Timestamp,
        /// Bid, Ask order that Equals checks.
        /// </summary>
        public void Deconstruct(out DateTime timestamp, out decimal bid, out decimal ask)
        {
            timestamp = Timestamp;
            bid = Bid;
            ask = Ask;
        }
    }

    /// <summary>
    /// Immutable pair of open/high/low/close sets, one for bid prices and one for ask prices, with
    /// value equality over all eight decimals. Nothing here checks that High is at least Low or
    /// that ask lies above bid, so any eight values are stored as given.
    /// </summary>
    private readonly struct BidAskBar : IEquatable<BidAskBar>
    {
        /// <summary>
        /// The parameter names match the property names, so each assignment needs this. to reach
        /// the property rather than the parameter.
        /// </summary>
        public BidAskBar(decimal BidOpen, decimal BidHigh, decimal BidLow, decimal BidClose, decimal AskOpen, decimal AskHigh, decimal AskLow, decimal AskClose)
        {
            this.BidOpen = BidOpen;
            this.BidHigh = BidHigh;
            this.BidLow = BidLow;
            this.BidClose = BidClose;
            this.AskOpen = AskOpen;
            this.AskHigh = AskHigh;
            this.AskLow = AskLow;
            this.AskClose = AskClose;
        }

        /// <summary>
        /// init accessors let an object initializer or a with-expression set single prices on a new
        /// copy, and the value is fixed from then on.
        /// </summary>
        public decimal BidOpen { get; init; }
        public decimal BidHigh { get; init; }
        public decimal BidLow { get; init; }
        public decimal BidClose { get; init; }
        public decimal AskOpen { get; init; }
        public decimal AskHigh { get; init; }
        public decimal AskLow { get; init; }
        public decimal AskClose { get; init; }

        /// <summary>
        /// Builds text of the form QuoteSnapshot { BidOpen = 1.1, ..., AskClose = 1.2 }.
        /// PrintMembers always returns true, so the space before the closing brace is always
        /// written.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.Append("QuoteSnapshot { ");
            if (PrintMembers(s))
            {
                s.Append(' ');
            }
            s.Append('}');
            return s.ToString();
        }

        /// <summary>
        /// Writes all eight prices, bid side first, using decimal.ToString(). That method follows
        /// the current culture, so the decimal separator, and with it the text, can differ between
        /// machines.
        /// </summary>
        private bool PrintMembers(System.Text.StringBuilder s)
        {
            s.Append("BidOpen = ");
            s.Append(BidOpen.ToString());
            s.Append(", BidHigh = ");
            s.Append(BidHigh.ToString());
            s.Append(", BidLow = ");
            s.Append(BidLow.ToString());
            s.Append(", BidClose = ");
            s.Append(BidClose.ToString());
            s.Append(", AskOpen = ");
            s.Append(AskOpen.ToString());
            s.Append(", AskHigh = ");
            s.Append(AskHigh.ToString());
            s.Append(", AskLow = ");
            s.Append(AskLow.ToString());
            s.Append(", AskClose = ");
            s.Append(AskClose.ToString());
            return true;
        }

        /// <summary>
        /// Defined through ==, so the two operators can never disagree.
        /// </summary>
        public static bool operator !=(BidAskBar q1, BidAskBar q2)
        {
            return !(q1 == q2);
        }

        /// <summary>
        /// Calls the typed Equals overload, so comparing two bars needs no boxing.
        /// </summary>
        public static bool operator ==(BidAskBar q1, BidAskBar q2)
        {
            return q1.Equals(q2);
        }

        /// <summary>
        /// Folds the eight field hashes in declaration order, multiplying the running value by
        /// -1521134295 before adding the next one, so the position of each price affects the
        /// result. Equal decimals hash alike whatever their scale, so bars that Equals calls equal
        /// always share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            return ((((((EqualityComparer<decimal>.Default.GetHashCode(BidOpen) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(BidHigh)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(BidLow)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(BidClose)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(AskOpen)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(AskHigh)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(AskLow)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(AskClose);
        }

        /// <summary>
        /// Null, or any object that is not a boxed BidAskBar, gives false. A boxed bar is unboxed
        /// and passed to the typed overload.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is BidAskBar)
            {
                return Equals((BidAskBar)obj);
            }
            return false;
        }

        /// <summary>
        /// Short-circuits at the first differing price, checking the bid fields before the ask
        /// fields. Prices compare by value, so 1.0 and 1.00 count as the same.
        /// </summary>
        public bool Equals(BidAskBar other)
        {
            return EqualityComparer<decimal>.Default.Equals(BidOpen, other.BidOpen)
                && EqualityComparer<decimal>.Default.Equals(BidHigh, other.BidHigh)
                && EqualityComparer<decimal>.Default.Equals(BidLow, other.BidLow)
                && EqualityComparer<decimal>.Default.Equals(BidClose, other.BidClose)
                && EqualityComparer<decimal>.Default.Equals(AskOpen, other.AskOpen)
                && EqualityComparer<decimal>.Default.Equals(AskHigh, other.AskHigh)
                && EqualityComparer<decimal>.Default.Equals(AskLow, other.AskLow)
                && EqualityComparer<decimal>.Default.Equals(AskClose, other.AskClose);
        }

        /// <summary>
        /// The outputs follow constructor order, so new BidAskBar(a, b, c, d, e, f, g, h)
        /// deconstructs back to a through h.
        /// </summary>
        public void Deconstruct(out decimal BidOpen, out decimal BidHigh, out decimal BidLow, out decimal BidClose, out decimal AskOpen, out decimal AskHigh, out decimal AskLow, out decimal AskClose)
        {
            BidOpen = this.BidOpen;
            BidHigh = this.BidHigh;
            BidLow = this.BidLow;
            BidClose = this.BidClose;
            AskOpen = this.AskOpen;
            AskHigh = this.AskHigh;
            AskLow = this.AskLow;
            AskClose = this.AskClose;
        }
    }

    /// <summary>
    /// Per-schedule working set made of the schedule, its native evaluator, the accumulation time
    /// zone and the group key, plus arrays sized to the evaluator's component count. Each array
    /// property returns the live array, so a write made through it by any caller is seen by every
    /// other holder of this instance, including PendingCommission entries that reference it.
    /// </summary>
    private sealed class CommissionScheduleState
    {
        private readonly CommissionSchedule _schedule;
        private readonly NativeCommissionScheduleEvaluator _evaluator;
        private readonly TimeZoneInfo _accumulationTimeZone;
        private readonly CommissionGroupKey _groupKey;
        /// <summary>
        /// readonly fixes only the array references. Element values stay writable through the
        /// properties below, and no array's length changes after construction.
        /// </summary>
        private readonly decimal[] _priorBasis;
        private readonly decimal[] _basisDeltas;
        private readonly decimal[] _rawComponentAmounts;
        private readonly decimal[] _fillAssessedAmounts;
        private readonly decimal[] _scopedAmounts;
        private readonly decimal[] _nextOrderRawAmounts;
        private readonly decimal[] _nextOrderAssessedAmounts;
        /// <summary>
        /// Starts at zero for every new state.
        /// </summary>
        private long _quoteGeneration;

        /// <summary>
        /// evaluator is dereferenced for ComponentCount, so passing null throws
        /// NullReferenceException here. The other three arguments are stored without checks. With a
        /// ComponentCount of 3, each of the seven arrays starts as three zeros.
        /// </summary>
        public CommissionScheduleState(CommissionSchedule schedule, NativeCommissionScheduleEvaluator evaluator, TimeZoneInfo accumulationTimeZone, CommissionGroupKey groupKey)
        {
            _schedule = schedule;
            _evaluator = evaluator;
            _accumulationTimeZone = accumulationTimeZone;
            _groupKey = groupKey;
            _priorBasis = new decimal[evaluator.ComponentCount];
            _basisDeltas = new decimal[evaluator.ComponentCount];
            _rawComponentAmounts = new decimal[evaluator.ComponentCount];
            _fillAssessedAmounts = new decimal[evaluator.ComponentCount];
            _scopedAmounts = new decimal[evaluator.ComponentCount];
            _nextOrderRawAmounts = new decimal[evaluator.ComponentCount];
            _nextOrderAssessedAmounts = new decimal[evaluator.ComponentCount];
        }

        /// <summary>
        /// Plain getters return the constructor arguments unchanged, and none of these four values
        /// can be replaced after construction.
        /// </summary>
        public CommissionSchedule Schedule
        {
            get
            {
                return _schedule;
            }
        }

        public NativeCommissionScheduleEvaluator Evaluator
        {
            get
            {
                return _evaluator;
            }
        }

        public TimeZoneInfo AccumulationTimeZone
        {
            get
            {
                return _accumulationTimeZone;
            }
        }

        public CommissionGroupKey GroupKey
        {
            get
            {
                return _groupKey;
            }
        }

        /// <summary>
        /// Returns the same array instance on every call, never a copy. Clearing or filling it
        /// changes what later readers of this state see.
        /// </summary>
        public decimal[] PriorBasis
        {
            get
            {
                return _priorBasis;
            }
        }

        public decimal[] BasisDeltas
        {
            get
            {
                return _basisDeltas;
            }
        }

        public decimal[] RawComponentAmounts
        {
            get
            {
                return _rawComponentAmounts;
            }
        }

        public decimal[] FillAssessedAmounts
        {
            get
            {
                return _fillAssessedAmounts;
            }
        }

        public decimal[] ScopedAmounts
        {
            get
            {
                return _scopedAmounts;
            }
        }

        public decimal[] NextOrderRawAmounts
        {
            get
            {
                return _nextOrderRawAmounts;
            }
        }

        public decimal[] NextOrderAssessedAmounts
        {
            get
            {
                return _nextOrderAssessedAmounts;
            }
        }

        /// <summary>
        /// The only mutable scalar in CommissionScheduleState. It has no range check, and nothing in this class changes
        /// it.
        /// </summary>
        public long QuoteGeneration
        {
            get
            {
                return _quoteGeneration;
            }
            set
            {
                _quoteGeneration = value;
            }
        }
    }

    /// <summary>
    /// Pending commission entry. Every field is set once at construction. default(PendingCommission) carries a null
    /// State, zero amounts and a zero Generation.
    /// </summary>
    private readonly struct PendingCommission : IEquatable<PendingCommission>
    {
        /// <summary>
        /// The fields are readonly and are written only by the constructor or an init accessor, so
        /// a stored entry cannot change afterwards.
        /// </summary>
        private readonly decimal _sourceAmount;
        private readonly decimal _deferredLiability;
        private readonly int _periodKey;
        private readonly DateTime _fillTime;
        private readonly CommissionScheduleState _state;
        private readonly CommissionOrderKey? _orderKey;
        private readonly decimal _nextOrderNotional;
        private readonly bool _finalizeOrder;
        private readonly long _generation;

        /// <summary>
        /// Stores every argument as given without checks. State may be null and OrderKey may have
        /// no value.
        /// </summary>
        public PendingCommission(decimal SourceAmount, decimal DeferredLiability, int PeriodKey, DateTime FillTime, CommissionScheduleState State, CommissionOrderKey? OrderKey, decimal NextOrderNotional, bool FinalizeOrder, long Generation)
        {
            _sourceAmount = SourceAmount;
            _deferredLiability = DeferredLiability;
            _periodKey = PeriodKey;
            _fillTime = FillTime;
            _state = State;
            _orderKey = OrderKey;
            _nextOrderNotional = NextOrderNotional;
            _finalizeOrder = FinalizeOrder;
            _generation = Generation;
        }

        public decimal SourceAmount
        {
            get
            {
                return _sourceAmount;
            }

            // init lets a with-expression build a copy with a different SourceAmount while the
            // original entry keeps its value.
            init
            {
                _sourceAmount = value;
            }
        }

        public decimal DeferredLiability
        {
            get
            {
                return _deferredLiability;
            }

            init
            {
                _deferredLiability = value;
            }
        }

        public int PeriodKey
        {
            get
            {
                return _periodKey;
            }

            init
            {
                _periodKey = value;
            }
        }

        public DateTime FillTime
        {
            get
            {
                return _fillTime;
            }

            init
            {
                _fillTime = value;
            }
        }

        /// <summary>
        /// Holds a reference, not a copy, so the entry sees later writes to the state's arrays.
        /// Generation is a separate number fixed at construction and does not follow later changes
        /// to State.QuoteGeneration.
        /// </summary>
        public CommissionScheduleState State
        {
            get
            {
                return _state;
            }

            init
            {
                _state = value;
            }
        }

        public CommissionOrderKey? OrderKey
        {
            get
            {
                return _orderKey;
            }

            init
            {
                _orderKey = value;
            }
        }

        public decimal NextOrderNotional
        {
            get
            {
                return _nextOrderNotional;
            }

            init
            {
                _nextOrderNotional = value;
            }
        }

        public bool FinalizeOrder
        {
            get
            {
                return _finalizeOrder;
            }

            init
            {
                _finalizeOrder = value;
            }
        }

        public long Generation
        {
            get
            {
                return _generation;
            }

            init
            {
                _generation = value;
            }
        }

        /// <summary>
        /// Writes EntrySnapshot { SourceAmount = ..., Generation = ... }. The decimals and FillTime
        /// are formatted with the current culture.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.Append("EntrySnapshot { ");
            if (PrintMembers(s))
            {
                s.Append(' ');
            }

            s.Append('}');
            return s.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder s)
        {
            s.Append("SourceAmount = ");
            s.Append(SourceAmount.ToString());
            s.Append(", DeferredLiability = ");
            s.Append(DeferredLiability.ToString());
            s.Append(", PeriodKey = ");
            s.Append(PeriodKey.ToString());
            s.Append(", FillTime = ");
            s.Append(FillTime.ToString());
            s.Append(", State = ");
            // CommissionScheduleState overrides no ToString, so this writes the type name rather than any buffer values.
            // A null State appends nothing.
            s.Append(State);
            s.Append(", OrderKey = ");
            // An OrderKey with no value formats as an empty string, so nothing follows its label.
            s.Append(OrderKey.ToString());
            s.Append(", NextOrderNotional = ");
            s.Append(NextOrderNotional.ToString());
            s.Append(", FinalizeOrder = ");
            s.Append(FinalizeOrder.ToString());
            s.Append(", Generation = ");
            s.Append(Generation.ToString());
            return true;
        }

        /// <summary>
        /// Defined through ==, so the two operators cannot disagree.
        /// </summary>
        public static bool operator !=(PendingCommission r1, PendingCommission r2)
        {
            return !(r1 == r2);
        }

        public static bool operator ==(PendingCommission r1, PendingCommission r2)
        {
            return r1.Equals(r2);
        }

        /// <summary>
        /// Applies the same -1521134295 fold as BidAskBar, here over all nine fields. State
        /// contributes a hash based on its reference, or 0 when it is null, so entries that Equals
        /// treats as equal always share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            return (((((((EqualityComparer<decimal>.Default.GetHashCode(_sourceAmount) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(_deferredLiability)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_periodKey)) * -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode(_fillTime)) * -1521134295 + EqualityComparer<CommissionScheduleState>.Default.GetHashCode(_state)) * -1521134295 + EqualityComparer<CommissionOrderKey?>.Default.GetHashCode(_orderKey)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(_nextOrderNotional)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(_finalizeOrder)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(_generation);
        }

        /// <summary>
        /// Null or any object that is not a boxed PendingCommission gives false. A boxed entry is
        /// unboxed and passed to the typed overload.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is PendingCommission)
            {
                return Equals((PendingCommission)obj);
            }

            return false;
        }

        /// <summary>
        /// State goes through the default comparer for CommissionScheduleState, and CommissionScheduleState overrides no Equals, so two entries
        /// match only when they share the same CommissionScheduleState instance. Separate CommissionScheduleState objects with identical buffer
        /// contents still compare unequal. FillTime compares by ticks only, so a Utc value and a
        /// Local value with the same ticks count as equal.
        /// </summary>
        public bool Equals(PendingCommission other)
        {
            return EqualityComparer<decimal>.Default.Equals(_sourceAmount, other._sourceAmount)
                && EqualityComparer<decimal>.Default.Equals(_deferredLiability, other._deferredLiability)
                && EqualityComparer<int>.Default.Equals(_periodKey, other._periodKey)
                && EqualityComparer<DateTime>.Default.Equals(_fillTime, other._fillTime)
                && EqualityComparer<CommissionScheduleState>.Default.Equals(_state, other._state)
                && EqualityComparer<CommissionOrderKey?>.Default.Equals(_orderKey, other._orderKey)
                && EqualityComparer<decimal>.Default.Equals(_nextOrderNotional, other._nextOrderNotional)
                && EqualityComparer<bool>.Default.Equals(_finalizeOrder, other._finalizeOrder)
                && EqualityComparer<long>.Default.Equals(_generation, other._generation);
        }

        /// <summary>
        /// Reads through the properties, so the outputs are exactly what the getters return, in
        /// constructor order.
        /// </summary>
        public void Deconstruct(out decimal SourceAmount, out decimal DeferredLiability, out int PeriodKey, out DateTime FillTime, out CommissionScheduleState State, out CommissionOrderKey? OrderKey, out decimal NextOrderNotional, out bool FinalizeOrder, out long Generation)
        {
            SourceAmount = this.SourceAmount;
            DeferredLiability = this.DeferredLiability;
            PeriodKey = this.PeriodKey;
            FillTime = this.FillTime;
            State = this.State;
            OrderKey = this.OrderKey;
            NextOrderNotional = this.NextOrderNotional;
            FinalizeOrder = this.FinalizeOrder;
            Generation = this.Generation;
        }
    }
}
