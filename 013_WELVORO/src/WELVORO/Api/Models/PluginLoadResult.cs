namespace WELVORO.Api.Models;

/// <summary>Outcome of loading a plugin; failures come back here with <see cref="Error"/> rather than as exceptions.</summary>
public sealed class PluginLoadResult
{
    public bool Success { get; init; }
    public string PluginName { get; init; } = string.Empty;
    public string? Error { get; init; }
    /// <summary>SHA-256 of the plugin's entry assembly, lower-case hex.</summary>
    public string? Hash { get; init; }
    public int AlgorithmCount { get; init; }
    public List<string> AlgorithmNames { get; init; } = [];
    public int IndicatorCount { get; init; }
    public List<string> IndicatorTypes { get; init; } = [];
    /// <summary>True when an earlier load of the same plugin was replaced.</summary>
    public bool WasUpdated { get; init; }
}
