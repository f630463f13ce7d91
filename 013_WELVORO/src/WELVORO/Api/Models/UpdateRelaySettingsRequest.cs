namespace WELVORO.Api.Models;

/// <summary>The relay panel's settings to save: a null field keeps its last saved value, a blank one clears it.</summary>
public sealed class UpdateRelaySettingsRequest
{
    public bool Enabled { get; init; }
    public string? WebSocketUrl { get; init; }
    public string? AccessTokenFilePath { get; init; }
}
