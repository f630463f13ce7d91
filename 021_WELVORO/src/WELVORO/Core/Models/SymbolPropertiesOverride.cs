/*
 * Holds a partial symbol definition keyed by market and symbol. Every other property is nullable,
 * so null marks a field this override does not set. Init-only setters fix each instance once it is
 * built; a changed copy comes from a with-expression.
 */
using System;

namespace WELVORO.Core.Models
{
    /// <summary>
    /// Symbol definition whose fields are all optional apart from the market and symbol keys,
    /// so that unset fields leave the base values untouched.
    /// </summary>
    public sealed record SymbolPropertiesOverride
    {
        /// <summary>
        /// Both keys are required members, so an object initializer that leaves out either one does
        /// not compile.
        /// </summary>
        public required string Market { get; init; }
        public required string Symbol { get; init; }
        /// <summary>
        /// Unlike the fields below, this is a plain bool, so an override that never sets it reads
        /// as false rather than unset.
        /// </summary>
        public bool IsCustom { get; init; }
        public string? SourceMarket { get; init; }
        public string? SourceSymbol { get; init; }

        public SecurityType? SecurityType { get; init; }
        public string? Description { get; init; }
        public string? QuoteCurrency { get; init; }

        public decimal? ContractMultiplier { get; init; }
        public decimal? MinimumPriceVariation { get; init; }
        public decimal? LotSize { get; init; }
        public int? PipPosition { get; init; }
        public int? Digits { get; init; }
        public decimal? MinVolume { get; init; }
        public decimal? VolumeStepLots { get; init; }
        public decimal? MaxVolume { get; init; }
        public decimal? StepVolume { get; init; }
        public decimal? TypicalSpread { get; init; }

        public TimeSpan? MarketOpenUtc { get; init; }
        public TimeSpan? MarketCloseUtc { get; init; }
        /// <summary>
        /// Init-only stops the array from being swapped after construction, but its elements can
        /// still be changed in place.
        /// </summary>
        public DayOfWeek[]? TradingDays { get; init; }
        public string? TradingHoursDefinitionId { get; init; }
        public string? Exchange { get; init; }

        public string? RootSymbol { get; init; }
        public int? ContractMonth { get; init; }
        public DateOnly? ExpirationDate { get; init; }
        public decimal? TickValue { get; init; }
        /// <summary>Initial margin per futures contract.</summary>
        public decimal? InitialMarginPerContract { get; init; }
        /// <summary>Maintenance margin per futures contract.</summary>
        public decimal? MaintenanceMarginPerContract { get; init; }
        public string? SettlementMethod { get; init; }
        public string? RollRule { get; init; }
        public int? RollDaysBeforeExpiry { get; init; }
        public string? ContinuousAdjustment { get; init; }
        public DateOnly? RollTradingDate { get; init; }
        public decimal? RollOffset { get; init; }
        public int? RollContractMonth { get; init; }
    }
}
