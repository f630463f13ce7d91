/*
 * Holds one commission component's settings and converts them into the native form used by the
 * engine's native layer.
 */
using WELVORO.Engine.Native;

namespace WELVORO.Engine.Execution
{
    public sealed record CommissionComponent
    {
        public required CommissionAssessmentScope AssessmentScope { get; init; }
        public required CommissionBasis Basis { get; init; }
        public required CommissionSide Side { get; init; }
        public required decimal Rate { get; init; }
        public decimal Minimum { get; init; }
        public decimal Maximum { get; init; }
        public decimal MaximumPercentNotional { get; init; }
        public CommissionRounding Rounding { get; init; }
        public decimal RoundingIncrement { get; init; }
        /// <summary>
        /// Defaults to an empty array, so ToNative yields an empty tier array when no tiers are
        /// given.
        /// </summary>
        public IReadOnlyList<CommissionTier> Tiers { get; init; } = Array.Empty<CommissionTier>();

        /// <summary>
        /// Enums are cast by underlying value, so managed and native members must share numbering;
        /// AssessmentScope is not passed, and each tier is copied as its UpToBasis and Rate.
        /// </summary>
        internal NativeCommissionComponent ToNative() => new(
            (NativeCommissionBasis)Basis,
            (NativeCommissionSide)Side,
            Rate,
            Minimum,
            Maximum,
            MaximumPercentNotional,
            (NativeCommissionRounding)Rounding,
            RoundingIncrement,
            Tiers.Select(c => new NativeCommissionTier(c.UpToBasis, c.Rate)).ToArray());
    }
}
