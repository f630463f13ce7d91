using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>The algorithms the API can run: those of the loaded plugins.</summary>
public sealed class AlgorithmDiscoveryService(PluginAlgorithmLoader pluginLoader)
{
    public IEnumerable<AlgorithmInfo> GetAlgorithms() => pluginLoader.GetAlgorithms();
}
