using WELVORO.Api.Endpoints;

public partial class Program
{
    // MapScreenerEndpoints maps the screener configuration, runtime and catalog routes and the
    // session routes with them. The prescreens are mapped beside them.
    static partial void MapScreenerHandlers(WebApplication app)
    {
        app.MapScreenerEndpoints();
        app.MapScreenerPrescreenEndpoints();
    }
}
