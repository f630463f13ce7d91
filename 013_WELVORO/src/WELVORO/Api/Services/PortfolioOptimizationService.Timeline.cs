using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

/// <summary>How much of a portfolio run's detail is loaded: ChartOnly, the chart timeline of one instrument.</summary>
public enum PortfolioOptimizationRunDetailLoadMode
{
    ChartOnly,
}

/// <summary>A portfolio candidate's detail as its chart reads it: the candidate's instruments, each by its key.</summary>
public sealed record PortfolioOptimizationRunDetail(string JobId, string CandidateId, PortfolioOptimizationRunDetailLoadMode LoadMode,
    IReadOnlyList<WelvoroChartTimelineInstrument> Instruments);

public sealed partial class PortfolioOptimizationService
{
    /// <summary>
    /// The candidate's instruments of its held strategies, one per instrument key, at the finest
    /// data resolution of the members that share it; ChartOnly with a key keeps that instrument
    /// alone (an unknown key is refused). The chart-only load reads no algorithm, so the plug-in
    /// loader is not used by it.
    /// </summary>
    public PortfolioOptimizationRunDetail GetOptimizationPortfolioDetail(string jobId, PortfolioOptimizationRunDetailLoadMode timelineLoadMode,
        PluginAlgorithmLoader pluginLoader, string candidateId, string? instrumentKey)
    {
        var (_, _, members) = LoadCandidateInstrumentsAsync(jobId, candidateId).GetAwaiter().GetResult();
        var instruments = members
            .GroupBy(member => global::Program.ComputeInstrumentHash(member.Instrument), StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => new WelvoroChartTimelineInstrument(
                group.Key,
                group.First().Instrument.InstrumentId,
                group.First().Instrument.Instrument.Symbol,
                group.Select(member => Timeframe.Parse(member.Instrument.DataResolution!)).Min().ToString()))
            .ToList();
        if (timelineLoadMode == PortfolioOptimizationRunDetailLoadMode.ChartOnly && !string.IsNullOrWhiteSpace(instrumentKey))
        {
            instruments = instruments.Where(instrument => string.Equals(instrument.InstrumentKey, instrumentKey.Trim(), StringComparison.Ordinal)).ToList();
            if (instruments.Count == 0)
                throw new ArgumentException("Instrument '" + instrumentKey + "' is not in candidate '" + candidateId + "'.", nameof(instrumentKey));
        }
        return new PortfolioOptimizationRunDetail(jobId, candidateId, timelineLoadMode, instruments);
    }
}
