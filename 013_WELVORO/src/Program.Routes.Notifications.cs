using WELVORO.Api.Endpoints;

public partial class Program
{
    // The event reminder handlers, on the routes the REST catalogue names for them
    // (PlatformRestApiContracts.MarketTradingHours); the listing route has no handler.
    static partial void MapNotificationHandlers(WebApplication app)
    {
        app.MapPost("/api/notifications/reminders", CalendarV2Endpoints.CreateAsync);
        app.MapDelete("/api/notifications/reminders/{id}", CalendarV2Endpoints.CancelAsync);
    }
}
