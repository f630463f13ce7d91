namespace WELVORO.Api.Models;

/// <summary>
/// One optimization in the job history: a running job or a stored result, with its progress over
/// the candidates and best slots.
/// </summary>
public sealed record OptimizationHistoryEntry
{
    public required string Id { get; init; }
    public string? Name { get; init; }
    public string? Symbol { get; init; }
    public string? DataSource { get; init; }
    public DateTime? From { get; init; }
    public DateTime? To { get; init; }
    public OptimizationJobStatus Status { get; init; }
    public DateTime? StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public string? ErrorMessage { get; init; }
    public int? TotalBestSlots { get; init; }
    public int? CreatedBestCount { get; init; }
    public int? EvaludatedCandidateCount { get; init; }
    public int? TotalCandidateCount { get; init; }
}
