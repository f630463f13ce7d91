/*
 * Loads a stored optimization candidate with its originating request and gathers the data needed
 * to describe it: persisted source metadata, route accounts and merged parameters.
 * LoadCandidateAsync must run first, because the CandidateContext it returns supplies the active
 * strategies that LoadCandidateSourceMetadataAsync checks against metadata keyed by candidate
 * rank. Route accounts come from the CTrader configuration section and from saved live settings.
 * BuildLiveRouteOptions merges those accounts with the artifact's own execution account, one entry
 * per account id. Lookup and consistency failures surface as PortfolioInsightsException carrying a
 * 404 or 409 status and a code.
 */
using WELVORO.Api.Models;
using WELVORO.Optimization.Portfolio;

namespace WELVORO.Api.Services;

/// <summary>
/// Builds API-owned insights from an exact candidate artifact. It never mutates the artifact or runs the optimizer.
/// </summary>
public sealed class PortfolioCandidateInsightsService
{
    private readonly PortfolioOptimizationService _portfolioService;
    private readonly PortfolioOptimizationResultSerializer _resultSerializer;
    /// <summary>
    /// Optional; when null, LoadRouteAccounts returns at most the single account taken from
    /// configuration.
    /// </summary>
    private readonly LiveSettingsStore? _liveSettings;
    /// <summary>
    /// Optional; when null, or when its CTrader account id is not positive, no configuration route
    /// is produced.
    /// </summary>
    private readonly WELVORO.Core.Configuration.WelvoroConfiguration? _welvoroConfiguration;

    public PortfolioCandidateInsightsService(
        PortfolioOptimizationService portfolioService,
        PortfolioOptimizationResultSerializer resultSerializer,
        LiveSettingsStore? liveSettings = null,
        WELVORO.Core.Configuration.WelvoroConfiguration? welvoroConfiguration = null)
    {
        _portfolioService = portfolioService;
        _resultSerializer = resultSerializer;
        _liveSettings = liveSettings;
        _welvoroConfiguration = welvoroConfiguration;
    }

    /// <summary>
    /// Checks run in a fixed order: the candidate must exist, its request must not be quarantined,
    /// and the request itself must exist, so a quarantined request gives 409 before the request is
    /// even read.
    /// </summary>
    private async Task<CandidateContext> LoadCandidateAsync(
        string requestId,
        string candidateId,
        CancellationToken cancellationToken = default)
    {
        var candidate = await _portfolioService.GetCandidateAsync(requestId, candidateId, cancellationToken).ConfigureAwait(false);
        if (candidate is null)
            throw new PortfolioInsightsException(404, Resources.ProviderCatalog.CandidateNotFoundCode(), "Candidate '" + candidateId + Resources.ProviderCatalog.CandidateNotFoundInfix() + requestId + Resources.ProviderCatalog.QuotedSentenceSuffix());

        var isQuarantined = await _portfolioService.IsPersistenceQuarantinedAsync(requestId, cancellationToken).ConfigureAwait(false);
        if (isQuarantined)
            throw new PortfolioInsightsException(409, Resources.ProviderCatalog.CandidateQuarantinedCode(), "Candidate request '" + requestId + Resources.ProviderCatalog.CandidateQuarantinedSuffix());

        var request = await _portfolioService.GetRequestAsync(requestId, cancellationToken).ConfigureAwait(false);
        if (request is null)
            throw new PortfolioInsightsException(404, "CANDIDATE_REQUEST_NOT_FOUND", "Candidate request '" + requestId + "' was not found.");
        // Keeps only strategies that have a parameter entry under their StrategyRunId, ordered by
        // Rank with an ordinal run id tiebreak so equal ranks still come out in a stable order,
        // e.g. (rank 1, "b"), (rank 1, "a") becomes "a" then "b".
        var strategies = request.Strategies
            .Where(strategy => candidate.StrategyParameters.ContainsKey(strategy.StrategyRunId))
            .OrderBy(static strategy => strategy.Rank)
            .ThenBy(static strategy => strategy.StrategyRunId, StringComparer.Ordinal)
            .ToList();
        if (strategies.Count == 0)
            throw new PortfolioInsightsException(409, "NO_CANDIDATE_INSTRUMENTS", "Candidate '" + candidateId + "' contains no active strategies.");

        return new CandidateContext(request, candidate, strategies);
    }

