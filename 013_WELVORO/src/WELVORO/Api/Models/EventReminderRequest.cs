namespace WELVORO.Api.Models;

/// <summary>A request to be reminded of a calendar event some minutes before it, on the given channels.</summary>
public sealed record EventReminderRequest
{
    public string? EventId { get; init; }
    public string? Title { get; init; }
    public DateTime? ScheduledAtUtc { get; init; }
    public int? MinutesBefore { get; init; }
    public List<string>? Channels { get; init; }
}
