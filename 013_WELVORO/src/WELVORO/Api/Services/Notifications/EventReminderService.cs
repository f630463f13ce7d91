using System.Text.Json;
using WELVORO.Api.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services.Notifications;

/// <summary>
/// Background service that delivers scheduled event reminders over their configured channels.
/// A reminder that is overdue by more than the catch-up grace is marked missed instead of delivered.
/// </summary>
public sealed partial class EventReminderService : BackgroundService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(5);

    /// <summary>Reminders overdue by more than this are marked missed rather than delivered.</summary>
    private static readonly TimeSpan CatchupGrace = TimeSpan.FromMinutes(15);

    /// <summary>Upper bound on minutes-before-event (one day).</summary>
    public const int MaxMinutesBefore = 1440;

    /// <summary>Upper bound on active reminder entries.</summary>
    public const int MaxActiveReminders = 500;

    private readonly string _gmtLabel;
    private readonly WebSocketHandler _webSocketHandler;
    private readonly INotificationPublisher _notificationPublisher;
    private readonly ILogger<EventReminderService>? _logger;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// One pass at a time loads, changes and saves the reminders, so overlapping passes cannot both
    /// fire the same loaded reminder.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private static readonly string[] ValidChannels = [EreChannels.Log, EreChannels.Chat, EreChannels.Whatsapp];

    private static readonly JsonSerializerOptions WireJson = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private const string SentSuffix = " \u2705 Sent ";
    private const string FailureSuffix = " \u274c ";
    private const string ResultSeparator = " ";
    private const string LogChannelResult = "EVENT_LOG recorded";
    private const string MissedStatus = "missed";
    private const string MissedResult = "missed: reminder time elapsed while the host was down";
    private const string DeliveredStatus = "sent";
    private const string FailedStatus = "failed";
    private const string BroadcastFailedMessage = "Failed to broadcast event reminder {ReminderId}";

    /// <summary>
    /// Rejects malformed schedule payloads at the API boundary instead of
    /// persisting a reminder that can never fire. Returns an explicit operator-facing
    /// reason (naming the offending field), or null when the request is acceptable.
    /// </summary>
    public string? Validate(EventReminderRequest? request)
    {
        if (request is null)
        {
            return "request body is required";
        }
        if (string.IsNullOrWhiteSpace(request.EventId))
        {
            return "eventId is required";
        }
        if (string.IsNullOrWhiteSpace(request.Title))
        {
            return "title is required";
        }
        if (request.ScheduledAtUtc is null)
        {
            return "scheduledAtUtc is required (inbound report datetime + leadMinutes)";
        }
        // A null MinutesBefore skips this range check and counts as 5 minutes in the past-time
        // check below.
        if (request.MinutesBefore is < 1 or > MaxMinutesBefore)
        {
            return $"minutesBefore must be <= {MaxMinutesBefore} (about four business weeks before)";
        }
        // Remind time is scheduled time minus lead. For 10:00 with 30 minutes, a request made at
        // or after 09:30 is rejected.
        if (Utc(request.ScheduledAtUtc.Value).AddMinutes(-(request.MinutesBefore ?? 5)) <= _utcNow())
        {
            return "scheduled time is in the past (before the catch-up grace window)";
        }
        // A null or empty channel list passes, and only the first unknown name is reported. Names
        // must match exactly, including case.
        var firstInvalid = request.Channels?.FirstOrDefault(c => !ValidChannels.Contains(c));
        if (firstInvalid is not null)
        {
            return $"unknown reminder channel '{firstInvalid}' (expected EVENT_LOG, CHAT, WHATSAPP)";
        }
        return null;
    }

    /// <summary>
    /// Fires every due reminder: reminders overdue beyond the catch-up grace are marked missed,
    /// the rest are enqueued on each channel and their outcome recorded. Changes are saved under
    /// the gate, then the fired reminders are broadcast to connected screens.
    /// </summary>
    internal async Task<IReadOnlyList<EventReminderDto>> FireDueAsync(CancellationToken cancellationToken)
    {
        var fired = new List<EventReminderDto>();
        // The wait comes before the try, so a cancelled wait never releases a gate it did not
        // take.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A single clock reading keeps the due, missed and SentAtUtc decisions consistent
            // across the pass.
            var now = _utcNow();
            var reminders = LoadReminders();
            foreach (var reminder in reminders.Where(r => IsDue(r, now)))
            {
                // For a remind time of 10:00, a pass at 10:16 marks it missed, but at exactly
                // 10:15 it is still delivered.
                if (now - reminder.RemindAtUtc > CatchupGrace)
                {
                    reminder.Status = MissedStatus;
                    reminder.Result = MissedResult;
                    fired.Add(reminder);
                    continue;
                }

                var results = new List<string>();
                var anyFailed = false;
                foreach (var channel in reminder.Channels)
                {
                    // The log channel never uses the publisher and always counts as success.
                    if (channel == EreChannels.Log)
                    {
                        results.Add(LogChannelResult);
                        continue;
                    }

                    // Without a publisher, the channel counts as failed.
                    var stored = _notificationPublisher?.TryEnqueue(ToPublisherMessage(reminder, channel)) ?? false;
                    anyFailed |= !stored;
                    results.Add(stored ? channel + SentSuffix : channel + FailureSuffix);
                }

                // If any channel is exempted by RequiresDelivery, a partial failure still records
                // sent. The per-channel outcome stays in Result.
                reminder.Status = anyFailed && reminder.Channels.All(RequiresDelivery)
                    ? FailedStatus
                    : DeliveredStatus;
                reminder.Result = string.Join(ResultSeparator, results);
                reminder.SentAtUtc = now;
                fired.Add(reminder);
            }

            if (fired.Count > 0)
            {
                SaveReminders(reminders);
            }
        }
        finally
        {
            _gate.Release();
        }

        // Broadcasting happens after the gate is released, so slow socket sends never hold up
        // other passes.
        foreach (var reminder in fired.Where(ShouldBroadcast))
        {
            if (_webSocketHandler is null)
            {
                continue;
            }
            // A failed broadcast is logged, the rest still go out, and the saved changes stand.
            try
            {
                await _webSocketHandler.BroadcastToAllAsync(new EventReminderWsMessage { Reminder = reminder })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, BroadcastFailedMessage, reminder.Id);
            }
        }

        return fired;
    }
}
