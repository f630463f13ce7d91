/*
 * Maps the manual forward endpoints and their report endpoints.
 */
using WELVORO.Api.Endpoints;

public partial class Program
{
    static partial void MapManualForwardHandlers(WebApplication app)
    {
        app.MapManualForwardEndpoints();
        app.MapManualForwardReportEndpoints();
    }
}
