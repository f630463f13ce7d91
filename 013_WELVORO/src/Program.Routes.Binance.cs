/*
 * Maps the Binance endpoint group onto the application.
 */
using WELVORO.Api.Endpoints;

public partial class Program
{
    static partial void MapBinanceHandlers(WebApplication app) => app.MapBinanceEndpoints();
}
