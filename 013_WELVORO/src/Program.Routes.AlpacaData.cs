using WELVORO.Api.Endpoints;

public partial class Program
{
    // The stock downloads, at the prefix the group's own documentation names.
    static partial void MapAlpacaDataHandlers(WebApplication app) => app.MapAlpacaDataEndpoints("/api/alpaca");
}
