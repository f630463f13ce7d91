namespace WELVORO.Api.Models;

/// <summary>The relay settings as saved, and whether the API host must restart to apply them.</summary>
public sealed class RelayMonitorSettingsResponse
{
    public bool Enabled { get; init; }
    public string? WebSocketUrl { get; init; }
    public string? AccessTokenFilePath { get; init; }
    public bool RestartRequired { get; init; }
    public string? Message { get; init; }
}