    private async Task<Dictionary<string, PortfolioPersistedSourceMetadata>> LoadCandidateSourceMetadataAsync(
        string candidateReference,
        CandidateContext context,
        CancellationToken cancellationToken = default)
    {
        Dictionary<string, PortfolioPersistedSourceMetadata> metadataBySource;
        try
        {
            var metadata = await _resultSerializer.LoadSourceMetadataAsync(candidateReference, cancellationToken).ConfigureAwait(false);
            // A null result is treated as empty, so every active strategy then counts as missing
            // below. Keys are the rank in invariant text, e.g. rank 3 becomes "3".
            metadataBySource = (metadata ?? Array.Empty<PortfolioPersistedSourceMetadata>())
                .ToDictionary(static item => item.CandidateRank.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparer.Ordinal);
        }
        catch (Exception exception) when (exception is System.IO.InvalidDataException or System.IO.IOException or NotSupportedException)
        {
            throw new PortfolioInsightsException(409, WELVORO.Trading.Portfolio.Application.TradePortfolioApplicationMessages.CandidateArtifactInvalid, WELVORO.Trading.Portfolio.Application.TradePortfolioApplicationMessages.CandidateArtifactInspectFailedPrefix + candidateReference + WELVORO.Trading.Portfolio.Application.TradePortfolioApplicationMessages.CandidateArtifactInspectFailedSuffix + exception.Message);
        }

        // Strategies are checked in the context's rank order, so the first strategy without
        // metadata is the one named in the error.
        var missing = context.ActiveStrategies.FirstOrDefault(strategy =>
            !metadataBySource.ContainsKey(strategy.Rank.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        if (missing is not null)
            throw new PortfolioInsightsException(409, WELVORO.Trading.Portfolio.Application.TradePortfolioApplicationMessages.CandidateArtifactInvalid, WELVORO.Trading.Portfolio.Application.TradePortfolioApplicationMessages.CandidateArtifactInspectFailedPrefix + candidateReference + Resources.ProviderCatalog.StrategyMetadataMissingInfix() + missing.StrategyId + Resources.ProviderCatalog.QuotedSentenceSuffix());

        return metadataBySource;
    }

    private List<PortfolioLiveRouteOption> BuildLiveRouteOptions(
        string brokerId,
        PortfolioArtifactInstrumentDescriptor descriptor,
        string accountCode,
        IReadOnlyList<PortfolioRouteCandidate> candidates)
    {
        // Keyed by account id ignoring case, so "abc" and "ABC" collapse into one route.
        var routesBySource = new Dictionary<string, (PortfolioRouteCandidate Account, List<string> Names)>(StringComparer.OrdinalIgnoreCase);

        void Include(PortfolioRouteCandidate account, string source)
        {
            // An existing name list is reused so sources accumulate across repeated inclusions of
            // the same account.
            var names = routesBySource.TryGetValue(account.AccountId, out var entry) ? entry.Names : [];
            names.Add(source);
            // The stored account is replaced by the latest inclusion, so its Source and
            // AccountCode win. With the artifact account "123" added first and then a saved
            // setting for "123", the entry holds the saved-setting record with both source names.
            routesBySource[account.AccountId] = (account, names);
        }

        var descriptorAccountId = descriptor.ExecutionAccount.BrokerAccountId;
        // The artifact's execution account is included first, and only when it is not blank; it is
        // trimmed and tagged with the artifact route source.
        if (!string.IsNullOrWhiteSpace(descriptorAccountId))
            Include(new PortfolioRouteCandidate(brokerId, descriptorAccountId.Trim(), accountCode, null, Resources.ProviderCatalog.ArtifactRouteSource()), Resources.ProviderCatalog.ArtifactRouteSource());

        // Accounts for other brokers are dropped, comparing broker ids without case.
        foreach (var candidate in candidates.Where(candidate => string.Equals(candidate.BrokerId, brokerId, StringComparison.OrdinalIgnoreCase)))
            Include(candidate, candidate.Source);

        // Accounts whose code matches the requested accountCode sort first (true before false when
        // descending), then by account id ordinal; repeated source names are removed.
        return routesBySource.Values
            .OrderByDescending(value => string.Equals(value.Account.AccountCode, accountCode, StringComparison.OrdinalIgnoreCase))
            .ThenBy(static value => value.Account.AccountId, StringComparer.Ordinal)
            .Select(value => new PortfolioLiveRouteOption(
                brokerId,
                value.Account.BrokerId,
                value.Account.Source,
                value.Account.AccountId,
                value.Names.Distinct(StringComparer.Ordinal).ToArray(),
                value.Account.AccountCode))
            .ToList();
    }

    /// <summary>
    /// Accounts are not de-duplicated here; BuildLiveRouteOptions merges them by account id.
    /// </summary>
    private List<PortfolioRouteCandidate> LoadRouteAccounts()
    {
        var accounts = new List<PortfolioRouteCandidate>();
        var c = _welvoroConfiguration?.CTrader;
        if (c is not null && c.AccountId > 0)
        {
            var activeAccountId = c.AccountId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            accounts.Add(new PortfolioRouteCandidate(Resources.ProviderCatalog.CTraderBrokerId(), activeAccountId, ResolveAccountCode(Resources.ProviderCatalog.CTraderBrokerId(), activeAccountId), c.IsDemo, Resources.ProviderCatalog.ActiveConfigurationRouteSource()));
        }
        if (_liveSettings is null) return accounts;
        foreach (var record in _liveSettings.GetAll())
        {
            var sessions = new List<LiveSessionStartRequest>();
            if (record.Session is not null) sessions.Add(record.Session);
            // A record may contribute its single session, its portfolio sessions, or both.
            if (record.Portfolio is not null) sessions.AddRange(record.Portfolio.Sessions);
            foreach (var session in sessions)
            {
                var brokerId = ResolveBrokerId(session.BrokerId);
                // For the CTrader provider with a positive numeric id that id is used; otherwise
                // the trimmed, upper-cased account code stands in, and a blank result skips the
                // session.
                var accountId = brokerId == Resources.ProviderCatalog.CTraderProviderId() && session.AccountId is > 0
                    ? session.AccountId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : session.AccountCode?.Trim().ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(brokerId)) continue;
                if (!string.IsNullOrWhiteSpace(accountId))
                {
                    accounts.Add(new PortfolioRouteCandidate(brokerId, accountId, ResolveAccountCode(brokerId, accountId), session.IsDemo, Resources.ProviderCatalog.SavedSettingRouteSource()));
                }
            }
        }
        return accounts;
    }

    /// <summary>
    /// Returns every calendar day falling within any trade's open day through close day, inclusive;
    /// an empty calendar yields an empty set. A trade opened on day 3 and closed on day 5 marks
    /// days 3, 4 and 5. Calendar entries are compared as given, so an entry with a time of day
    /// after midnight on the close day is not counted.
    /// </summary>
    private static HashSet<DateTime> ExposureDates(IEnumerable<(DateTime TradeOpenedAtUtc, DateTime? TradeClosedAtUtc)> trades, IReadOnlyList<DateTime> calendar)
    {
        var days = new HashSet<DateTime>();
        if (calendar.Count == 0) return days;
        // Closed trades reach their close day; an unclosed trade exposure spans to the end of the calendar.
        foreach (var trade in trades)
        {
            var open = trade.TradeOpenedAtUtc.Date;
            var close = (trade.TradeClosedAtUtc ?? calendar[^1]).Date;
            foreach (var day in calendar)
                if (day >= open && day <= close) days.Add(day);
        }

        return days;
    }

    /// <summary>
    /// Starts from the run manifest's request parameters and overlays the candidate's selected
    /// values for this strategy run, so on shared keys the candidate wins: base {a:1, b:2} with
    /// selection {b:5} gives {a:1, b:5}. Keys are compared ordinally, so case matters.
    /// </summary>
    private static Dictionary<string, object?> BuildMergedParameters(PortfolioPersistedSourceMetadata source, PortfolioCandidateResult candidate, string strategyRunId)
    {
        var parameters = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var pair in source.RunManifest.Request.Parameters ?? new Dictionary<string, object?>())
            parameters[pair.Key] = pair.Value;
        if (candidate.StrategyParameters.TryGetValue(strategyRunId, out var selected))
        {
            foreach (var pair in selected)
                parameters[pair.Key] = pair.Value;
        }

        return parameters;
    }

    private sealed record PortfolioRouteCandidate(string BrokerId, string AccountId, string AccountCode, bool? IsDemo, string Source);

    /// <summary>
    /// ActiveStrategies is already filtered to strategies the candidate has parameters for and
    /// sorted by rank.
    /// </summary>
    private sealed record CandidateContext(PortfolioOptimizationRequest Request, PortfolioCandidateResult Candidate, IReadOnlyList<StrategyOptimizationSpec> ActiveStrategies);
}
