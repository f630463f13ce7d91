/*
 * Maps the version-two data capacity endpoint group.
 */
using WELVORO.Api.Endpoints;

public partial class Program
{
    static partial void MapDataCapacityHandlers(WebApplication app) => app.MapDataCapacityV2Endpoints();
}
