using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Optimization.Portfolio;

namespace WELVORO.Api.Services;

/// <summary>
/// The stored candidates as the portfolio handlers and v2 routes read them: a reader over the
/// stored candidates, a candidate's live routes (the accounts its source backtests traded each
/// instrument on), its export as a live portfolio setting and its score taken apart.
/// </summary>
public sealed partial class PortfolioOptimizationService
{
    /// <summary>A reader over the job's stored candidates; null when the job is unknown or quarantined.</summary>
    public async Task<PortfolioCandidateSummaryReader?> OpenCandidateSummaryReaderAsync(string jobId, CancellationToken cancellationToken)
    {
        if (await IsPersistenceQuarantinedAsync(jobId, cancellationToken).ConfigureAwait(false))
            return null;
        var lines = _resultSerializer.OpenCandidatesReader(jobId);
        return lines is null ? null : new PortfolioCandidateSummaryReader(lines);
    }

    public async Task<PortfolioCandidateLiveRoutesResponse> GetCandidateLiveRoutes(string jobId, string candidateId)
    {
        var (_, _, instruments) = await LoadCandidateInstrumentsAsync(jobId, candidateId).ConfigureAwait(false);
        return new PortfolioCandidateLiveRoutesResponse
        {
            JobId = jobId,
            CandidateId = candidateId,
            Routes = instruments
                .GroupBy(item => InstrumentRouteKey(item.Instrument), StringComparer.Ordinal)
                .OrderBy(group => group.Key, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group
                    .GroupBy(item => item.Instrument.ExecutionAccount.BrokerAccountId, StringComparer.OrdinalIgnoreCase)
                    .Select(accounts => new PortfolioLiveRouteOption(
                        accounts.First().Instrument.ExecutionAccount.BrokerId,
                        accounts.First().Instrument.ExecutionAccount.BrokerId,
                        ArtifactRouteSource,
                        accounts.Key,
                        accounts.Select(item => item.Strategy.StrategyId).Distinct(StringComparer.Ordinal).ToArray(),
                        accounts.First().Instrument.ExecutionAccount.Id))
                    .OrderBy(option => option.AccountId, StringComparer.Ordinal)
                    .ToList(), StringComparer.Ordinal)
        };
    }

    /// <summary>
    /// The candidate (the job's best when none is named) as a live portfolio setting: one session
    /// a held strategy, on its primary instrument with the others beside it, at the candidate's
    /// parameters and weight, routed to the request's account or the source backtest's own.
    /// </summary>
    public async Task<LiveSavedSettingRecord> ExportLive(string jobId, string? candidateId, PortfolioLiveExportRequest? request)
    {
        candidateId ??= (await GetResultSummaryAsync(jobId).ConfigureAwait(false))?.BestCandidate?.CandidateId
            ?? throw new PortfolioInsightsException(404, "NOT_FOUND", "Portfolio optimization '" + jobId + "' has no best candidate.");
        var (optimization, candidate, instruments) = await LoadCandidateInstrumentsAsync(jobId, candidateId).ConfigureAwait(false);
        var now = DateTime.UtcNow;
        var name = string.IsNullOrWhiteSpace(request?.Name) ? jobId + " " + candidateId : request.Name.Trim();
        return new LiveSavedSettingRecord
        {
            Name = name,
            CreatedAtUtc = now,
            UpdatedAtUtc = now,
            Portfolio = new LivePortfolioStartRequest
            {
                Name = name,
                Sessions = instruments.GroupBy(item => item.Strategy.StrategyId, StringComparer.Ordinal).Select(strategy =>
                {
                    var spec = strategy.First().Strategy;
                    var primary = strategy.OrderByDescending(item => item.Instrument.InstrumentId == spec.DataProfile.PrimaryInstrumentId).First();
                    var weight = (decimal)candidate.StrategyWeights[spec.StrategyId];
                    return new LiveSessionStartRequest
                    {
                        Algorithm = spec.StrategyType,
                        InstanceKey = spec.StrategyId,
                        Symbol = primary.Instrument.Instrument.Symbol,
                        AdditionalSymbols = strategy.Where(item => item.Instrument != primary.Instrument).Select(item => item.Instrument.Instrument.Symbol ?? string.Empty).ToList(),
                        DataResolution = primary.Instrument.DataResolution,
                        DataFeedId = primary.Instrument.DataFeedId,
                        HistoricalAdjustmentMode = primary.Instrument.HistoricalAdjustmentMode,
                        Parameters = candidate.StrategyParameters.GetValueOrDefault(spec.StrategyId),
                        Weight = weight,
                        StartingCash = optimization.StartingCash * weight,
                        BrokerId = request?.BrokerId ?? primary.Instrument.ExecutionAccount.BrokerId,
                        AccountCode = request?.AccountCode ?? primary.Instrument.ExecutionAccount.BrokerAccountId,
                    };
                }).ToList()
            }
        };
    }

