/*
 * Tests how push notices are built from notification envelopes and which devices they reach. One
 * test builds notices for a market alert and a strategy signal. The other sets up a paired-device
 * file, a push store and a counting sender, sends notices of two kinds, and checks both the counts
 * the service returns and the tokens the sender saw.
 */
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Api.Security.DeviceAccess;
using WELVORO.Api.Services;
using WELVORO.Api.Services.DevicePush;
using WELVORO.Api.Services.Notifications;
using Xunit;

namespace WELVORO.Tests.Alerts;

public class DevicePushServiceTests
{
    [Fact]
    public void MarketAlertNoticeCarriesItsMarketLineAndAHashedAlertTagOthersDoNot()
    {
        // The blank title is replaced by a default app title. The body is the message with symbol
        // and timeframe appended without a separator: "RSI above 70" + "EURUSD H1".
        var alert = NotificationDispatchHostedService.BuildPushNotice(new NotificationEnvelope
        {
            Id = "a1", Title = " ", SourceKind = NotificationSources.MarketAlert, Message = "RSI above 70", Symbol = "EURUSD", Timeframe = "H1"
        });
        var strategy = NotificationDispatchHostedService.BuildPushNotice(new NotificationEnvelope
        {
            Id = "a1", Title = "Signal", SourceKind = "strategy", Message = "EURUSD H1 long", Symbol = "EURUSD", Timeframe = "H1"
        });

        Assert.Equal(("Algo Market Maker", "RSI above 70EURUSD H1", DevicePushKeys.Hash("alert:a1"), "a1"), (alert.Title, alert.Body, alert.CollapseId, alert.Open!.AlertId));
        // A strategy notice keeps its own title and message and gets neither a collapse id nor an
        // alert id, though Open is still set.
        Assert.Equal(("Signal", "EURUSD H1 long", null, null), (strategy.Title, strategy.Body, strategy.CollapseId, strategy.Open!.AlertId));
    }

    [Fact]
    public async Task NoticeIsSentOnlyToPairedDevicesWhoseRegistrationTakesItsKind()
    {
        var folder = Directory.CreateTempSubdirectory("device-push-").FullName;
        try
        {
            // Only d1 is listed as paired; d2 gets a push registration below but never appears in
            // this file.
            File.WriteAllText(Path.Combine(folder, "paired.json"), """[{"Id":"d1","Name":"phone","TokenHash":"h","PairedAtUtc":"2026-01-01T00:00:00Z"}]""");
            var store = new DevicePushStore(NullLogger<DevicePushStore>.Instance);
            store.Put(new DevicePushRegistration { DeviceId = "d1", Platform = "ios", Token = "tok1", Kinds = ["alert"] });
            store.Put(new DevicePushRegistration { DeviceId = "d2", Platform = "ios", Token = "tok2" });
            var sender = new CountingSender();
            var service = new DevicePushService(new WebSocketHandler(NullLogger<WebSocketHandler>.Instance), store,
                new PairedDeviceRegistry(Path.Combine(folder, "paired.json"), NullLogger<PairedDeviceRegistry>.Instance),
                [sender], NullLogger<DevicePushService>.Instance);

            // A fill notice reaches nobody: d1 takes only alerts and d2 is not paired, so zero
            // sends.
            Assert.Equal(0, await service.SendAsync(new DevicePushNotice("fill", "Filled", "BUY 1 EURUSD", null)));
            Assert.Equal(1, await service.SendAsync(new DevicePushNotice("alert", "Breakout", "EURUSD crossed", null)));
            Assert.Equal(["tok1"], sender.Tokens);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    private sealed class CountingSender : IDevicePushSender
    {
        public List<string> Tokens { get; } = [];

        public Task<DevicePushResult> SendAsync(DeviceRegistration target, DevicePushNotice notice)
        {
            Tokens.Add(target.DeviceToken);
            return Task.FromResult(DevicePushResult.Ok);
        }

        public Task<DevicePushResult> SendLiveActivityAsync(DeviceRegistration target, string activityToken, LiveActivityState state) =>
            Task.FromResult(DevicePushResult.Ok);
    }
}
