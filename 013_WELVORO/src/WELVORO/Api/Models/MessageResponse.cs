namespace WELVORO.Api.Models;

/// <summary>A reply that only carries a message for the user.</summary>
public sealed record MessageResponse
{
    public string? Message { get; init; }
}
