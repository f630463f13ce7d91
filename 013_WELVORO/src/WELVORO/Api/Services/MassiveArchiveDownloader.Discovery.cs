/*
 * Declares private readonly state for two records. MassiveArchivePlan holds plan-wide data: a date
 * range, requested scopes, daily and archive counts, production-claim fields and a generation
 * time. MassiveArchiveJob holds one symbol and date's expected archive files with their counts,
 * byte sizes and status. No code here reads or assigns these fields.
 */
using WELVORO.Api.Models;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVORO.Api.Services;

public sealed partial record MassiveArchivePlan
{
    private readonly string _evidenceModel;
    private readonly DateOnly _firstDate;
    private readonly DateOnly _lastDate;
    private readonly string[] _requestedScopes;
    private readonly int _plannedDailyCount;
    private readonly int _cachedDailyCount;
    /// <summary>
    /// Plan-level archive counts are long, while the job's per-job counts are int.
    /// </summary>
    private readonly long _requiredArchiveCount;
    private readonly long _cachedArchiveCount;
    private readonly long _missingArchiveCount;
    private readonly bool _productionReadinessClaimed;
    private readonly string _noProductionClaim;
    private readonly DateTime _generatedAt;
}

public sealed record MassiveArchiveJob
{
    private readonly string _archiveSource;
    private readonly string _symbol;
    private readonly DateOnly _effectiveDate;
    private readonly DateOnly _snapshotDate;
    private readonly string[] _expectedFiles;
    private readonly string _scope;
    private readonly int _requiredArchiveCount;
    private readonly int _missingArchiveCount;
    /// <summary>
    /// Byte totals use long because archive sizes can exceed the int range.
    /// </summary>
    private readonly long _requiredArchiveBytes;
    private readonly long _missingArchiveBytes;
    private readonly string _jobIdentity;
    /// <summary>
    /// Nullable, so a job can have no equivalent cached date.
    /// </summary>
    private readonly DateOnly? _cacheHitEquivalentDate;
    private readonly string _cacheModel;
    private readonly string _reconstructionStatus;
    private readonly DateTime _evaluatedAt;
    private readonly DateTime _completedAt;
}
