/*
 * Holds the per-symbol settings the engine reads for one instrument: its identity, data
 * resolution, margin and futures roll data, execution costs, price and quantity rules, and session
 * flags. Symbol, ExecutionAccountId and InstrumentId must be given at initialization. The source,
 * timestamp, declaration and fill-style members stay settable afterwards, while every other member
 * with storage is fixed once initialized. Options left unset fall back to the values in their
 * initializers.
 */
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Engine.CorporateActions;
using WELVORO.Engine.Execution;
namespace WELVORO.Engine;
public sealed class SymbolConfig
{
    public required Symbol Symbol { get; init; }
    /// <summary>
    /// Recomputed from Symbol on each read, so it always follows the configured symbol and is never
    /// stored separately.
    /// </summary>
    public Symbol ProviderSymbol => Symbol.ToProviderSymbol();
    public required string ExecutionAccountId { get; init; }
    public required string InstrumentId { get; init; }
    /// <summary>
    /// This and the next four members have setters, so they can be filled in or changed after the
    /// object is built.
    /// </summary>
    public WELVORO.Core.Models.InstrumentSource Source { get; set; } = WELVORO.Core.Models.InstrumentSource.Form;
    public DateTime? AddedAtUtc { get; set; }
    public WELVORO.Core.Models.InstrumentDeclaration? Declaration { get; set; }
    public WELVORO.Core.Models.FillStyle? FillStyle { get; set; }
    public WELVORO.Core.Models.FillStyleSource? FillStyleSource { get; set; }
    public bool DayStartFromDataFeed { get; init; }
    public bool IsCurrencyConversionOnly { get; init; }
    /// <summary>
    /// Nullable; when not supplied, the config carries no live market-open check.
    /// </summary>
    public Func<DateTime, bool>? LiveCurrencyMarketOpenFunction { get; init; }
    public string ProfitCurrency { get; init; } = string.Empty;
    public string CommissionCurrency { get; init; } = string.Empty;
    public WELVORO.Core.Models.Timeframe DataResolution { get; init; } = WELVORO.Core.Models.Timeframe.Daily;
    public BarPeriodAlignment? BarAlignment { get; init; }

    public string MarginScheduleId { get; init; } = string.Empty;
    public decimal Leverage { get; init; } = 1.0m;
    public decimal? InitialMarginPerContract { get; init; }
    public FuturesContractSpec? FuturesContract { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null, so callers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<FuturesRollEvent> FuturesRolls { get; init; } = Array.Empty<FuturesRollEvent>();
    public ContinuousContractAdjustment FuturesRollAdjustment { get; init; } = ContinuousContractAdjustment.BackAdjustedRatio;
    public MarketDepthReplayConfig? MarketDepthReplay { get; init; }
    public WELVORO.Engine.Execution.CommissionSchedule CommissionSchedule { get; init; } = WELVORO.Engine.Execution.CommissionSchedule.None;
    public decimal SlippageBps { get; init; } = 0m;
    public ExecutionSpreadModel SpreadModel { get; init; } = ExecutionSpreadModel.FixedPrice;
    public WELVORO.Core.Models.RecordedQuoteScenario? RecordedQuoteScenario { get; init; }
    /// <summary>
    /// With no initializer, this takes the enum's zero value; the same holds for ExecutionSession
    /// and CorporateActionPolicy.
    /// </summary>
    public InvalidTickQuotePolicy InvalidTickQuotePolicy { get; init; }
    public decimal Spread { get; init; } = 0m;
    public BacktestExecutionSession ExecutionSession { get; init; }
    public string MarketSchedulePath { get; init; }
    public decimal ContractSize { get; init; } = 1m;
    public decimal PipSize { get; init; } = 0.0001m;
    public decimal MinimumPriceVariation { get; init; } = 0.01m;
    /// <summary>
    /// Like FuturesRolls, this defaults to an empty array rather than null.
    /// </summary>
    public IReadOnlyList<PriceIncrementRule> PriceIncrementRules { get; init; } = Array.Empty<PriceIncrementRule>();
    public decimal UnitsPerLot { get; init; } = 1m;
    public OrderQuantityUnit QuantityUnit { get; init; } = OrderQuantityUnit.Units;
    public decimal QuantityStep { get; init; } = 1m;
    public decimal MinimumQuantity { get; init; } = 0m;
    /// <summary>
    /// Quantities default to the range 0 to 1,000,000 in steps of 1.
    /// </summary>
    public decimal MaximumQuantity { get; init; } = 1_000_000m;
    public bool EnforceQuantityStep { get; init; }
    public bool RoundPricesToTick { get; init; }
    public WELVORO.Core.Models.Timeframe? SourceResolution { get; init; }
    public bool UseRecordedCoarseBars { get; init; }
    public bool EnableTickCallbacks { get; init; }
    // Extended hours are admitted by default.
    public bool EnableExtendedHours { get; init; } = true;
    public CorporateActionPolicy CorporateActionPolicy { get; init; }
}
