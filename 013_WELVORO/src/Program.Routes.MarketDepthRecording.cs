/*
 * Maps the market depth recording endpoint group onto the application.
 */
using WELVORO.Api.Endpoints;

public partial class Program
{
    static partial void MapMarketDepthRecordingHandlers(WebApplication app) => app.MapMarketDepthRecordingEndpoints();
}
