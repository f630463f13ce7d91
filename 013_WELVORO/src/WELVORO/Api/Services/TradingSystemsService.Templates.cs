/*
 * Holds the fixed names the trading-system service shares across its parts: chart template ids,
 * the detection parameter key, and the detection-row column names that GetExamplesAsync and
 * ToExample read. It also holds the helpers that shape a guide system into its catalog entry.
 * CreateCatalogItem maps a definition positionally, puts the family first in the alias list,
 * reuses Explanation, MarketScope and Limitations in more than one slot, and fills the rest with
 * empty strings or lists.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// The chart template ids the catalog resolves, the detection parameter and history column names,
/// and the catalog item a guide system becomes.
/// </summary>
public sealed partial class TradingSystemsService
{
    private const string PriceActionSwingTemplateId = "price-action-swing";
    private const string PriceActionStandardTemplateId = "price-action-standard";
    private const string PriceActionKeyLevelsVwapTemplateId = "price-action-key-levels-vwap";
    private const string PriceActionKeyLevelsVolumeTemplateId = "price-action-key-levels-volume";
    private const string PriceActionVolumeTemplateId = "price-action-volume";
    private const string PriceActionVwapTemplateId = "price-action-vwap";
    private const string StructurePriceActionBollingerTemplateId = "structure-price-action-bollinger";
    private const string StructurePriceActionEmaTemplateId = "structure-price-action-ema";
    private const string StructurePriceActionMacdTemplateId = "structure-price-action-macd";
    private const string StructurePriceActionRsiTemplateId = "structure-price-action-rsi";
    private const string StructurePriceActionSarTemplateId = "structure-price-action-sar";
    private const string SmcOrderBlockOrderBlockTemplateId = "smc-ob-order-block";
    private const string SmcOrderBlockFvgTemplateId = "smc-ob-fvg";
    private const string SmcOrderBlockImbalanceTemplateId = "smc-ob-imbalance";
    private const string SmcOrderBlockVolumeEmaTemplateId = "smc-ob-volume-ema";
    private const string SmcFvgVolumeBoostedEmaTemplateId = "smc-fvg-volume-boosted-ema";
    private const string SmcImbalanceVolumeBoostedEmaTemplateId = "smc-imbalance-volume-boosted-ema";
    private const string SmcStructureTrendlineBreakTemplateId = "smc-structure-trendline-break";
    private const string SmcStructureLiquiditySweepTemplateId = "smc-structure-liquidity-sweep";

    private static class DetectionParameters
    {
        /// <summary>
        /// Read after the detector run to count sessions for the example summary; a value that is
        /// not an integer counts as 0.
        /// </summary>
        public const string SessionCandidate = "session";
    }

    /// <summary>
    /// Names of columns in a detection row. ToExample reads the side from direction or
    /// buy_not_sell, and the entry, stop and target levels from their columns. A column absent from
    /// a row leaves that part of the example at its fallback.
    /// </summary>
    private static class DetectionHistoryColumns
    {
        public const string Success = "success";
        public const string SignalSuccess = "signal_success";
        public const string Direction = "direction";
        public const string BuyNotSell = "buy_not_sell";
        public const string EntryLevel = "entry_level";
        public const string StopLevel = "stop_level";
        public const string TargetLevel = "target_level";
        public const string TargetAchieved = "target_achieved";
        public const string StoppedOut = "stopped_out";
        public const string ExitDateTimeUtc = "exit_datetime_utc";
    }

    /// <summary>The trimmed text; a missing or blank one throws a FormatException naming the id and field.</summary>
    private static string ResolveCatalogText(string? value, string field, string id) =>
        string.IsNullOrWhiteSpace(value) ? throw new FormatException(id + " catalog " + field + " must be declared.") : value.Trim();

    /// <summary>
    /// A count of 1 takes the singular; 0, 2 and negative counts take the plural.
    /// </summary>
    private static string Pluralize(int count, string singular, string plural) => count == 1 ? singular : plural;

    /// <summary>A guide system as the catalog lists it; it is available when one of its chart templates is supported.</summary>
    private static TradingSystemCatalogItemDto CreateCatalogItem(TradingSystemDefinition definition) => new(
        definition.Order,
        definition.PluginId,
        definition.Id,
        [definition.Family, .. definition.Aliases],
        definition.Name,
        definition.Explanation,
        definition.Summary,
        string.Empty,
        string.Join(", ", definition.Symbols),
        definition.Explanation,
        string.Empty,
        definition.Session,
        [],
        definition.InvalidationRules,
        definition.MarketScope,
        string.Empty,
        definition.RiskRules,
        definition.Limitations,
        definition.Rules,
        [],
        definition.IndicatorSummary,
        definition.Timeframes,
        string.Join(", ", definition.DefaultParameters.Select(pair => pair.Key + "=" + pair.Value)),
        string.Empty,
        [],
        definition.MarketScope,
        [],
        [definition.ShortCode, definition.SetupType],
        definition.SourceLabel,
        definition.SourceUrl,
        definition.Limitations,
        false,
        definition.DefaultParameters,
        definition.RequiredIndicatorTypes.Count > 0,
        string.Empty)
    {
        // Order is passed positionally and set again here. IsAvailable is true when at least one
        // of the definition's ChartTemplateIds is in SupportedChartTemplateIds, so a definition
        // with no template ids is never available. The parameter text above joins pairs as
        // key=value, so length 14 and session 2 become "length=14, session=2".
        Order = definition.Order,
        IsAvailable = definition.ChartTemplateIds.Any(SupportedChartTemplateIds.Contains)
    };
}
