public partial class Program
{
    // Scaffold, repair and hash at the paths the plug-in handlers forward to their worker, which
    // runs this same API. The load route is mapped with the trade-marker route (see
    // Program.Routes.Backtests.cs). The plug-in list's path is in a hidden table
    // (Localization.Messages.ElW), so ListPluginsAsync is not mapped.
    static partial void MapPluginHandlers(WebApplication app)
    {
        app.MapPost("/api/plugins/scaffold", ScaffoldPluginProjectAsync);
        app.MapPost("/api/plugins/repair-references", RepairPluginReferencesAsync);
        app.MapGet("/api/plugins/{name}/hash", GetPluginHashAsync);
    }
}
