namespace WELVORO.Api.Models;

/// <summary>A stored event reminder: when it is due, its channels and how its delivery went.</summary>
public sealed class EventReminderDto
{
    public string Id { get; set; } = "";
    public string EventId { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTime ScheduledAtUtc { get; set; }
    public DateTime RemindAtUtc { get; set; }
    public List<string> Channels { get; set; } = new();
    public string Status { get; set; } = "";
    public string? Result { get; set; }
    public DateTime? SentAtUtc { get; set; }
}
