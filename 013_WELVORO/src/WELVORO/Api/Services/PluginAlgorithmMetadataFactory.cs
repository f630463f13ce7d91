using WELVORO.Api.Models;
using App.Conversion;

namespace WELVORO.Api.Services;

/// <summary>Catalog metadata of an algorithm type found in a plugin; the plugin is its folder.</summary>
internal static class PluginAlgorithmMetadataFactory
{
    public static AlgorithmInfo? Create(Type type, string pluginId) =>
        AlgorithmMetadata.BuildAlgorithmInfo(type, null, pluginId) is { } info ? info with { TypeName = type.FullName } : null;
}
