/*
 * Builds the portfolio optimization state for one candidate of a job. It loads the candidate, the
 * job's saved request and its source metadata, ranks the candidate's strategies, and builds
 * artifact records from them. The records are grouped by instrument key, and every record in a
 * group must match that group's first record and its resolved symbol. One group is then chosen: by
 * the caller's override, by the top strategy's preferred record, or by the first group in ordinal
 * order. Missing job data throws KeyNotFoundException, empty strategies or records throw
 * InvalidDataException, and an unknown key throws ArgumentException.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Services;
using WELVORO.Core.LiveBroker;
using WELVORO.Optimization.Portfolio;
using Messages = Localization.Messages;
using PortfolioArtifactRecord = Wrappers.PortfolioArtifactRecord;
using PortfolioOptimizationState = Wrappers.PortfolioOptimizationState;

public partial class Program
{
    private static async Task<PortfolioOptimizationState> LoadPortfolioOptimizationStateAsync(
        PortfolioOptimizationService service,
        PortfolioOptimizationResultSerializer resultSerializer,
        string jobId,
        string candidateId,
        string? instrumentKeyOverride,
        CancellationToken cancellationToken)
    {
        var candidate = await service.GetCandidateAsync(jobId, candidateId, cancellationToken)
            ?? throw new KeyNotFoundException(
                $"{Messages.CandidatePrefix()}{candidateId}{Messages.CandidateNotInJobInfix()}{jobId}{Messages.ClosingSuffix()}");

        var request = await resultSerializer.LoadRequestAsync(jobId, cancellationToken)
            ?? throw new KeyNotFoundException(Messages.JobPrefix() + jobId + Messages.JobDataMissingSuffix());

        // Highest score comes first, and ties fall back to the int selector and then the ordinal
        // key, so strategies[0] stays deterministic for the primary-strategy choice below.
        var strategies = request.Strategies
            .Where(spec => IsCandidateStrategy(candidate, spec))
            .OrderByDescending(spec => GetCandidateStrategyScore(candidate, spec))
            .ThenBy(StrategySpecIntAltSelector)
            .ThenBy(StrategySpecKeyAltSelector, StringComparer.Ordinal)
            .ToList();

        if (strategies.Count == 0)
            throw new InvalidDataException(Messages.CandidatePrefix() + candidateId + Messages.NoStrategiesSuffix());

        var sourceMetadata = await resultSerializer.LoadSourceMetadataAsync(jobId, cancellationToken)
            ?? throw new KeyNotFoundException(Messages.JobPrefix() + jobId + Messages.JobDataMissingSuffix());

        // ToDictionary throws if two persisted sources share a name.
        var sourcesByName = sourceMetadata.ToDictionary(PersistedSourceNameSelector, StringComparer.Ordinal);

        var records = strategies
            .SelectMany(spec => BuildArtifactRecords(spec, request, candidate, sourcesByName))
            .ToList();

        if (records.Count == 0)
            throw new InvalidDataException(Messages.CandidatePrefix() + candidateId + Messages.NoArtifactsSuffix());

        // Ordinal sorting makes groups[0] a stable fallback key.
        var groups = records
            .GroupBy(ArtifactRecordKeySelector, StringComparer.Ordinal)
            .OrderBy(ArtifactGroupKeySelector, StringComparer.Ordinal)
            .ToList();

        foreach (var group in groups)
        {
            // First cannot fail, because GroupBy never yields an empty group.
            var referenceMember = group.First();
            var targetSymbol = TradingVenueSymbolResolver.ResolveForDataFeed(
                referenceMember.Member.Instrument.Symbol,
                referenceMember.Member.Instrument.DataFeedId);

            if (group.Any(record => !MatchesMember(record, referenceMember, targetSymbol)))
                throw new InvalidDataException(Messages.MixedInstrumentSymbols());
        }

        var primaryStrategyId = strategies[0].StrategyId;

        // This is null when no record belongs to the primary strategy, which triggers the fallback
        // to groups[0].
        var preferredRecord = records
            .Where(record => IsPrimaryStrategyRecord(record, primaryStrategyId))
            .OrderByDescending(ArtifactRecordPredicate)
            .ThenBy(ArtifactRecordTimeframeSelector)
            .ThenBy(ArtifactRecordSymbolSelector, StringComparer.Ordinal)
            .FirstOrDefault();

        // A whitespace-only override is ignored, and a real one is trimmed; for example, " ABC "
        // becomes "ABC".
        var instrumentKey = !string.IsNullOrWhiteSpace(instrumentKeyOverride)
            ? instrumentKeyOverride.Trim()
            : preferredRecord?.InstrumentKey ?? groups[0].Key;

        // Group keys are unique after GroupBy, so SingleOrDefault returns null only for a key that
        // is missing, such as an override naming an instrument the candidate lacks.
        var selectedRecords = groups
            .SingleOrDefault(group => string.Equals(group.Key, instrumentKey, StringComparison.Ordinal))?
            .OrderBy(ArtifactRecordNameSelector, StringComparer.Ordinal)
            .ThenBy(ArtifactRecordTitleSelector, StringComparer.Ordinal)
            .ToList()
            ?? throw new ArgumentException(
                $"{Messages.InstrumentPrefix()}{instrumentKey}{Messages.NotInCandidateInfix()}{candidateId}{Messages.ClosingSuffix()}",
                Messages.InstrumentKeyParameterName());

        var labels = selectedRecords
            .GroupBy(ArtifactRecordLabelSelector, StringComparer.Ordinal)
            .ToDictionary(ArtifactGroupLabelSelector, ArtifactGroupSetSelector, StringComparer.Ordinal);

        // Allocations cover every ranked strategy, not only those in the selected group, and a
        // duplicate strategy text makes ToDictionary throw.
        var allocations = strategies.ToDictionary(
            StrategySpecTextSelector,
            spec => GetCandidateStrategyAllocation(candidate, spec),
            StringComparer.Ordinal);

        return new PortfolioOptimizationState(
            candidate,
            request,
            instrumentKey,
            selectedRecords,
            labels,
            allocations);
    }
}
