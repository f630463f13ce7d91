/*
 * Holds the outcome of one optimization backtest run (parameters, instruments, timing, metric
 * values and an optional engine result) and flattens it into an OptimizationBacktestSummary.
 * ToSummary reads the public properties rather than the fields and copies the instrument, account
 * and margin collections into new lists. When no BacktestResult is attached, it substitutes zero,
 * false or empty values for each result metric.
 */
using WELVORO.Api.Models;
using WELVORO.Engine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELVORO.Api.Services;

public sealed partial class OptimizationBacktestResult
{
    private readonly string _backtestId;
    private readonly Dictionary<string, object> _parameters;
    private readonly Dictionary<string, object> _effectiveParameters;
    private readonly List<BacktestInstrumentRequest> _instruments;
    private readonly string? _primaryInstrumentId;
    private readonly BacktestRunManifest? _runManifest;
    private readonly DateTime _startDate;
    private readonly DateTime _endDate;
    /// <summary>
    /// Unlike most fields here, _result is not readonly, so it can be replaced after construction;
    /// ToSummary reads it through Result.
    /// </summary>
    private BacktestResult? _result;
    private readonly double? _targetMetricValue;
    private readonly double? _selectionMetricValue;
    private readonly bool _success;
    private readonly string? _error;
    private readonly long _executionTimeMs;
    /// <summary>
    /// These are also assignable after construction, and ToSummary does not read them.
    /// </summary>
    private List<BarDto>? _priceData;
    private List<BarDto>? _resampledPrimaryBars;
    private OptimizationBacktestSummary? _summary;

    /// <summary>
    /// Builds a new summary on each call. Parameters and EffectiveParameters are assigned directly,
    /// without the ToList copies used for the other collections. When Result is null, warnings
    /// become an empty array and the equity curve an empty list. Otherwise the curve goes through
    /// EquityCurveDownsampler.DownsamplePreview with the trades and 96, and each point is mapped to
    /// an EquityPointDto.
    /// </summary>
    internal OptimizationBacktestSummary ToSummary() => new()
    {
        BacktestId = BacktestId,
        Parameters = Parameters,
        EffectiveParameters = EffectiveParameters,
        Instruments = Instruments.ToList(),
        PrimaryInstrumentId = PrimaryInstrumentId,
        ExecutionAccounts = ExecutionAccounts.ToList(),
        MarginSchedules = MarginSchedules.ToList(),
        PortfolioReportingCurrency = PortfolioReportingCurrency,
        RunManifest = RunManifest,
        TargetMetricValue = TargetMetricValue,
        SelectionMetricValue = SelectionMetricValue,
        Success = Success,
        Error = Error,
        ExecutionTimeMs = ExecutionTimeMs,

        // Expose all relevant BacktestResult properties
        Warnings = Result?.Warnings ?? Array.Empty<string>(),
        TotalReturnPct = Result?.TotalReturnPct ?? 0,
        MaxDrawdownPct = Result?.MaxDrawdownPct ?? 0,
        CapitalUsageMetrics = Result?.CapitalUsageMetrics,
        TimeWeightedTradeProfit = Result?.TimeWeightedTradeProfit ?? 0,
        WinRate = Result?.WinRate ?? 0,
        ProfitFactor = Result?.ProfitFactor ?? 0,
        TotalSwaps = Result?.TotalSwaps ?? 0,
        LongSwaps = Result?.LongSwaps ?? 0,
        ShortSwaps = Result?.ShortSwaps ?? 0,
        TotalTrades = Result?.TotalTrades ?? 0,
        EquityCurve = Result?.EquityCurve != null
            ? EquityCurveDownsampler.DownsamplePreview(Result.EquityCurve, Result.Trades, 96).Select(e => new EquityPointDto
            {
                Timestamp = e.Timestamp,
                Equity = e.Equity,
                Cash = e.Cash,
                UnrealizedProfit = e.UnrealizedProfit
            }).ToList()
            : new List<EquityPointDto>(),
        FinalEquity = Result?.FinalEquity ?? 0,
        StartingEquity = Result?.StartingEquity ?? 0,
        WinningTrades = Result?.WinningTrades ?? 0,
        LosingTrades = Result?.LosingTrades ?? 0,
        AverageWin = Result?.AverageWin ?? 0,
        AverageLoss = Result?.AverageLoss ?? 0,
        StoppedEarly = Result?.StoppedEarly ?? false,
        StopReason = Result?.StopReason,
        StoppedAt = Result?.StoppedAt,
        StoppedOut = Result?.StoppedOut ?? false
    };
}
