using System;
using System.Linq;
using System.Text;

namespace Orders
{
    /// <summary>
    /// Provides immutable objects for sending protective exit orders immediately after successful entry fills.
    /// </summary>
    internal sealed record ProtectionOrder
    {
        /// <summary>
        /// Creates a new immutable value from all of its members.
        /// </summary>
        public ProtectionOrder(Int64 EntryOrderId, Decimal RemainingQuantity, Decimal? StopLoss, Decimal? TakeProfit, Boolean PreservedNonStandardWarning)
        {
            // Parameters share the property names, so "this." is what assigns the property;
            // without it each parameter would be assigned to itself and the properties would stay
            // at their defaults.
            this.EntryOrderId = EntryOrderId;
            this.RemainingQuantity = RemainingQuantity;
            this.StopLoss = StopLoss;
            this.TakeProfit = TakeProfit;
            this.PreservedNonStandardWarning = PreservedNonStandardWarning;
        }

        /// <summary>
        /// Entry order execution identifier for this immutable value.
        /// </summary>
        public Int64 EntryOrderId { get; init; }

        /// <summary>
        /// Remaining quantity for this immutable value.
        /// </summary>
        public Decimal RemainingQuantity { get; init; }

        /// <summary>
        /// Optional stop-loss price for this immutable value.
        /// </summary>
        public Decimal? StopLoss { get; init; }

        /// <summary>
        /// Optional take-profit price for this immutable value.
        /// </summary>
        public Decimal? TakeProfit { get; init; }

        /// <summary>
        /// Preserved non-standard warning for this immutable value.
        /// </summary>
        public Boolean PreservedNonStandardWarning { get; init; }

        /// <summary>
        /// Splits this value into its members.
        /// </summary>
        public void Deconstruct(out Int64 entryOrderId, out Decimal remainingQuantity, out Decimal? stopLoss, out Decimal? takeProfit, out Boolean preservedNonStandardWarning)
        {
            // The out parameters follow constructor order so that positional deconstruction lines
            // up with construction.
            entryOrderId = EntryOrderId;
            remainingQuantity = RemainingQuantity;
            stopLoss = StopLoss;
            takeProfit = TakeProfit;
            preservedNonStandardWarning = PreservedNonStandardWarning;
        }

        /// <summary>
        /// Returns this value as compact readable text.
        /// </summary>
        /// <returns>Readable compact text for this value.</returns>
        public override String ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(nameof(ProtectionOrder));
            builder.Append(" { ");
            // PrintMembers always returns true, so a space always precedes the closing brace.
            if (this.PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private Boolean PrintMembers(StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException instead of overflowing the stack if text
            // formatting ever recurses too deeply.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append(nameof(EntryOrderId));
            builder.Append(" = ");
            builder.Append(EntryOrderId.ToString());
            builder.Append(", ");
            builder.Append(nameof(RemainingQuantity));
            builder.Append(" = ");
            // Decimal formatting uses the current culture, so the decimal separator in this text
            // depends on the thread's culture.
            builder.Append(RemainingQuantity.ToString());
            builder.Append(", ");
            builder.Append(nameof(StopLoss));
            builder.Append(" = ");
            // A missing price prints nothing after the equals sign, so an absent stop and an
            // absent take-profit look alike.
            builder.Append(StopLoss.ToString());
            builder.Append(", ");
            builder.Append(nameof(TakeProfit));
            builder.Append(" = ");
            builder.Append(TakeProfit.ToString());
            builder.Append(", ");
            builder.Append(nameof(PreservedNonStandardWarning));
            builder.Append(" = ");
            builder.Append(PreservedNonStandardWarning.ToString());
            return true;
        }
    }
    /// <summary>
    /// Provides immutable objects for close execution from entry ledgers.
    /// </summary>
    internal sealed record PositionCloseRequest
    {
        /// <summary>
        /// Creates a new immutable value from all of its members.
        /// </summary>
        public PositionCloseRequest(Boolean SatisfiedByProtectiveFills, Decimal CloseQuantityToSend, CloseFillState[] EntryAllocations, CancelGroup[] LegsToCancelBeforeClose, ProtectionOrder[] PostCloseProtections, String[] Warnings, Decimal OutsideShrink = 0m)
        {
            this.SatisfiedByProtectiveFills = SatisfiedByProtectiveFills;
            this.CloseQuantityToSend = CloseQuantityToSend;
            // The arrays are stored by reference, so later changes to their elements show through
            // this value. Generated record equality compares these array members by reference, not
            // by content.
            this.EntryAllocations = EntryAllocations;
            this.LegsToCancelBeforeClose = LegsToCancelBeforeClose;
            this.PostCloseProtections = PostCloseProtections;
            this.Warnings = Warnings;
            // OutsideShrink is 0 whenever callers omit it.
            this.OutsideShrink = OutsideShrink;
        }

