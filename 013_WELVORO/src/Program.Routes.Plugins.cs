public partial class Program
{
    // The routes the worker proxy calls on its worker, which runs this same API.
    static partial void MapPluginHandlers(WebApplication app)
    {
        app.MapPost("/api/plugins/scaffold", ScaffoldPluginProjectAsync);
        app.MapPost("/api/plugins/repair-references", RepairPluginReferencesAsync);
        app.MapGet("/api/plugins/{name}/hash", GetPluginHashAsync);
    }
}
