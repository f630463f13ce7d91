/*
 * Lists every loaded plugin's algorithms as alert sources. Each algorithm type is paired with the
 * first catalog entry whose TypeName equals the type's full name, and types without an entry are
 * dropped. The list is rebuilt on each read, and duplicate parameter names make ToDictionary
 * throw.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class PluginAlgorithmLoader
{
    /// <summary>
    /// The loaded algorithms as alert sources: each type with its plugin-qualified id, its name and
    /// its parameters' defaults.
    /// </summary>
    public IReadOnlyList<LoadedAlgorithm> Algorithms =>
        plugins.Values.SelectMany(plugin => plugin.AlgorithmTypes
                .Select(type => (Info: plugin.Algorithms.FirstOrDefault(info => info.TypeName == type.FullName), Type: type))
                .Where(candidate => candidate.Info is not null)
                .Select(candidate => new LoadedAlgorithm(
                    plugin.Name + "/" + candidate.Info!.Name,
                    candidate.Info.Name ?? candidate.Type.Name,
                    candidate.Type,
                    candidate.Info.Parameters.ToDictionary(parameter => parameter.Name, parameter => parameter.DefaultValue))))
            .ToList();

    /// <summary>
    /// For example, plugin "P" with entry name "Trend" gives id "P/Trend". A null entry name still
    /// joins the id, while Name falls back to the type's short name.
    /// </summary>
    public sealed record LoadedAlgorithm(string AlgorithmId, string Name, Type InstanceType, IReadOnlyDictionary<string, object?> Properties);
}
