using WELVORO.Api.Endpoints;

public partial class Program
{
    static partial void MapUiControlHandlers(WebApplication app) => app.MapUiControlEndpoints();
}
