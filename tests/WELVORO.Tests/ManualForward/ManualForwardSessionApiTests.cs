using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.ManualForward;

/// <summary>The manual-forward sessions as the API's start serves them, and the rules they rest on.</summary>
public sealed class ManualForwardSessionApiTests
{
    [Fact]
    public async Task OnAnEmptyDataFolderNoSessionIsListedAndAnUnknownIdAnswers404()
    {
        await using var api = await ApiHost.StartAsync();

        Assert.Empty((await api.Http.GetFromJsonAsync<List<JsonElement>>("/advice/manual-forward/sessions"))!);
        var missing = await api.Http.GetAsync("/advice/manual-forward/sessions/fwd_missing");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal("No manual-forward session with id 'fwd_missing'.", (await missing.Content.ReadFromJsonAsync<ErrorResponse>())!.Error);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Http.PostAsync("/advice/manual-forward/sessions/fwd_missing/stop", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Http.GetAsync("/api/manual-forward/fwd_missing/report")).StatusCode);
        // The page bounds are checked before the session is looked up.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Http.GetAsync("/api/manual-forward/fwd_missing/signals?limit=0")).StatusCode);
    }

    [Fact]
    public async Task PreflightBlocksAnEmptyOrBackwardWindowAndReportsNoAccount()
    {
        await using var api = await ApiHost.StartAsync();
        var service = api.App.Services.GetRequiredService<ManualForwardTestService>();

        var empty = await service.PreflightAsync(new ManualForwardPreflightRequest());
        var backward = await service.PreflightAsync(new ManualForwardPreflightRequest(
            "r", new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc), new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc), null, []));

        Assert.False(empty.IsReadyForNormalLiveForwarding);
        Assert.Equal(["no_strategies"], empty.Problems.Select(problem => problem.Code));
        Assert.Equal(string.Empty, empty.Account.AccountId);
        Assert.Equal(["no_strategies", "window"], backward.Problems.Select(problem => problem.Code));
    }

    [Fact]
    public async Task AStoredReplayIsSummarizedFromItsRecordAndMarksItsConfigurationAsRun()
    {
        await using var api = await ApiHost.StartAsync();
        var window = new ManualForwardSessionStartRequest("s", new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc), new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc), 1, 1, false, 0, [], []);
        var document = new ManualForwardConfigurationDocument("ignored", 0, null, null, null, null, default, default, new ManualForwardWorkspaceConfiguration(window));
        Assert.True((await api.Http.PutAsJsonAsync("/advice/manual-forward/configurations/Daily", document)).IsSuccessStatusCode);
        var store = api.App.Services.GetRequiredService<ManualForwardHistoryStore>();
        await store.QueueWriteAsync(new ManualForwardHistoryRecord
        {
            SessionId = "fwd_1",
            ConfigurationName = "daily",
            ClosedTradeCount = 2,
            Request = window,
            Participants = [],
            SnapshotResults = new ManualForwardResultsResponse
            {
                SessionId = "fwd_1",
                Status = ManualForwardSessionStatus.Completed,
                Account = new ManualForwardAccountSnapshot { ClosedTrades = [new TradeDto { Pnl = 5m }, new TradeDto { Pnl = -2m }] }
            },
            ResultsVersion = 1,
            SignalEntries = [],
            SignalDecisions = []
        });

        var configuration = Assert.Single((await api.Http.GetFromJsonAsync<List<ManualForwardConfigurationSummary>>("/advice/manual-forward/configurations"))!);

        Assert.True(configuration.ExecutedInHistory);
        Assert.Equal(ManualForwardSessionStatus.Completed, configuration.LatestRun!.Status);
        Assert.Equal(window.ForwardWindowStartUtc, configuration.LatestRun.RequestedStartUtc);
        Assert.Equal(2, configuration.LatestRun.TradeCount);
        Assert.Equal(3m, configuration.LatestRun.TotalPnl);
    }
}
