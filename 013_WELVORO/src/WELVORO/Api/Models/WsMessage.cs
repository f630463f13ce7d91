namespace WELVORO.Api.Models;

/// <summary>A message pushed to the connected terminals over the WebSocket.</summary>
public abstract record WsMessage;

/// <summary>A sent alert pushed to the terminals.</summary>
public sealed record SentAlertWsMessage : WsMessage
{
    public string Type { get; init; } = "sent-alert";
    public string Id { get; init; } = "";
    public SentAlertDto? Alert { get; init; }
}

/// <summary>A change of a live session's algorithm alert source pushed to the terminals.</summary>
public sealed record AlgorithmAlertSourceWsMessage : WsMessage
{
    public string Type { get; init; } = "algorithm-alert-source";
    public string SessionId { get; init; } = "";
    public string Change { get; init; } = "";
    public AlgorithmAlertSourceDto? Source { get; init; }
}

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
