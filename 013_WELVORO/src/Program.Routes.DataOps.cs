/*
 * Maps the data operations endpoint group onto the application.
 */
using WELVORO.Api.Endpoints;

public partial class Program
{
    static partial void MapDataOpsHandlers(WebApplication app) => app.MapDataOpsEndpoints();
}
