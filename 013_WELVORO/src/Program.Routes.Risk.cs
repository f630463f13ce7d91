/*
 * Maps the risk run endpoints and the liquidity risk endpoints.
 */
using WELVORO.Api.Endpoints;

public partial class Program
{
    static partial void MapRiskHandlers(WebApplication app)
    {
        app.MapRiskRunEndpoints();
        app.MapLiquidityRiskEndpoints();
    }
}
