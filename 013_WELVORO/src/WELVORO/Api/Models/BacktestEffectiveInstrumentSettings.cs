using WELVORO.Core.Models;

namespace WELVORO.Api.Models;
/// <summary>
/// Record with value equality. Every member after PointValue has a default, so callers need pass
/// only the first eleven positionally. Omitted numbers default to zero and omitted strings to empty
/// rather than null.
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
    string Leverage = "",
    string HomeCurrency = "",
    RecordedQuoteScenario? RecordingScenario = null,
    decimal MaxOrderPrice = 0m,
    bool MaintainSpreadBasedRates = false);
