namespace WELVORO.Api.Services;

/// <summary>Where the connection to the platform's economic-calendar relay stands.</summary>
public enum PlatformEconomicCalendarRelayStatus
{
    Disconnected,
    Connecting,
    Connected,
}
