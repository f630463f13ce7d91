/*
 * Defines two init-only data shapes for a strategy host: capability flags that all default to
 * true, and a status snapshot recording reachability, executable path, error, timestamps,
 * algorithm and plugin counts, and watched folders.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Execution;

public sealed class StrategyHostCapabilities
{
    public bool SupportsPluginLoading { get; init; } = true;
    public bool SupportsPluginHotLoad { get; init; } = true;
    public bool SupportsIndicatorPlugins { get; init; } = true;
    public bool SupportsDebuggerAttach { get; init; } = true;
}

public sealed class StrategyHostStatusSnapshot
{
    public string PipeName { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to "stopped" and PipeName defaults to empty, so an unpopulated snapshot reads as a
    /// stopped host.
    /// </summary>
    public string Status { get; init; } = "stopped";
    public bool Reachable { get; init; }
    public bool ExecutableExists { get; init; }
    public string ExecutablePath { get; init; }
    public string Error { get; init; }
    public DateTime CheckedAtUtc { get; init; }
    public DateTime? StartedAtUtc { get; init; }
    public int BuiltInAlgorithmCount { get; init; }
    public int PluginAlgorithmCount { get; init; }
    public int PluginIndicatorCount { get; init; }
    public int PluginCount { get; init; }
    public List<string> WatchedFolders { get; init; } = new();
    /// <summary>
    /// Nullable and unset by default, so readers must handle a snapshot that carries no
    /// capabilities.
    /// </summary>
    public StrategyHostCapabilities? Capabilities { get; init; }
}
