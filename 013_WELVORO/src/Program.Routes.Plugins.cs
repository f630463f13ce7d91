public partial class Program
{
    // The load route Program.11 maps itself; scaffold, repair and hash at the paths the plug-in
    // handlers forward to their worker, which runs this same API. The plug-in list's path is in a
    // hidden table (Localization.Messages.ElW), so ListPluginsAsync is not mapped.
    static partial void MapPluginHandlers(WebApplication app)
    {
        MapPluginLoadEndpoint(app);
        app.MapPost("/api/plugins/scaffold", ScaffoldPluginProjectAsync);
        app.MapPost("/api/plugins/repair-references", RepairPluginReferencesAsync);
        app.MapGet("/api/plugins/{name}/hash", GetPluginHashAsync);
    }
}
