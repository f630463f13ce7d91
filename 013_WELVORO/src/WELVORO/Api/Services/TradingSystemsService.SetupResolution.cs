/*
 * Declares the fixed tables the service consults: the chart template ids it supports, the symbols
 * that allow a choice of session, and the detection-history columns that describe a trade outcome.
 */
using System;
using System.Collections.Generic;
using WELVORO.Algorithms;

namespace WELVORO.Api.Services;
public sealed partial class TradingSystemsService
{
    /// <summary>
    /// Mixes named template constants with literal ids; order is kept as listed.
    /// </summary>
    private static readonly IReadOnlyList<string> SupportedChartTemplateIds =
    [
        PriceActionSwingTemplateId,
        PriceActionStandardTemplateId,
        PriceActionKeyLevelsVwapTemplateId,
        PriceActionKeyLevelsVolumeTemplateId,
        PriceActionVolumeTemplateId,
        PriceActionVwapTemplateId,
        "price_action",
        StructurePriceActionBollingerTemplateId,
        "structure-price-action-boosted-ema",
        StructurePriceActionEmaTemplateId,
        StructurePriceActionMacdTemplateId,
        StructurePriceActionRsiTemplateId,
        StructurePriceActionSarTemplateId,
        "structure-price-action-zigzag",
        "structure_price_action",
        "smc",
        SmcOrderBlockOrderBlockTemplateId,
        SmcOrderBlockFvgTemplateId,
        SmcOrderBlockImbalanceTemplateId,
        "smc-ob-fib-zigzag",
        "smc-ob-fib-zz-swing",
        SmcOrderBlockVolumeEmaTemplateId,
        SmcFvgVolumeBoostedEmaTemplateId,
        SmcImbalanceVolumeBoostedEmaTemplateId,
        "smc-boosted-ema",
        "smc-ema-atr",
        SmcStructureTrendlineBreakTemplateId,
        SmcStructureLiquiditySweepTemplateId
    ];

    /// <summary>
    /// Matched by exact, case-sensitive comparison in ApplyDerivedSessionParameters; only these
    /// symbols get session 2 when a system has several session profiles.
    /// </summary>
    private static readonly IReadOnlyList<string> SessionSelectableSymbols =
    [
        "",
        "",
        "",
        ""
    ];

    /// <summary>
    /// Case-insensitive set, so a column name matches whatever its letter case.
    /// </summary>
    private static readonly HashSet<string> OutcomeHistoryColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        DetectionHistoryColumns.Success,
        DetectionHistoryColumns.SignalSuccess,
        DetectionHistoryColumns.Direction,
        DetectionHistoryColumns.BuyNotSell,
        DetectionHistoryColumns.EntryLevel,
        DetectionHistoryColumns.StopLevel,
        DetectionHistoryColumns.TargetLevel,
        DetectionHistoryColumns.TargetAchieved,
        DetectionHistoryColumns.StoppedOut,
        DetectionHistoryColumns.ExitDateTimeUtc
    };

}
