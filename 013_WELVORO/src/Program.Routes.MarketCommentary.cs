/*
 * Maps the market commentary endpoint group onto the application.
 */
using WELVORO.Api.Endpoints;

public partial class Program
{
    static partial void MapMarketCommentaryHandlers(WebApplication app) => app.MapMarketCommentaryEndpoints();
}
