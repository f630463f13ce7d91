/*
 * Settings for two pipe-connected processes, an engine boundary and a strategy host, each with its
 * own pipe name, optional executable path, auto-start flag and start timeout.
 */
namespace WELVORO.Core.Configuration;

public sealed class NativeExecutionConfiguration
{
    public bool Enabled { get; set; } = true;

    public string PipeName { get; set; } = "galsavo-engine";

    /// <summary>
    /// Off by default here, while the strategy host's auto-start defaults to on.
    /// </summary>
    public bool AutoStartBoundary { get; set; }

    public string? BoundaryExecutablePath { get; set; }

    public int StartTimeoutSeconds { get; set; } = 15;

    public int RequestTimeoutSeconds { get; set; } = 5;

    public string StrategyHostPipeName { get; set; } = "galsavo-engine-host";

    public string? StrategyHostExecutablePath { get; set; }

    public bool AutoStartStrategyHost { get; set; } = true;

    public int StrategyHostStartTimeoutSeconds { get; set; } = 15;
}
