/*
 * Converts sequential-layout structs filled in native memory into managed results. Each
 * CompactDecimal field becomes a decimal through ToDecimal, and each int flag becomes a bool, with
 * any nonzero value counting as true. The int kind is cast to NativePositionTransitionKind.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using WELVORO.Engine.Native;

namespace Layouts
{
    /// <summary>
    /// Sequential layout keeps the fields in declared order, so reordering them changes the memory
    /// layout this struct is read from.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct OrderFillDecisionState
    {
        private CompactDecimal fillPrice;
        private int shouldFill;
        private int isTriggered;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly NativeOrderFillDecision ToNative()
        {
            return new NativeOrderFillDecision(this.shouldFill != 0, this.fillPrice.ToDecimal(), this.isTriggered != 0);
        }
    }
}

namespace WELVORO.Engine.Native
{
    public sealed record NativePositionTransition(
        decimal NewSignedQuantity,
        decimal NewAveragePrice,
        decimal ClosedQuantity,
        decimal OpenedQuantity,
        decimal RealizedPnl,
        decimal ReleasedMargin,
        decimal RequiredMargin,
        decimal Commission,
        decimal CashImpact,
        NativePositionTransitionKind TransitionKind);
}

namespace Layouts
{
    /// <summary>
    /// Nine CompactDecimal fields come first, then an int, in this order. ToNative passes them to
    /// NativePositionTransition in the same order, so the two must change together.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PositionTransitionState
    {
        private CompactDecimal newSignedQuantity;
        private CompactDecimal newAveragePrice;
        private CompactDecimal closedQuantity;
        private CompactDecimal openedQuantity;
        private CompactDecimal realizedPnl;
        private CompactDecimal releasedMargin;
        private CompactDecimal requiredMargin;
        private CompactDecimal commission;
        private CompactDecimal cashImpact;
        /// <summary>
        /// This is cast straight to the enum with no check, so the integer numbering must match
        /// NativePositionTransitionKind.
        /// </summary>
        private int transitionKind;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly NativePositionTransition ToNative()
        {
            return new NativePositionTransition(this.newSignedQuantity.ToDecimal(), this.newAveragePrice.ToDecimal(), this.closedQuantity.ToDecimal(), this.openedQuantity.ToDecimal(), this.realizedPnl.ToDecimal(), this.releasedMargin.ToDecimal(), this.requiredMargin.ToDecimal(), this.commission.ToDecimal(), this.cashImpact.ToDecimal(), (NativePositionTransitionKind)this.transitionKind);
        }
    }
}
