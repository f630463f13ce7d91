namespace WELVORO.Api.Models;

/// <summary>
/// Positional record: adding or reordering parameters breaks every caller that constructs it
/// positionally.
/// </summary>
public sealed record RelayMonitorSettingsResponse(
    bool IsMonitorMode,
    string MonitorUrl,
    string MonitorToken,
    bool IsMonitorBridgeOnly,
    string RestUrl);
