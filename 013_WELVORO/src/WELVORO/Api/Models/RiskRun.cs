namespace WELVORO.Api.Models;

/// <summary>
/// A submitted risk run as stored in its file: its id, the file's schema version, the request it
/// was started with, where it stands, and the result of the analysis its source kind names.
/// </summary>
public sealed record RiskRun
{
    public string Id { get; init; } = "";
    public int SchemaVersion { get; init; }
    public string Name { get; init; } = "";
    public string SourceKind { get; init; } = "";
    public string Status { get; init; } = "";
    public string Stage { get; init; } = "";
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset? StartedAtUtc { get; init; }
    public DateTimeOffset? CompletedAtUtc { get; init; }
    public string? ErrorCode { get; init; }
    public string? Error { get; init; }
    public int? ErrorStatusCode { get; init; }
    public RiskRunStartRequest? Request { get; init; }
    public FactorRiskAnalysisResponse? FactorResult { get; init; }
    public LiquidityRiskAnalysisResponse? LiquidityResult { get; init; }
}