    public async Task<PortfolioCandidateDecompositionResponse> GetCandidateDecomposition(string jobId, string candidateId)
    {
        var candidate = await LoadInsightCandidateAsync(jobId, candidateId).ConfigureAwait(false);
        return new PortfolioCandidateDecompositionResponse
        {
            JobId = jobId,
            CandidateId = candidateId,
            FitnessScore = candidate.FitnessScore,
            ObjectiveComponents = candidate.ObjectiveComponents,
            PenaltyComponents = candidate.PenaltyComponents,
            StrategyWeights = candidate.StrategyWeights,
            PerStrategyMetrics = candidate.PerStrategyMetrics
        };
    }

    private const string ArtifactRouteSource = "artifact";

    /// <summary>The symbol an instrument trades as, resolved for its data feed: the key its routes are listed under.</summary>
    private static string InstrumentRouteKey(PortfolioArtifactInstrumentDescriptor instrument) =>
        TradingVenueSymbolResolver.ResolveForDataFeed(instrument.Instrument.Symbol ?? string.Empty, instrument.DataFeedId ?? string.Empty).ToString();

    /// <summary>A candidate missing from the job answers 404, a quarantined job 409.</summary>
    private async Task<PortfolioCandidateResult> LoadInsightCandidateAsync(string jobId, string candidateId)
    {
        var candidate = await GetCandidateAsync(jobId, candidateId, CancellationToken.None).ConfigureAwait(false)
            ?? throw new PortfolioInsightsException(404, "NOT_FOUND", "Candidate '" + candidateId + "' was not found in portfolio optimization '" + jobId + "'.");
        if (await IsPersistenceQuarantinedAsync(jobId).ConfigureAwait(false))
            throw new PortfolioInsightsException(409, "QUARANTINED", "Portfolio optimization '" + jobId + "' is quarantined.");
        return candidate;
    }

    /// <summary>
    /// The instruments of each strategy the candidate holds, as the job's stored sources record
    /// them; a job without its request or sources answers 404, a held strategy without a stored
    /// source 409.
    /// </summary>
    private async Task<(PortfolioOptimizationRequest Request, PortfolioCandidateResult Candidate,
        List<(StrategyOptimizationSpec Strategy, PortfolioArtifactInstrumentDescriptor Instrument)> Instruments)> LoadCandidateInstrumentsAsync(
        string jobId, string candidateId)
    {
        var candidate = await LoadInsightCandidateAsync(jobId, candidateId).ConfigureAwait(false);
        var request = await GetRequestAsync(jobId, CancellationToken.None).ConfigureAwait(false)
            ?? throw new PortfolioInsightsException(404, "CANDIDATE_REQUEST_NOT_FOUND", "Candidate request '" + jobId + "' was not found.");
        var sources = await _resultSerializer.LoadSourceMetadataAsync(jobId, CancellationToken.None).ConfigureAwait(false)
            ?? throw new PortfolioInsightsException(404, "NOT_FOUND", "Portfolio optimization '" + jobId + "' has no stored sources.");
        var instruments = new List<(StrategyOptimizationSpec, PortfolioArtifactInstrumentDescriptor)>();
        foreach (var strategy in request.Strategies.Where(spec => candidate.StrategyWeights.GetValueOrDefault(spec.StrategyId) > 0d))
        {
            var descriptor = sources.FirstOrDefault(source => source.StrategyId == strategy.StrategyId)?.Descriptor
                ?? throw new PortfolioInsightsException(409, "NO_CANDIDATE_INSTRUMENTS", "Portfolio strategy '" + strategy.StrategyId + "' has no stored source.");
            instruments.AddRange(descriptor.Instruments.Select(instrument => (strategy, instrument)));
        }
        if (instruments.Count == 0)
            throw new PortfolioInsightsException(409, "NO_CANDIDATE_INSTRUMENTS", "Candidate '" + candidateId + "' contains no active strategies.");
        return (request, candidate, instruments);
    }
}
