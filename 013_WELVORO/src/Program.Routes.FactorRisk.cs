/*
 * Maps the factor risk endpoints and factor risk run endpoints.
 */
using WELVORO.Api.Endpoints;

public partial class Program
{
    static partial void MapFactorRiskHandlers(WebApplication app)
    {
        app.MapFactorRiskEndpoints();
        app.MapFactorRiskRunEndpoints();
    }
}
