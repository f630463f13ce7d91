/*
 * Reports a plug-in scaffold's outcome: success, the plug-in id and kind, the project, solution
 * and manifest files, every file created, and an error message if it failed.
 */
namespace WELVORO.Api.Models;

/// <summary>The files a plug-in scaffold created, or why it failed.</summary>
public sealed class PluginScaffoldResponse
{
    public bool Success { get; init; }
    public string PluginId { get; init; } = string.Empty;
    public string? Kind { get; init; }
    public string? ProjectFolder { get; init; }
    public string? ProjectFile { get; init; }
    public string? SolutionFile { get; init; }
    public string? ManifestFile { get; init; }
    /// <summary>
    /// Starts as an empty list, so a failed scaffold still returns a list rather than null.
    /// </summary>
    public List<string> CreatedFiles { get; init; } = [];
    public string? Error { get; init; }
}
