using WELVORO.Api.Endpoints;

public partial class Program
{
    // MapScreenerEndpoints maps these session routes itself, with the screener configuration,
    // runtime and catalog routes; it replaces this line once ScreenerEndpoints.cs compiles (it waits
    // on LiveTradingService.SearchInstrumentsAsync, TradingVenueCatalogService and the indicator
    // catalogs), and MapScreenerPrescreenEndpoints joins it once the prescreen service compiles.
    static partial void MapScreenerHandlers(WebApplication app) => app.MapScreenerSessionEndpoints();
}
