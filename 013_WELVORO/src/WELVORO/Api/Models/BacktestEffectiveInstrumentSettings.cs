/*
 * Holds one instrument's effective backtest settings. The parameterless constructor fills the
 * eleven required positional members with empty strings, null and zeros, and leaves every optional
 * member at its default. Four properties give other names to positional members, so an object
 * initializer that uses either name writes the same value. The remaining init-only members stand
 * outside the positional constructor and deconstruction, but the record's generated equality still
 * compares them.
 */
using WELVORO.Core.Models;

namespace WELVORO.Api.Models;
/// <summary>
/// Record equality compares PriceIncrementRules and CommissionSchedule as references. Two settings
/// that hold equal rule lists in separate List instances therefore compare unequal.
/// </summary>
public sealed record BacktestEffectiveInstrumentSettings(
    string ResourceId,
    string Description,
    string AssetClass,
    DateTime? ListingDate,
    string Symbol,
    string Brand,
    string Category,
    string Venue,
    string MarketLully,
    decimal TickSize,
    decimal PointValue,
    decimal? Bid = null,
    bool? MarginIndicator = null,
    int? MarginFactor = null,
    decimal DefaultClosePrice = 0m,
    decimal PerLotMinimumCharge = 0m,
    List<PriceIncrementRule>? PriceIncrementRules = null,
    bool PriceIncrementsProvided = false,
    decimal MinPriceIncrement = 0m,
    string PriceIncrementSchedule = "",
    decimal BidAskUpdateInterval = 0m,
    decimal TradingSessionOffset = 0m,
    decimal TradingHours = 0m,
    bool FillCanBePartial = false,
    string ContractSpecs = "",
    BacktestCommissionScheduleRequest? CommissionSchedule = null,
    string Industry = "",
    decimal MinStops = 0m,
    decimal Leverage = 0m,
    string HomeCurrency = "",
    RecordedQuoteScenario? RecordingScenario = null,
    decimal MaxOrderPrice = 0m,
    bool MaintainSpreadBasedRates = false)
{
    /// <summary>Settings built member by member, as the backtest service records them.</summary>
    public BacktestEffectiveInstrumentSettings()
        : this(string.Empty, string.Empty, string.Empty, null, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, 0m, 0m)
    {
    }

    // The members the backtest service records; those standing in the record under another name
    // read and set that member.
    public string InstrumentId { get => ResourceId; init => ResourceId = value; }
    /// <summary>
    /// If an initializer sets both Symbol and ProviderSymbol, the assignment that comes last wins,
    /// because both write the same member.
    /// </summary>
    public string ProviderSymbol { get => Symbol; init => Symbol = value; }
    /// <summary>
    /// When unset, this reads the MinPriceIncrement default of 0m.
    /// </summary>
    public decimal MinimumPriceVariation { get => MinPriceIncrement; init => MinPriceIncrement = value; }
    public RecordedQuoteScenario? RecordedQuoteScenario { get => RecordingScenario; init => RecordingScenario = value; }
    public string? Source { get; init; }
    public string? FillStyle { get; init; }
    public string? FillStyleSource { get; init; }
    public DateTime? AddedAtUtc { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null, so readers see an empty string when this is
    /// unset.
    /// </summary>
    public string EngineInstrumentIdentity { get; init; } = string.Empty;
    public string ExecutionAccountId { get; init; } = string.Empty;
    public string MarginScheduleId { get; init; } = string.Empty;
    public decimal ContractMultiplier { get; init; }
    /// <summary>
    /// Null means no value was given, which is kept apart from a zero value.
    /// </summary>
    public decimal? InitialMarginPerContract { get; init; }
    public bool ReplayMarketDepth { get; init; }
    public int? MarketDepthLevels { get; init; }
    public decimal PipSize { get; init; }
    public bool RoundPricesToTick { get; init; }
    public decimal UnitsPerLot { get; init; }
    public string QuantityUnit { get; init; } = string.Empty;
    public decimal QuantityStep { get; init; }
    /// <summary>
    /// Null means no minimum was given, unlike MaximumQuantity, which falls back to 0m.
    /// </summary>
    public decimal? MinimumQuantity { get; init; }
    public decimal MaximumQuantity { get; init; }
    public bool EnforceQuantityStep { get; init; }
    public string ProfitCurrency { get; init; } = string.Empty;
    public string SlippageModel { get; init; } = string.Empty;
    public decimal SlippageValue { get; init; }
    public string SpreadModel { get; init; } = string.Empty;
    public decimal SpreadValue { get; init; }
    public string InvalidTickQuotePolicy { get; init; } = string.Empty;
    public bool EnableExtendedHours { get; init; }
}
