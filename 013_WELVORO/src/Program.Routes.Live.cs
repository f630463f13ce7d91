using WELVORO.Api.Endpoints;

public partial class Program
{
    static partial void MapLiveHandlers(WebApplication app)
    {
        app.MapBrokerCredentialEndpoints();
    }
}
