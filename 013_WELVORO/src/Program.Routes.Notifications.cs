using WELVORO.Api.Endpoints;

public partial class Program
{
    // The event reminder handlers, on the routes the REST catalogue names for them
    // (PlatformRestApiContracts.MarketTradingHours); the listing route has no handler. The
    // standalone alerts ("Notif Alerts"), mapped here while the Alerts hook stays out: its sent
    // alerts' mapping builds SentAlertService, whose constructor reads ProviderCatalog.bAw.
    static partial void MapNotificationHandlers(WebApplication app)
    {
        app.MapPost("/api/notifications/reminders", CalendarV2Endpoints.CreateAsync);
        app.MapDelete("/api/notifications/reminders/{id}", CalendarV2Endpoints.CancelAsync);
        app.MapStandaloneAlertEndpoints();
    }
}
