/*
 * Tests StandaloneAlertService directly over a temporary data folder: validation messages, the
 * static price-condition evaluator, state changes against a seeded store file, and a test send
 * that goes out through a NotificationPublisher and is settled by a NotificationDeliveryFeed
 * report. Each test instance gets its own folder, removed in Dispose. Service builds the alert
 * service on that folder, with channel settings from a NotificationSettingsStore.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Api.Models;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Configuration;
using Xunit;

namespace WELVORO.Tests.StandaloneAlerts;

/// <summary>The standalone alerts' rules: validation, price conditions, state and delivery settling.</summary>
public sealed class StandaloneAlertRuleTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("standalone-alerts-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Channels holds 'Telegram ' with a capital and a trailing space, and Validate still accepts
    /// it.
    /// </summary>
    private static StandaloneAlertDefinition Valid => new()
    {
        Id = "a", Market = "ctrader:paper:1", Symbol = "EURUSD", Condition = StandaloneAlertConditions.PriceAbove, Threshold = 1.1m, Channels = ["Telegram "],
    };

    [Fact]
    public void Validate_NamesTheFirstBrokenRule()
    {
        var service = Service(new NotificationPublisher(), new NotificationDeliveryFeed());

        Assert.Null(service.Validate(Valid, requireId: true));
        Assert.Equal("An alert id is required.", service.Validate(Valid with { Id = " " }, requireId: true));
        // An empty id passes when requireId is false, while a blank one fails when it is true.
        Assert.Null(service.Validate(Valid with { Id = "" }, requireId: false));
        Assert.Equal("A symbol is required.", service.Validate(Valid with { Symbol = "" }, requireId: true));
        Assert.Equal("A positive threshold price is required.", service.Validate(Valid with { Threshold = 0 }, requireId: true));
        // discord is accepted, so the message names sms, the first unknown channel.
        Assert.Equal("Unknown notification channel 'sms'.", service.Validate(Valid with { Channels = ["discord", "sms"] }, requireId: true));
    }

    /// <summary>
    /// The threshold is 1.1 throughout, and crossings need a previous price. With none the result
    /// is false. 1.1 to 1.2 fires, because a previous price equal to the threshold counts as not
    /// above. 1.15 to 1.2 stays above and does not fire.
    /// </summary>
    [Theory]
    [InlineData(StandaloneAlertConditions.PriceAbove, null, 1.2, true)]
    [InlineData(StandaloneAlertConditions.PriceAbove, null, 1.0, false)]
    [InlineData(StandaloneAlertConditions.PriceBelow, null, 1.0, true)]
    [InlineData(StandaloneAlertConditions.CrossesAbove, null, 1.2, false)]
    [InlineData(StandaloneAlertConditions.CrossesAbove, 1.1, 1.2, true)]
    [InlineData(StandaloneAlertConditions.CrossesAbove, 1.15, 1.2, false)]
    [InlineData(StandaloneAlertConditions.CrossesBelow, 1.2, 1.0, true)]
    [InlineData("unknown", 1.0, 1.2, false)]
    public void Evaluate_FiresOnItsConditionOnly(string condition, double? previous, double price, bool fires) =>
        Assert.Equal(fires, StandaloneAlertService.Evaluate(condition, 1.1m, (decimal?)previous, (decimal)price));

    [Fact]
    public async Task Enabling_AnAlertWithItsTriggersUsedUp_IsRefused()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "alerts"));
        // The seeded store holds one alert with no triggers left and one that is merely disabled.
        await File.WriteAllTextAsync(Path.Combine(_folder, "alerts", "standalone-alerts.json"),
            """[{"id":"spent","state":"disabled","maxTriggers":2,"remainingTriggers":0},{"id":"open","state":"disabled"}]""");
        var service = Service(new NotificationPublisher(), new NotificationDeliveryFeed());

        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SetStateAsync("spent", new StandaloneAlertStateRequest { Enabled = true }, default));
        // Toggling flips open to enabled and lists missing under NotFound instead of failing the
        // request.
        var toggled = await service.BulkStateAsync(new StandaloneAlertBulkStateRequest { Ids = ["open", "missing"], Action = "toggle" }, default);
        Assert.Equal("enabled", toggled.Value!.Alerts.Single().State);
        Assert.Equal(["missing"], toggled.Value.NotFound);
        // An unknown action yields a 400 result.
        Assert.Equal(400, (await service.BulkStateAsync(new StandaloneAlertBulkStateRequest { Ids = ["open"], Action = "flip" }, default)).StatusCode);
    }

    [Fact]
    public async Task TestSend_IsQueued_SettledByTheDispatchReport_AndOnlyAFailedDeliveryIsRetried()
    {
        var publisher = new NotificationPublisher();
        var feed = new NotificationDeliveryFeed();
        var service = Service(publisher, feed, telegram: true);
        await service.SaveAsync(Valid, null, default);

        var sent = (await service.TestAsync(new StandaloneAlertTestRequest { AlertId = "a", Channel = "telegram" }, default)).Value!;
        // The test send is published as an envelope whose notification id is the delivery id and
        // whose Id is the alert id.
        Assert.True(publisher.Reader.TryRead(out var envelope));
        Assert.Equal((sent.Id, NotificationSources.MarketAlert, "a"), (envelope!.NotificationId, envelope.SourceKind, envelope.Id));
        // A delivery still queued, with no dispatch report yet, cannot be retried and gets 409.
        Assert.Equal(409, (await service.RetryDeliveryAsync("a", sent.Id, "telegram", default)).StatusCode);

        // The report gives telegram an error text, which settles the delivery as failed and makes
        // it retryable.
        feed.ReportDelivered(envelope, new Dictionary<string, string> { ["telegram"] = "chat not found" });
        var retried = await service.RetryDeliveryAsync("a", sent.Id, "telegram", default);

        Assert.Equal(sent.Id, retried.Value!.RetryOf);
        // History lists the queued retry before the failed original.
        Assert.Equal(["queued", "failed"], (await service.HistoryAsync("a", 50, default)).Select(delivery => delivery.Status));
        Assert.Equal("EURUSD", service.GetDeliveryChartArtifact("a", sent.Id)!.Symbol);
    }

    private StandaloneAlertService Service(NotificationPublisher publisher, NotificationDeliveryFeed feed, bool telegram = false)
    {
        var configuration = new WelvoroConfiguration { DataFolder = _folder };
        var settings = new NotificationSettingsStore(configuration, NullLogger<NotificationSettingsStore>.Instance);
        if (telegram)
        {
            // Telegram is switched on with a bot token so the test send has a configured channel.
            var current = settings.Get(true);
            settings.Update(current with { Telegram = current.Telegram with { Enabled = true, BotToken = "token" } });
        }

        return new StandaloneAlertService(configuration, new ServiceCollection().BuildServiceProvider(), publisher, settings, feed);
    }
}
