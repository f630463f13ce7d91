namespace WELVORO.Api.Models;

/// <summary>A message pushed to the connected terminals over the WebSocket.</summary>
public abstract record WsMessage;

/// <summary>A sent alert pushed to the terminals.</summary>
public sealed record SentAlertWsMessage : WsMessage;

/// <summary>A screener alert delivery pushed to the terminals watching that screener.</summary>
public sealed record ScreenerAlertDeliveryWsMessage : WsMessage
{
    public string ScreenerId { get; init; } = "";
}

/// <summary>A fired event reminder pushed to the terminals.</summary>
public sealed record EventReminderWsMessage : WsMessage
{
    public string Type { get; init; } = "event-reminder";
    public EventReminderDto Reminder { get; init; } = new();
}
