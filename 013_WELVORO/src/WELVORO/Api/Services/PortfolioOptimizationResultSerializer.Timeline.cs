using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Api.Models;
using WELVORO.Optimization.Portfolio;

namespace WELVORO.Api.Services;

/// <summary>
/// A portfolio candidate's chart timeline (the candidate chart): an instrument's bars are
/// those of a stored source backtest that holds it, cut to the portfolio's window. The instrument
/// key names the market data (global::Program.ComputeInstrumentHash), so every source and candidate that
/// holds the key shows the same bars.
/// </summary>
public sealed partial class PortfolioOptimizationResultSerializer
{
    /// <summary>The instrument's source backtest, its bars cut to the portfolio's start and end (both inclusive).</summary>
    public BacktestResultResponse LoadTimelineBacktest(string jobId, string candidateId, string? instrumentKey)
    {
        var (backtest, request) = LoadTimelineSource(jobId, instrumentKey);
        backtest.Bars = (backtest.Bars ?? []).Where(bar => bar.Timestamp >= request.StartDate && bar.Timestamp <= request.EndDate).ToList();
        return backtest;
    }

    /// <summary>
    /// The source bars the timeline leaves out: those before the portfolio's start. With required
    /// false a job whose sources are not stored counts none; with true it throws.
    /// </summary>
    public int ReadChartProjectionSkip(string jobId, string candidateId, string? instrumentKey, bool required)
    {
        try
        {
            var (backtest, request) = LoadTimelineSource(jobId, instrumentKey);
            return (backtest.Bars ?? []).Count(bar => bar.Timestamp < request.StartDate);
        }
        catch (FileNotFoundException) when (!required)
        {
            return 0;
        }
    }

    /// <summary>The first stored source (by strategy id) that holds the instrument (any, without a key), read with the job's request.</summary>
    private (BacktestResultResponse Backtest, PortfolioOptimizationRequest Request) LoadTimelineSource(string jobId, string? instrumentKey)
    {
        var request = LoadRequestAsync(jobId).GetAwaiter().GetResult()
            ?? throw new FileNotFoundException("Portfolio optimization '" + jobId + "' has no stored request.");
        var sources = LoadSourceMetadataAsync(jobId, CancellationToken.None).GetAwaiter().GetResult()
            ?? throw new FileNotFoundException("Portfolio optimization '" + jobId + "' has no stored sources.");
        var source = sources
            .Where(item => item.Descriptor is not null && !string.IsNullOrWhiteSpace(item.SourceOptimizationId) && !string.IsNullOrWhiteSpace(item.SourceBacktestId))
            .OrderBy(item => item.StrategyId, StringComparer.Ordinal)
            .FirstOrDefault(item => string.IsNullOrWhiteSpace(instrumentKey)
                || item.Descriptor!.Instruments.Any(instrument => string.Equals(global::Program.ComputeInstrumentHash(instrument), instrumentKey.Trim(), StringComparison.Ordinal)))
            ?? throw new ArgumentException("Instrument '" + instrumentKey + "' is in no stored source of portfolio optimization '" + jobId + "'.", nameof(instrumentKey));
        var optimizations = new OptimizationResultSerializer(Path.GetDirectoryName(_jobsDirectory)!, NullLogger<OptimizationResultSerializer>.Instance);
        var backtest = optimizations.LoadOptimizationBacktestAsync(source.SourceOptimizationId!, source.SourceBacktestId!).GetAwaiter().GetResult()
            ?? throw new FileNotFoundException("The source backtest '" + source.SourceBacktestId + "' of optimization '" + source.SourceOptimizationId + "' is not stored.");
        return (backtest, request);
    }
}
