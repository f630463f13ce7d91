/*
 * Hello and health payloads for the native boundary, each carrying a capabilities object and an
 * optional strategy host status snapshot.
 */
namespace WELVORO.Execution;

public sealed class NativeBoundaryHelloPayload
{
    public string WorkerName { get; set; } = string.Empty;

    public string WorkerVersion { get; set; } = string.Empty;

    public DateTime StartedAtUtc { get; set; }

    public NativeBoundaryCapabilities Capabilities { get; set; } = new();

    public StrategyHostStatusSnapshot? StrategyHost { get; set; }
}

public sealed class NativeBoundaryHealthSnapshot
{
    /// <summary>
    /// A health snapshot deserialized without a status defaults to "Healthy".
    /// </summary>
    public string Status { get; set; } = "Healthy";

    public DateTime StartedAtUtc { get; set; }

    public DateTime CheckedAtUtc { get; set; }

    public int ActiveSessions { get; set; }

    public int TotalRequests { get; set; }

    public NativeBoundaryCapabilities Capabilities { get; set; } = new();

    public StrategyHostStatusSnapshot? StrategyHost { get; set; }
}

/// <summary>
/// Each flag defaults to true and the bridge mode to "ultra_sidecar", so fields missing from
/// incoming JSON read as supported.
/// </summary>
public sealed class NativeBoundaryCapabilities
{
    public bool SupportsPortfolioBacktests { get; set; } = true;

    public bool SupportsPortfolioOptimizations { get; set; } = true;

    public bool SupportsManagedStrategyBridge { get; set; } = true;

    public string StrategyBridgeMode { get; set; } = "ultra_sidecar";
}
