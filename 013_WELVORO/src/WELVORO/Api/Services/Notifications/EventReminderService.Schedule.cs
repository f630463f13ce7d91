using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services.Notifications;

/// <summary>
/// The reminders live in one JSON file under the data folder; a pass every CheckInterval fires
/// the due ones.
/// </summary>
public sealed partial class EventReminderService
{
    public const string ScheduledStatus = "scheduled";
    public const string CancelledStatus = "cancelled";

    private readonly string _path;

    public EventReminderService(WelvoroConfiguration configuration, WebSocketHandler webSocketHandler,
        INotificationPublisher? notificationPublisher = null, ILogger<EventReminderService>? logger = null, Func<DateTime>? utcNow = null)
    {
        _path = configuration.ResolvePath(Path.Combine("calendar", "event-reminders.json"));
        _gmtLabel = "GMT";
        _webSocketHandler = webSocketHandler;
        _notificationPublisher = notificationPublisher!;
        _logger = logger;
        _utcNow = utcNow ?? (static () => DateTime.UtcNow);
    }

    /// <summary>
    /// Schedules a reminder at the event time less its lead (5 minutes when none is given). A
    /// reminder still scheduled for the same event and time is returned instead of a second one.
    /// </summary>
    public async Task<(EventReminderDto Reminder, bool Created)> CreateAsync(EventReminderRequest request, CancellationToken cancellationToken)
    {
        var scheduledAtUtc = Utc(request.ScheduledAtUtc!.Value);
        var remindAtUtc = scheduledAtUtc.AddMinutes(-(request.MinutesBefore ?? 5));
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var reminders = LoadReminders();
            var existing = reminders.FirstOrDefault(r => r.Status == ScheduledStatus && r.EventId == request.EventId && r.RemindAtUtc == remindAtUtc);
            if (existing is not null)
                return (existing, false);
            if (reminders.Count(r => r.Status == ScheduledStatus) >= MaxActiveReminders)
                throw new InvalidOperationException($"at most {MaxActiveReminders} reminders can be scheduled at once");
            var reminder = new EventReminderDto
            {
                Id = Guid.NewGuid().ToString("N"),
                EventId = request.EventId!,
                Title = request.Title!,
                ScheduledAtUtc = scheduledAtUtc,
                RemindAtUtc = remindAtUtc,
                Channels = request.Channels is { Count: > 0 } channels ? [.. channels] : [EreChannels.Log],
                Status = ScheduledStatus
            };
            reminders.Add(reminder);
            SaveReminders(reminders);
            return (reminder, true);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Cancels a reminder still scheduled; null when no scheduled reminder has the id.</summary>
    public async Task<EventReminderDto?> CancelAsync(string id, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var reminders = LoadReminders();
            var reminder = reminders.FirstOrDefault(r => r.Id == id && r.Status == ScheduledStatus);
            if (reminder is null)
                return null;
            reminder.Status = CancelledStatus;
            SaveReminders(reminders);
            return reminder;
        }
        finally
        {
            _gate.Release();
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await FireDueAsync(stoppingToken).ConfigureAwait(false);
                await Task.Delay(CheckInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
            {
                _logger?.LogWarning(error, "Event reminders could not be fired from {Path}", _path);
                await Task.Delay(CheckInterval, stoppingToken).ConfigureAwait(false);
            }
        }
    }

    private List<EventReminderDto> LoadReminders() =>
        File.Exists(_path) ? JsonSerializer.Deserialize<List<EventReminderDto>>(File.ReadAllText(_path), WireJson) ?? [] : [];

    private void SaveReminders(List<EventReminderDto> reminders)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporary = _path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(reminders, WireJson));
        File.Move(temporary, _path, overwrite: true);
    }

    private static bool IsDue(EventReminderDto reminder, DateTime now) => reminder.Status == ScheduledStatus && reminder.RemindAtUtc <= now;

    /// <summary>The event log records a reminder by itself, so only the other channels must deliver.</summary>
    private static bool RequiresDelivery(string channel) => channel != EreChannels.Log;

    /// <summary>A missed reminder is recorded but not shown on screens as a live reminder.</summary>
    private static bool ShouldBroadcast(EventReminderDto reminder) => reminder.Status != MissedStatus;

    /// <summary>An unspecified time is taken as UTC; a local one is converted.</summary>
    private static DateTime Utc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    private NotificationEnvelope ToPublisherMessage(EventReminderDto reminder, string channel) => new()
    {
        NotificationId = $"reminder:{reminder.Id}:{channel}",
        EventId = reminder.EventId,
        Title = reminder.Title,
        Body = $"{reminder.Title} at {reminder.ScheduledAtUtc:yyyy-MM-dd HH:mm} {_gmtLabel}",
        Severity = "info",
        SourceKind = "event-reminder",
        Timestamp = _utcNow().ToString("O")
    };
}

/// <summary>The channels a reminder goes out on, named as requests name them.</summary>
public static class EreChannels
{
    public const string Log = "EVENT_LOG";
    public const string Chat = "CHAT";
    public const string Whatsapp = "WHATSAPP";
}
