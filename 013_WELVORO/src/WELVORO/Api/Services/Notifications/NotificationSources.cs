namespace WELVORO.Api.Services.Notifications;

/// <summary>The source kinds of notification envelopes that the dispatcher formats in their own way.</summary>
public static class NotificationSources
{
    public const string MarketAlert = "alert";
    public const string MarketScreener = "screener";
}
