/*
 * Covers event reminders both through the API and through the service directly, with a fixed clock
 * passed in as utcNow. The API test creates a reminder, finds its id in the reminders file under
 * the calendar folder, then deletes it and gets it back as cancelled. The service tests check the
 * validation messages, refusal of a duplicate, and firing at the due time. There, each reminder's
 * outcome depends on its channels and on how late it is.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Configuration;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.ManualScreener;

public class EventReminderTests
{
    /// <summary>
    /// The reference instant the injected clocks are built around.
    /// </summary>
    private static readonly DateTime Ten = new(2026, 3, 2, 10, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Builds a request with a five-minute lead by default and the given channel names; the title
    /// is derived from the event id.
    /// </summary>
    private static EventReminderRequest Request(string eventId, DateTime at, int minutesBefore = 5, params string[] channels) =>
        new() { EventId = eventId, Title = eventId + " release", ScheduledAtUtc = at, MinutesBefore = minutesBefore, Channels = [.. channels] };

    [Fact]
    public async Task AReminderIsScheduledAndCancelledThroughTheApisRoutes()
    {
        await using var api = await ApiHost.StartAsync();

        // Scheduled an hour ahead of the real clock, so it is not refused as past.
        var created = await api.Http.PostAsJsonAsync("/api/notifications/reminders", Request("cpi", DateTime.UtcNow.AddHours(1), 5, EreChannels.Log));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var reminder = (await created.Content.ReadFromJsonAsync<EventReminderDto>())!;
        // Creation is written at once: the new id already appears in the reminders file.
        Assert.Contains(reminder.Id, File.ReadAllText(Path.Combine(api.DataFolder, "calendar", "event-reminders.json")));

        var cancelled = await api.Http.DeleteFromJsonAsync<EventReminderDto>($"/api/notifications/reminders/{reminder.Id}");
        Assert.Equal("cancelled", cancelled!.Status);
    }

    [Fact]
    public void ARequestForAPastTimeOrAnUnknownChannelIsRefused()
    {
        var service = new EventReminderService(new WelvoroConfiguration { DataFolder = Path.GetTempPath() },
            new WebSocketHandler(NullLogger<WebSocketHandler>.Instance), utcNow: () => Ten);

        // A 30-minute lead before an event 30 minutes away falls exactly at the clock's now, and
        // that is refused.
        Assert.Equal("scheduled time is in the past (before the catch-up grace window)", service.Validate(Request("cpi", Ten.AddMinutes(30), 30)));
        // Channel names are matched by exact spelling: CHAT passes, but chat is refused and quoted
        // as it was given.
        Assert.Equal("unknown reminder channel 'chat' (expected EVENT_LOG, CHAT, WHATSAPP)", service.Validate(Request("cpi", Ten.AddHours(1), 5, "CHAT", "chat")));
        // A single known channel, due 55 minutes ahead, passes with no message.
        Assert.Null(service.Validate(Request("cpi", Ten.AddHours(1), 5, "CHAT")));
    }

    [Fact]
    public async Task DueRemindersAreSentFailedOrMissedByTheirChannelsAndLateness()
    {
        var folder = Directory.CreateTempSubdirectory("reminders-").FullName;
        try
        {
            // The clock starts two hours before Ten, so none of the creations below is in the
            // past.
            var now = Ten.AddHours(-2);
            var service = new EventReminderService(new WelvoroConfiguration { DataFolder = folder },
                new WebSocketHandler(NullLogger<WebSocketHandler>.Instance), utcNow: () => now);
            var logged = (await service.CreateAsync(Request("a", Ten, 5, EreChannels.Log, EreChannels.Chat), CancellationToken.None)).Reminder;
            var chatOnly = (await service.CreateAsync(Request("b", Ten, 5, EreChannels.Chat), CancellationToken.None)).Reminder;
            // Due 35 minutes before Ten, so when the clock jumps to Ten this reminder is 35
            // minutes late.
            var late = (await service.CreateAsync(Request("c", Ten.AddMinutes(-30), 5, EreChannels.Log), CancellationToken.None)).Reminder;
            // A repeat request for the same event, time and lead is not created again, even with a
            // different channel list.
            Assert.False((await service.CreateAsync(Request("a", Ten, 5, EreChannels.Log), CancellationToken.None)).Created);

            // No publisher is joined, so the chat channel fails; the event log alone still counts as sent.
            now = Ten;
            // Reminders a and b are due five minutes before Ten, so moving the clock to Ten makes
            // all three due.
            var fired = (await service.FireDueAsync(CancellationToken.None)).ToDictionary(reminder => reminder.Id);

            // The result lists each channel's outcome in order, with the chat channel marked as
            // failed.
            Assert.Equal(("sent", "EVENT_LOG recorded CHAT \u274c "), (fired[logged.Id].Status, fired[logged.Id].Result));
            // With chat as its only channel, the failed channel makes the whole reminder fail.
            Assert.Equal("failed", fired[chatOnly.Id].Status);
            // Past its grace window, the late reminder is marked missed rather than sent.
            Assert.Equal("missed", fired[late.Id].Status);
            // Reminders that have fired are never fired again.
            Assert.Empty(await service.FireDueAsync(CancellationToken.None));
            // A reminder that has already fired can no longer be cancelled, so null comes back.
            Assert.Null(await service.CancelAsync(logged.Id, CancellationToken.None));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
