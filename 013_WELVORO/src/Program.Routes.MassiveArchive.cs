/*
 * Maps the Massive market archive endpoint group onto the application.
 */
using WELVORO.Api.Endpoints;

public partial class Program
{
    static partial void MapMassiveArchiveHandlers(WebApplication app) => app.MapMassiveMarketArchiveEndpoints();
}
