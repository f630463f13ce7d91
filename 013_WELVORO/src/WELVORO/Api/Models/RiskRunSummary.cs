namespace WELVORO.Api.Models;

/// <summary>
/// Lightweight list-row view of a persisted Risk Models run.
/// </summary>
public record RiskRunSummary(
    string Id,
    string Name,
    string SourceKind,
    string Status,
    string Stage,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? StartedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    string? ErrorCode,
    string? Error,
    int? ErrorStatusCode = null);
