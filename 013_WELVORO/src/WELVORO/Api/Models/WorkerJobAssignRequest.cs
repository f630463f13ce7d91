namespace WELVORO.Api.Models;

/// <summary>A request to assign a tracked job to a named worker.</summary>
public sealed record WorkerJobAssignRequest
{
    public string? JobId { get; init; }
    public string? WorkerName { get; init; }
    public string? MethodName { get; init; }
}
