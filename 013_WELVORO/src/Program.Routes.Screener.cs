using WELVORO.Api.Endpoints;

public partial class Program
{
    // MapScreenerEndpoints maps these session routes itself, with the screener configuration,
    // runtime and catalog routes; it replaces this line once ScreenerEndpoints.cs compiles (it waits
    // on TradingVenueCatalogService.GetVenues, GetDefaultMarkVenueIds and
    // GetDefaultDepthVenueIds, and ChartIndicatorCatalogService.GetAll). The prescreens are mapped
    // beside them.
    static partial void MapScreenerHandlers(WebApplication app)
    {
        app.MapScreenerSessionEndpoints();
        app.MapScreenerPrescreenEndpoints();
    }
}
