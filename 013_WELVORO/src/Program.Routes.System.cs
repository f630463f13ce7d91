using WELVORO.Api.Endpoints;

public partial class Program
{
    // System status, resources and provider credentials; their services are registered with the
    // live fleet's (LiveFleetEndpoints.AddUiV2BackendServices).
    static partial void MapSystemHandlers(WebApplication app) => app.MapSystemStatusEndpoints();
}
