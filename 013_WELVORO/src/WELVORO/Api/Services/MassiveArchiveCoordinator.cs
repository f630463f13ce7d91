/*
 * Builds a coverage preview for the whole-market archive without any network access. It normalizes
 * the requested scopes and walks every date from FirstDate to LastDate inclusive, skipping
 * Saturdays and Sundays. For each scope it checks whether that day's archive directory exists and
 * holds at least one file. The counts go into a MassiveArchivePlan whose production-readiness flag
 * is always false.
 */
using WELVORO.Core.Configuration;
using WELVORO.Massive;

namespace WELVORO.Api.Services;

/// <summary>A coverage preview's request: the days from FirstDate to LastDate and the archive datasets (scopes) to cover.</summary>
public sealed record MassiveArchivePlanRequest(DateOnly FirstDate, DateOnly LastDate, string[]? Scopes);

/// <summary>
/// Plans the Massive whole-market archive: counts, for each weekday of the request and each scope, whether
/// the day's archive directory (<see cref="MassiveDataService.MarketArchiveDirectory"/>) already holds files
/// in the data folder. It downloads nothing.
/// </summary>
public sealed class MassiveArchiveCoordinator(WelvoroConfiguration configuration)
{
    private const string EvidenceModel = "local-archive-directories";
    private const string NoProductionClaim = "a preview of the local archive's coverage; it claims no download and no production readiness";

    public Task<MassiveArchivePlan> PlanAsync(MassiveArchivePlanRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.LastDate < request.FirstDate)
            throw new ArgumentException("lastDate is before firstDate.", nameof(request));
        // Blank scopes are dropped and the rest are trimmed and de-duplicated case-sensitively: ["
        // a", "a", "", "A"] becomes ["a", "A"].
        var scopes = (request.Scopes ?? []).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Distinct(StringComparer.Ordinal).ToArray();
        if (scopes.Length == 0)
            throw new ArgumentException("at least one scope is required.", nameof(request));

        // Without a configured data folder, the check looks in the running application's base
        // directory.
        var dataFolder = configuration.DataFolder ?? AppContext.BaseDirectory;
        int plannedDays = 0, cachedDays = 0;
        long required = 0, cached = 0;
        for (var day = request.FirstDate; day <= request.LastDate; day = day.AddDays(1))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only Saturday and Sunday are skipped; every other weekday counts, holidays included.
            if (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
                continue;
            plannedDays++;
            var dayUtc = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
            var cachedScopes = scopes.Count(scope =>
            {
                var directory = MassiveDataService.MarketArchiveDirectory(dataFolder, scope, dayUtc);
                // Only the directory's top level is enumerated, and one file of any kind is enough
                // for the scope to count as cached.
                return Directory.Exists(directory) && Directory.EnumerateFiles(directory).Any();
            });
            required += scopes.Length;
            cached += cachedScopes;
            // A day counts as cached only when every scope is. For one Monday-to-Sunday week with
            // two scopes, where Monday has both and Tuesday has one, this gives 5 planned days, 1
            // cached day, 10 required, 3 cached and 7 missing archives.
            if (cachedScopes == scopes.Length)
                cachedDays++;
        }

        // All the work is synchronous, so the result comes back as a completed task; the false
        // argument is productionReadinessClaimed.
        return Task.FromResult(new MassiveArchivePlan(EvidenceModel, request.FirstDate, request.LastDate, scopes,
            plannedDays, cachedDays, required, cached, required - cached, false, NoProductionClaim, DateTime.UtcNow));
    }
}

public sealed partial record MassiveArchivePlan
{
    public MassiveArchivePlan(string evidenceModel, DateOnly firstDate, DateOnly lastDate, string[] requestedScopes,
        int plannedDailyCount, int cachedDailyCount, long requiredArchiveCount, long cachedArchiveCount,
        long missingArchiveCount, bool productionReadinessClaimed, string noProductionClaim, DateTime generatedAt)
    {
        _evidenceModel = evidenceModel;
        _firstDate = firstDate;
        _lastDate = lastDate;
        _requestedScopes = requestedScopes;
        _plannedDailyCount = plannedDailyCount;
        _cachedDailyCount = cachedDailyCount;
        _requiredArchiveCount = requiredArchiveCount;
        _cachedArchiveCount = cachedArchiveCount;
        _missingArchiveCount = missingArchiveCount;
        _productionReadinessClaimed = productionReadinessClaimed;
        _noProductionClaim = noProductionClaim;
        _generatedAt = generatedAt;
    }

    public string EvidenceModel => _evidenceModel;
    public DateOnly FirstDate => _firstDate;
    public DateOnly LastDate => _lastDate;
    public string[] RequestedScopes => _requestedScopes;
    public int PlannedDailyCount => _plannedDailyCount;
    public int CachedDailyCount => _cachedDailyCount;
    public long RequiredArchiveCount => _requiredArchiveCount;
    public long CachedArchiveCount => _cachedArchiveCount;
    /// <summary>
    /// The planner passes required minus cached here, so this is never negative for plans it
    /// builds.
    /// </summary>
    public long MissingArchiveCount => _missingArchiveCount;
    public bool ProductionReadinessClaimed => _productionReadinessClaimed;
    public string NoProductionClaim => _noProductionClaim;
    public DateTime GeneratedAt => _generatedAt;
}
