using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Services.Notifications;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.Alerts;

public class NotificationReplyTests
{
    [Fact]
    public async Task LateEntryWaitsForTheButtonsToExpireThenIsClaimedOnceAndQuotedByTheLiveSessions()
    {
        await using var host = await ApiHost.StartAsync();
        var services = host.App.Services;
        services.GetRequiredService<NotificationSettingsStore>().Update(new NotificationSettingsDto { AllowReplyActions = true });
        var replies = services.GetRequiredService<NotificationReplyProcessor>();
        var action = new NotificationReplyAction("r1", "q1", "", "buy", "enter", "Buy", new Dictionary<string, object>(), false);
        var prepared = services.GetRequiredService<NotificationActionStore>().Prepare(
            new NotificationEnvelope { Id = "a1", Title = "t", SourceKind = "strategy", ReplyActions = [action] }, 1, true);
        Assert.Single(prepared!.Codes);

        var active = await replies.QuoteClaimedAsync(["a1"], "telegram", null);
        await Task.Delay(prepared.ExpiresAtUtc - DateTime.UtcNow + TimeSpan.FromMilliseconds(100));
        var quoted = await replies.QuoteClaimedAsync(["a1"], "telegram", null);
        var again = await replies.QuoteClaimedAsync(["a1"], "telegram", null);
        var unknown = await replies.QuoteClaimedAsync(["zz"], "telegram", null);

        Assert.StartsWith("This alert's buttons are still active", active.Reason);
        Assert.Equal("No live session is running.", quoted.Reason);
        Assert.Equal("This alert was already answered with buy. No action was taken.", again.Reason);
        Assert.Equal("This notification can no longer be acted on.", unknown.Reason);
    }
}
