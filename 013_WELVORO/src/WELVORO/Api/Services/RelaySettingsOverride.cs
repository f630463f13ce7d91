namespace WELVORO.Api.Services;

/// <summary>
/// The relay overrides saved by <see cref="RelaySettingsStore"/>; a null field is absent from the
/// file and keeps the bootstrap value.
/// </summary>
public sealed class RelaySettingsOverride
{
    public bool? Enabled { get; set; }
    public string? WebSocketUrl { get; set; }
    public string? AccessTokenFilePath { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
