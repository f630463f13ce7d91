using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

/// <summary>A staged plugin assembly with its symbols file, and the types it defines.</summary>
public sealed class PluginDebugModuleInfo
{
    public string AssemblyName { get; init; } = string.Empty;
    public string LoadedAssemblyPath { get; init; } = string.Empty;
    public string? LoadedSymbolsPath { get; init; }
    [JsonIgnore]
    public IReadOnlySet<string> TypeNames { get; init; } = new HashSet<string>();

    public bool ContainsType(string fullName) => TypeNames.Contains(fullName);
}
