using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.LiveBroker;
using WELVORO.Optimization.Portfolio;
using PortfolioArtifactRecord = Wrappers.PortfolioArtifactRecord;
using PortfolioOptimizationState = Wrappers.PortfolioOptimizationState;

/// <summary>The portfolio handlers' records.</summary>
internal static partial class Wrappers
{
    /// <summary>A candidate's instrument as the portfolio handlers read it.</summary>
    public sealed record PortfolioArtifactRecord(
        PortfolioStrategyArtifactDescriptor Run,
        PortfolioPersistedSourceMetadata Source,
        PortfolioArtifactInstrumentDescriptor Member,
        string InstrumentKey,
        bool IsPrimaryInstrument)
        : PortfolioCandidateArtifact<PortfolioStrategyArtifactDescriptor, PortfolioPersistedSourceMetadata,
            PortfolioArtifactInstrumentDescriptor, string, bool>(Run, Source, Member, InstrumentKey, IsPrimaryInstrument);

    /// <summary>
    /// A candidate with its request, the instrument chosen, that instrument's records in every
    /// strategy, each strategy's instrument ids and each strategy's capital scale (its weight).
    /// </summary>
    public sealed record PortfolioOptimizationState(
        PortfolioCandidateResult Candidate,
        PortfolioOptimizationRequest Request,
        string InstrumentKey,
        List<PortfolioArtifactRecord> SelectedMembers,
        Dictionary<string, HashSet<string>> InstrumentIdsByStrategy,
        Dictionary<string, decimal> CapitalScales);
}

/// <summary>
/// The portfolio handlers' helpers: the selectors and record builder of the candidate state, the
/// state loads the page handlers call, their page and summary contexts, and the candidate trade
/// builder's helpers.
/// </summary>
public partial class Program
{
    private static bool IsCandidateStrategy(PortfolioCandidateResult candidate, StrategyOptimizationSpec spec) =>
        candidate.StrategyWeights.TryGetValue(spec.StrategyId, out var weight) && weight > 0d;

    private static double GetCandidateStrategyScore(PortfolioCandidateResult candidate, StrategyOptimizationSpec spec) =>
        candidate.StrategyWeights.GetValueOrDefault(spec.StrategyId);

    /// <summary>A strategy's capital scale in the candidate: its weight.</summary>
    private static decimal GetCandidateStrategyAllocation(PortfolioCandidateResult candidate, StrategyOptimizationSpec spec) =>
        (decimal)candidate.StrategyWeights.GetValueOrDefault(spec.StrategyId);

    private static int StrategySpecIntAltSelector(StrategyOptimizationSpec spec) => spec.SortKey;

    private static string StrategySpecKeyAltSelector(StrategyOptimizationSpec spec) => spec.StrategyId;

    private static string StrategySpecTextSelector(StrategyOptimizationSpec spec) => spec.StrategyId;

    private static string PersistedSourceNameSelector(PortfolioPersistedSourceMetadata source) => source.StrategyId ?? string.Empty;

    /// <summary>
    /// One record per instrument of the strategy's stored source, keyed by the symbol resolved for
    /// the instrument's data feed; the source's primary instrument is flagged.
    /// </summary>
    private static IEnumerable<PortfolioArtifactRecord> BuildArtifactRecords(
        StrategyOptimizationSpec spec,
        PortfolioOptimizationRequest request,
        PortfolioCandidateResult candidate,
        IReadOnlyDictionary<string, PortfolioPersistedSourceMetadata> sourcesByName)
    {
        if (!sourcesByName.TryGetValue(spec.StrategyId, out var source))
            throw new KeyNotFoundException("Portfolio strategy " + spec.StrategyId + " has no stored source.");
        var descriptor = source.Descriptor
            ?? throw new InvalidDataException("Portfolio strategy " + spec.StrategyId + " has no stored instruments.");
        return descriptor.Instruments.Select(instrument => new PortfolioArtifactRecord(
            descriptor,
            source,
            instrument,
            TradingVenueSymbolResolver.ResolveForDataFeed(instrument.Instrument.Symbol ?? string.Empty, instrument.DataFeedId ?? string.Empty).ToString(),
            string.Equals(instrument.InstrumentId, descriptor.PrimaryInstrumentId, StringComparison.Ordinal)));
    }

