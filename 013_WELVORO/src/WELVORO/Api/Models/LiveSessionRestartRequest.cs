namespace WELVORO.Api.Models;

/// <summary>The body of a live session or portfolio restart: an optional recovery mode that overrides the saved one.</summary>
public sealed record LiveSessionRestartRequest
{
    public string? RecoveryModeOverride { get; init; }
}