        /// <summary>
        /// Satisfied by protective fills for this immutable value.
        /// </summary>
        public Boolean SatisfiedByProtectiveFills { get; init; }

        /// <summary>
        /// Quantity to send to broker close for this immutable value.
        /// </summary>
        public Decimal CloseQuantityToSend { get; init; }

        /// <summary>
        /// Entry allocations for this immutable value.
        /// </summary>
        public CloseFillState[] EntryAllocations { get; init; }

        /// <summary>
        /// Legs to cancel before close for this immutable value.
        /// </summary>
        public CancelGroup[] LegsToCancelBeforeClose { get; init; }

        /// <summary>
        /// Post close protections for this immutable value.
        /// </summary>
        public ProtectionOrder[] PostCloseProtections { get; init; }

        /// <summary>
        /// Warnings for this immutable value.
        /// </summary>
        public String[] Warnings { get; init; }

        /// <summary>
        /// Outside shrink for this immutable value.
        /// </summary>
        public Decimal OutsideShrink { get; init; }

        /// <summary>
        /// Splits this value into its members.
        /// </summary>
        public void Deconstruct(out Boolean satisfiedByProtectiveFills, out Decimal closeQuantityToSend, out CloseFillState[] entryAllocations, out CancelGroup[] legsToCancelBeforeClose, out ProtectionOrder[] postCloseProtections, out String[] warnings, out Decimal outsideShrink)
        {
            // The out parameters follow constructor order so that positional deconstruction
            // matches construction.
            satisfiedByProtectiveFills = SatisfiedByProtectiveFills;
            closeQuantityToSend = CloseQuantityToSend;
            entryAllocations = EntryAllocations;
            legsToCancelBeforeClose = LegsToCancelBeforeClose;
            postCloseProtections = PostCloseProtections;
            warnings = Warnings;
            outsideShrink = OutsideShrink;
        }

        /// <summary>
        /// Returns this value as compact readable text.
        /// </summary>
        /// <returns>Readable compact text for this value.</returns>
        public override String ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(nameof(PositionCloseRequest));
            builder.Append(" { ");
            if (this.PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private Boolean PrintMembers(StringBuilder builder)
        {
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append(nameof(SatisfiedByProtectiveFills));
            builder.Append(" = ");
            builder.Append(SatisfiedByProtectiveFills.ToString());
            builder.Append(", ");
            builder.Append(nameof(CloseQuantityToSend));
            builder.Append(" = ");
            builder.Append(CloseQuantityToSend.ToString());
            builder.Append(", ");
            builder.Append(nameof(EntryAllocations));
            builder.Append(" = ");
            // Appending an array writes its type name, not its elements, and a null array writes
            // nothing. This text therefore never lists allocations, cancels, protections or
            // warnings.
            builder.Append(this.EntryAllocations);
            builder.Append(", ");
            builder.Append(nameof(LegsToCancelBeforeClose));
            builder.Append(" = ");
            builder.Append(this.LegsToCancelBeforeClose);
            builder.Append(", ");
            builder.Append(nameof(PostCloseProtections));
            builder.Append(" = ");
            builder.Append(this.PostCloseProtections);
            builder.Append(", ");
            builder.Append(nameof(Warnings));
            builder.Append(" = ");
            builder.Append(this.Warnings);
            builder.Append(", ");
            builder.Append(nameof(OutsideShrink));
            builder.Append(" = ");
            builder.Append(OutsideShrink.ToString());
            return true;
        }
    }
}
