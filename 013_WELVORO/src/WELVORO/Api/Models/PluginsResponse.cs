/*
 * Carries the list of loaded plugins back to a caller; it starts empty.
 */
namespace WELVORO.Api.Models;

public sealed class PluginsResponse
{
    public List<LoadedPluginInfo> Plugins { get; init; } = [];
}
