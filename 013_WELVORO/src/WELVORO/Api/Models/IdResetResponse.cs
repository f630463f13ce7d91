namespace WELVORO.Api.Models;

/// <summary>The id of what was reset, and that it was.</summary>
public sealed class IdResetResponse
{
    public string Id { get; init; } = string.Empty;
    public bool Reset { get; init; }
}
