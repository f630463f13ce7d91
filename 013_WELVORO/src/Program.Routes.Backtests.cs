public partial class Program
{
    // The plug-in load and trade-marker routes, mapped by the handlers' own Map methods. The paths
    // of the bars (Program.cs), broker-history and artifact handlers stand only in hidden tables (the
    // REST catalogue's Localization.Messages entries and the worker client's
    // Resources.ProviderCatalog paths), so those are not mapped.
    static partial void MapBacktestHandlers(WebApplication app)
    {
        MapPluginLoadEndpoint(app);
        MapBacktestTradeMarkersEndpoint(app);
    }
}
