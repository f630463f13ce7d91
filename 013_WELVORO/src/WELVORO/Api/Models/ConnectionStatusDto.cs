namespace WELVORO.Api.Models;

/// <summary>One connection of the desktop shell's status list: its state and why.</summary>
public sealed record ConnectionStatusDto
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public string State { get; init; } = string.Empty;
    public DateTime LastCheckUtc { get; init; }
    public string? Message { get; init; }
}
