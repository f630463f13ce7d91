namespace WELVORO.Api.Models;

/// <summary>The id of a job, session or portfolio and the status an operation on it left.</summary>
public sealed class IdStatusResponse
{
    public string Id { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
}
