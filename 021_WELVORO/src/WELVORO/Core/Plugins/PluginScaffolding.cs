/*
 * Two sealed, init-only data holders: one carries the required inputs for scaffolding a plugin,
 * the other reports the resulting paths.
 */
namespace WELVORO.Core.Plugins;

public sealed class PluginScaffoldOptions
{
    public required string PluginId { get; init; }

    public required PluginScaffoldKind Kind { get; init; }

    public required string TargetRoot { get; init; }

    public required string PluginSdkAssemblyPath { get; init; }

    public required string CoreAssemblyPath { get; init; }
}

public sealed class PluginScaffoldOutput
{
    public required string PluginId { get; init; }

    public required PluginScaffoldKind Kind { get; init; }

    public required string ProjectFolder { get; init; }

    public required string ProjectFile { get; init; }

    public required string SolutionFile { get; init; }

    public required string ManifestFile { get; init; }

    /// <summary>
    /// Defaults to an empty list when the object initializer does not set it.
    /// </summary>
    public List<string> CreatedFiles { get; init; } = [];
}
