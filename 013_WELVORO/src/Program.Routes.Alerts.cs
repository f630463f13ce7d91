/*
 * Maps the sent-alert and standalone-alert endpoint groups.
 */
using WELVORO.Api.Endpoints;

public partial class Program
{
    static partial void MapAlertHandlers(WebApplication app)
    {
        app.MapSentAlertEndpoints();
        app.MapStandaloneAlertEndpoints();
    }
}
