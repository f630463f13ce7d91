/*
 * Settings for a platform services connection, disabled by default with an empty server URL and a
 * 5-second reconnect and 30-second timeout.
 */
namespace WELVORO.Core.Configuration;

public sealed class PlatformServicesConfiguration
{
    public bool Enabled { get; set; }

    public string ServerUrl { get; set; } = "";

    public string? ClientApiKeyFilePath { get; set; }

    /// <summary>
    /// With these defaults the calendar window spans 180 days back and 550 days ahead.
    /// </summary>
    public int EconomicCalendarHistoryDays { get; set; } = 180;

    public int EconomicCalendarFutureDays { get; set; } = 550;

    /// <summary>
    /// Starts empty, not null; both source-selection flags below default to false.
    /// </summary>
    public List<string> EconomicCalendarProviderIds { get; set; } = [];

    public bool EconomicCalendarAllowMql5SourceSelection { get; set; }

    public bool EconomicCalendarAllowTradingViewSourceSelection { get; set; }

    public bool MarketCommentaryEnabled { get; set; } = true;

    public int MarketCommentaryHistoryDays { get; set; } = 30;

    public int ReconnectSeconds { get; set; } = 5;

    public int RequestTimeoutSeconds { get; set; } = 30;
}
