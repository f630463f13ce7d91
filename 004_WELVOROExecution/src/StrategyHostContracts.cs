using System.Collections.Generic;

namespace WELVORO.Execution;

/// <summary>
/// Shared request envelope used between the managed UI, the control boundary, and the hidden strategy host.
/// </summary>
public sealed class StrategyHostRequest
{
    /// <summary>
    /// Gets the command name being invoked.
    /// </summary>
    public string Command { get; init; } = string.Empty;

    /// <summary>
    /// Gets the caller-generated request identifier used for telemetry correlation.
    /// </summary>
    public string RequestId { get; init; } = System.Guid.NewGuid().ToString("N");

    /// <summary>
    /// Gets the human-readable client label associated with the caller.
    /// </summary>
    public string ClientName { get; init; } = System.Environment.UserName;
}

/// <summary>
/// Shared response envelope used between the control boundary and the managed UI shell.
/// </summary>
public sealed class StrategyHostResponse
{
    /// <summary>
    /// Gets a value indicating whether the call completed successfully.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Gets the originating request identifier.
    /// </summary>
    public string RequestId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the failure message when <see cref="Success"/> is <see langword="false"/>.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Gets the host identity payload returned by the <c>hello</c> command.
    /// </summary>
    public StrategyHostHelloPayload? Hello { get; init; }

    /// <summary>
    /// Gets the telemetry payload returned by the <c>health</c> command.
    /// </summary>
    public StrategyHostHealthSnapshot? Health { get; init; }
}

/// <summary>
/// Identity snapshot returned by the hidden execution host.
/// </summary>
public sealed class StrategyHostHelloPayload
{
    /// <summary>
    /// Gets the host display name.
    /// </summary>
    public string HostName { get; init; } = ExecutionConstants.DefaultHostName;

    /// <summary>
    /// Gets the host version string.
    /// </summary>
    public string HostVersion { get; init; } = string.Empty;

    /// <summary>
    /// Gets the host start time in UTC.
    /// </summary>
    public System.DateTime StartedAtUtc { get; init; }

    /// <summary>
    /// Gets the negotiated host capabilities.
    /// </summary>
    public StrategyHostCapabilities Capabilities { get; init; } = new();
}

/// <summary>
/// Runtime health and plugin-discovery snapshot returned by the hidden execution host.
/// </summary>
public sealed class StrategyHostHealthSnapshot
{
    /// <summary>
    /// Gets the health status string.
    /// </summary>
    public string Status { get; init; } = ExecutionConstants.HostStatusRunning;

    /// <summary>
    /// Gets the host start time in UTC.
    /// </summary>
    public System.DateTime StartedAtUtc { get; init; }

    /// <summary>
    /// Gets the timestamp of this health snapshot in UTC.
    /// </summary>
    public System.DateTime CheckedAtUtc { get; init; }

    /// <summary>
    /// Gets the total number of control requests served by the host.
    /// </summary>
    public int TotalRequests { get; init; }

    /// <summary>
    /// Gets the number of built-in algorithms still exposed by the host.
    /// </summary>
    public int BuiltInAlgorithmCount { get; init; }

    /// <summary>
    /// Gets the number of algorithm types currently discovered from external plugins.
    /// </summary>
    public int PluginAlgorithmCount { get; init; }

    /// <summary>
    /// Gets the number of indicator types currently discovered from plugins.
    /// </summary>
    public int PluginIndicatorCount { get; init; }

    /// <summary>
    /// Gets the number of plugin assemblies currently registered.
    /// </summary>
    public int PluginCount { get; init; }

    /// <summary>
    /// Gets the primary watched plugin folder.
    /// </summary>
    public string PrimaryPluginsFolder { get; init; } = string.Empty;

    /// <summary>
    /// Gets the shadow-copy root used for runtime plugin loading.
    /// </summary>
    public string ShadowCopyRoot { get; init; } = string.Empty;

    /// <summary>
    /// Gets the watched plugin folder list.
    /// </summary>
    public List<string> WatchedFolders { get; init; } = [];

    /// <summary>
    /// Gets the negotiated host capabilities.
    /// </summary>
    public StrategyHostCapabilities Capabilities { get; init; } = new();
}
