/*
 * Hello and health payloads for the strategy host, shaped like the native boundary ones but
 * without a nested strategy host status.
 */
namespace WELVORO.Execution;

public sealed class StrategyHostHelloPayload
{
    public string WorkerName { get; set; } = string.Empty;

    public string WorkerVersion { get; set; } = string.Empty;

    public DateTime StartedAtUtc { get; set; }

    public StrategyHostCapabilities Capabilities { get; set; } = new();
}

public sealed class StrategyHostHealthSnapshot
{
    /// <summary>
    /// The status defaults to "Healthy" when it is not set.
    /// </summary>
    public string Status { get; set; } = "Healthy";

    public DateTime StartedAtUtc { get; set; }

    public DateTime CheckedAtUtc { get; set; }

    public int ActiveSessions { get; set; }

    public int TotalRequests { get; set; }

    public StrategyHostCapabilities Capabilities { get; set; } = new();
}

/// <summary>
/// All three flags default to true, so capability fields missing from incoming JSON read as
/// supported.
/// </summary>
public sealed class StrategyHostCapabilities
{
    public bool SupportsStrategyDescriptors { get; set; } = true;

    public bool SupportsSignalTransform { get; set; } = true;

    public bool SupportsPortfolioSignalTransform { get; set; } = true;
}
