namespace WELVORO.Api.Services;

public sealed partial class PluginAlgorithmLoader
{
    /// <summary>
    /// The indicators of every loaded plugin, as the screener's column catalog lists them: the
    /// indicator's type name is its token and label, its full type name the description.
    /// </summary>
    public IReadOnlyList<WELVORO.Algorithms.PluginIndicatorCatalogEntry> GetIndicatorCatalogEntries() =>
        plugins.Values.SelectMany(plugin => plugin.IndicatorCatalog)
            .Select(entry => new WELVORO.Algorithms.PluginIndicatorCatalogEntry { Type = entry.Name, Label = entry.Name, Description = entry.TypeName })
            .ToList();
}