    private static string ArtifactRecordKeySelector(PortfolioArtifactRecord record) => record.InstrumentKey;

    private static string ArtifactGroupKeySelector(IGrouping<string, PortfolioArtifactRecord> group) => group.Key;

    /// <summary>True when the record agrees with the reference member in every field the member matcher compares.</summary>
    private static bool MatchesMember(PortfolioArtifactRecord record, PortfolioArtifactRecord referenceMember, WELVORO.Core.Models.Symbol targetSymbol) =>
        !new MemberMatcher { TargetSymbol = targetSymbol, ReferenceMember = referenceMember }.MatchesMember(record);

    private static bool IsPrimaryStrategyRecord(PortfolioArtifactRecord record, string primaryStrategyId) =>
        string.Equals(record.Run.StrategyId, primaryStrategyId, StringComparison.Ordinal);

    private static bool ArtifactRecordPredicate(PortfolioArtifactRecord record) => record.IsPrimaryInstrument;

    private static WELVORO.Core.Models.Timeframe ArtifactRecordTimeframeSelector(PortfolioArtifactRecord record) =>
        WELVORO.Core.Models.Timeframe.Parse(record.Member.DataResolution ?? record.Member.Instrument.DataResolution);

    private static string ArtifactRecordSymbolSelector(PortfolioArtifactRecord record) => record.Member.Instrument.Symbol ?? string.Empty;

    private static string ArtifactRecordNameSelector(PortfolioArtifactRecord record) => record.Run.StrategyId;

    private static string ArtifactRecordTitleSelector(PortfolioArtifactRecord record) => record.Member.InstrumentId;

    private static string ArtifactRecordLabelSelector(PortfolioArtifactRecord record) => record.Run.StrategyId;

    private static string ArtifactGroupLabelSelector(IGrouping<string, PortfolioArtifactRecord> group) => group.Key;

    private static HashSet<string> ArtifactGroupSetSelector(IGrouping<string, PortfolioArtifactRecord> group) =>
        group.Select(record => record.Member.InstrumentId).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The candidate's state at its preferred instrument, narrowed to one strategy instance when
    /// one is named; a strategy that does not trade the instrument throws ArgumentException.
    /// </summary>
    private static async Task<PortfolioOptimizationState> LoadSelectedInstanceAsync(string jobId, string candidateId, string? strategy,
        PortfolioOptimizationService service, PortfolioOptimizationResultSerializer serializer, CancellationToken cancellationToken)
    {
        var state = await LoadPortfolioOptimizationStateAsync(service, serializer, jobId, candidateId, null, cancellationToken);
        if (string.IsNullOrWhiteSpace(strategy))
            return state;
        return state.InstrumentIdsByStrategy.TryGetValue(strategy.Trim(), out var instrumentIds)
            ? state with { InstrumentIdsByStrategy = new(StringComparer.Ordinal) { [strategy.Trim()] = instrumentIds } }
            : throw new ArgumentException("Strategy " + strategy + " does not trade instrument " + state.InstrumentKey + " in candidate " + candidateId + ".", nameof(strategy));
    }

    private static Task<PortfolioOptimizationState> LoadCandidateSummaryAsync(string jobId, string candidateId,
        PortfolioOptimizationService service, PortfolioOptimizationResultSerializer serializer, CancellationToken cancellationToken) =>
        LoadPortfolioOptimizationStateAsync(service, serializer, jobId, candidateId, null, cancellationToken);

