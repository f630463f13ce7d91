/*
 * Holds the settings for one instrument in a backtest request, read from JSON. Positional
 * parameters and init-only properties are both filled from the payload. Members left out of the
 * payload take their declared defaults. Get-only properties such as InstrumentId expose payload
 * members under the names the backtest service reads, so several values appear under two names.
 */
using WELVORO.Core.Models;

namespace WELVORO.Api.Models;

/// <summary>
/// Disallow makes deserialization fail on any JSON property that matches no parameter or property,
/// so renaming a member here rejects payloads that still send the old name instead of dropping that
/// value.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(
    System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record BacktestInstrumentRequest(
    string? Symbol,
    DateTime? EffectiveFromUtc,
    InstrumentDeclaration? Instrument,
    string? AssetClass,
    string? SessionRule,
    string? OptionUnderlyingSymbol,
    string? OptionType,
    string? Strike,
    string? OptionExpirationUtc,
    string? OptionStyle,
    string? OptionMultiplier,
    string? OptionSettlementType,
    BacktestCorporateActionPolicyRequest? CorporateActionPolicy,
    string? FutureRootSymbol,
    BacktestSimulationInstrumentRequest? SimulationInstrument,
    string? ReferenceCurrency,
    string? FXBaseCurrency,
    string? FXQuoteCurrency,
    bool? TradingDisabled,
    bool FractionalQuantityAllowed,
    bool IsShortable,
    bool IsMarginable,
    decimal LotSize,
    decimal QuantityStep,
    decimal? MinimumQuantity,
    bool? ForceDeterministicVwap,
    int? VolumePrecision,
    decimal ExecutionQuotePrecision,
    decimal TickValue,
    List<PriceIncrementRule>? TickTiers,
    string? PriceIncrementSchedule,
    decimal MinimumTickValue,
    string? ValuePerPipCurrency,
    decimal PipSize,
    decimal ValuePerPipAtStandardLot,
    decimal ContractMultiplierPerLot,
    bool NonDivisiblePriceIncrements,
    bool ValuePerPipConversionImplemented,
    BacktestCommissionScheduleRequest? CommissionSchedule,
    string? BaseAsset,
    decimal PricePrecision,
    string? QuoteAsset,
    string? SettlementAsset,
    RecordedQuoteScenario? FallbackExecutionQuoteScenario,
    decimal Leverage,
    string? TimeZoneId,
    TimeSpan? LocalSessionOpen,
    TimeSpan? LocalSessionClose,
    TimeSpan? SettlementTime)
{
    // Defaults to an empty string when the payload omits it, so InstrumentId reports an absent id
    // as empty rather than null.
    public string Id { get; init; } = string.Empty;
    public string? DataFeedId { get; init; }
    public string? DataFeedAccountId { get; init; }
    public string? HistoricalAdjustmentMode { get; init; }
    public string? DataResolution { get; init; }
    public string? SourceResolution { get; init; }
    /// <summary>The instrument streams several timeframes built ahead from ticks (MTF).</summary>
    public bool MultiTimeframe { get; init; }
    public bool EnableTickCallbacks { get; init; }
    public bool EnableExtendedHours { get; init; }
    public string SpreadModel { get; init; } = string.Empty;
    public decimal SpreadValue { get; init; }

    // The members the backtest service reads; those standing in the record under another name
    // read that member.
    public string InstrumentId => Id;
    public InstrumentDeclaration? Declaration => Instrument;
    // A null TickTiers becomes an empty collection, so readers can enumerate without a null check.
    // A non-null list is returned as the same instance.
    public IReadOnlyList<PriceIncrementRule> PriceIncrementRules => TickTiers ?? [];
    // Returns the per-lot value from the payload under the name the backtest service reads.
    public decimal ContractMultiplier => ContractMultiplierPerLot;
    // Reads LotSize, so a lot size of 100 reports 100 units per lot.
    public decimal UnitsPerLot => LotSize;
    // Reads DataFeedId, so BrokerCode is null whenever no data feed id is sent.
    public string? BrokerCode => DataFeedId;
    public RecordedQuoteScenario? RecordedQuoteScenario => FallbackExecutionQuoteScenario;
    public string? Source { get; init; }
    public string? DeclarationState { get; init; }
    public DateTime? AddedAtUtc { get; init; }
    public string? FillStyle { get; init; }
    public string? FillStyleSource { get; init; }
    public string ExecutionAccountId { get; init; } = string.Empty;
    public string MarginScheduleId { get; init; } = string.Empty;
    public bool IsCurrencyConversionOnly { get; init; }
    public string ProfitCurrency { get; init; } = string.Empty;
    public decimal? InitialMarginPerContract { get; init; }
    public bool ReplayMarketDepth { get; init; }
    public int? MarketDepthLevels { get; init; }
    public decimal MinimumPriceVariation { get; init; }
    public bool RoundPricesToTick { get; init; }
    // Stores the enum member's name as text, so the default is the string Units rather than an
    // enum value.
    public string QuantityUnit { get; init; } = nameof(OrderQuantityUnit.Units);
    // Applies only when the payload omits the member; an explicit 0 is kept as 0.
    public decimal MaximumQuantity { get; init; } = 1_000_000m;
    public bool EnforceQuantityStep { get; init; }
    public string SlippageModel { get; init; } = string.Empty;
    public decimal SlippageValue { get; init; }
    public string InvalidTickQuotePolicy { get; init; } = string.Empty;
    public bool? UseRecordedCoarseBars { get; init; }
    // Read by the portfolio evaluator's source descriptors and input hash.
    public string? DataFidelity { get; init; }
    public string? Role { get; init; }
    public string? SimulationMode { get; init; }
}