    /// <summary>The candidate's state at the instrument the order page is scoped to (its key), or its preferred one.</summary>
    private static Task<PortfolioOptimizationState> LoadCandidateStateAsync(string jobId, string candidateId, string? instrumentKey,
        PortfolioOptimizationService service, PortfolioOptimizationResultSerializer serializer, CancellationToken cancellationToken) =>
        LoadPortfolioOptimizationStateAsync(service, serializer, jobId, candidateId, instrumentKey, cancellationToken);

    private static IEnumerable<string> SelectCandidateResultTags(PortfolioCandidateResult candidate) => candidate.StrategyWeights.Keys;

    private static string SelectPortfolioLabel(string strategyId) => strategyId;

    private sealed class BacktestOrderPageContext
    {
        public int Skip;
        public PortfolioOptimizationState State = null!;

        internal BacktestOrderDto ToCandidateOrder(PortfolioSourceLedgerEntry<BacktestOrderDto> entry) => entry.Value;
    }

    private sealed class SensitivityContext
    {
        public List<PortfolioCandidateResult> Candidates = [];

        /// <summary>The strategy's weight in each read candidate, beside that candidate's fitness (0 where it is not held).</summary>
        internal StrategySensitivityPointResponse ToSensitivityPoint(string strategyId) => new()
        {
            StrategyId = strategyId,
            Weights = Candidates.Select(candidate => candidate.StrategyWeights.GetValueOrDefault(strategyId)).ToList(),
            FitnessScores = Candidates.Select(candidate => candidate.FitnessScore).ToList()
        };
    }

    /// <summary>The download of a job's stored candidates.</summary>
    private static class CandidateSummaryFiles
    {
        /// <summary>Every candidate the reader holds, one JSON line each, in a stream of its own.</summary>
        internal static async Task<Stream> OpenExportAsync(PortfolioCandidateSummaryReader reader, CancellationToken cancellationToken)
        {
            var stream = new MemoryStream();
            await using (var writer = new StreamWriter(stream, leaveOpen: true))
            {
                foreach (var candidate in reader.ReadCandidates(int.MaxValue, cancellationToken))
                    await writer.WriteLineAsync(WELVORO.Api.Serialization.WelvoroJsonSerializer.Serialize(candidate).AsMemory(), cancellationToken);
            }
            stream.Position = 0;
            return stream;
        }
    }

    private sealed partial class CandidateBuilder
    {
        /// <summary>
        /// The trade at the candidate's capital scale: its volume and profit scaled by the strategy's
        /// weight, numbered by the candidate's trade count.
        /// </summary>
        private PortfolioCandidateTradeDto BuildCandidateTrade(TradeDto trade, BacktestExecutionAccountRequest account, string strategyId,
            string instrumentKey, decimal capitalScale, long tradeNumber) => new()
        {
            Index = tradeNumber,
            StrategyInstance = strategyId,
            StrategyInstanceId = trade.StrategyId,
            StrategyType = TradeStatisticsService.NormalizeStrategyType(
                Context.Request.Strategies.FirstOrDefault(spec => spec.StrategyId == strategyId)?.StrategyType),
            Side = trade.Direction,
            EntryTime = trade.EntryTime,
            ExitTime = trade.ExitTime,
            DurationMilliseconds = trade.DurationSeconds * 1000L,
            NetPnL = trade.NetProfitReportingCurrency * capitalScale,
            Volume = trade.Quantity * capitalScale,
            EntryPrice = trade.EntryPrice,
            ExitPrice = trade.ExitPrice
        };
    }

    /// <summary>A source ledger's trade, matched to the candidate's member of its strategy and instrument.</summary>
    private sealed class LedgerEntryScope
    {
        public PortfolioSourceLedgerEntry<TradeDto> Entry = null!;

        internal bool Matches(PortfolioArtifactRecord member) =>
            string.Equals(member.Run.StrategyId, Entry.StrategyId, StringComparison.Ordinal)
            && string.Equals(member.Member.InstrumentId, Entry.Value.InstrumentId, StringComparison.Ordinal);
    }

    private sealed partial class SnapshotFetcher
    {
        public IServiceProvider ServiceProvider = null!;
    }
}
