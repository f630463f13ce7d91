using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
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
    public async Task AStoredReplayIsListedFromItsRecordWhenItHasNoSummaryFile()
    {
        var folder = Directory.CreateTempSubdirectory("replays-").FullName;
        try
        {
            var store = new ManualForwardHistoryStore(new WelvoroConfiguration { DataFolder = folder }, NullLogger<ManualForwardHistoryStore>.Instance);
            await store.QueueWriteAsync(new ManualForwardHistoryRecord
            {
                SessionId = "fwd_1",
                Mode = "manual-forward",
                ClosedTradeCount = 2,
                CreatedUtcParsed = new DateTime(2024, 1, 3, 0, 0, 0, DateTimeKind.Utc),
                Request = new ManualForwardSessionStartRequest("fwd_1", new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc), new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc), 1, 1, false, 0, [], []),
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
            Directory.CreateDirectory(Path.Combine(folder, ManualForwardHistoryStore.FolderName, "not a replay id"));

            var summary = Assert.Single(await store.ListAsync(CancellationToken.None));

            Assert.Equal(ManualForwardSessionStatus.Completed, summary.Status);
            Assert.Equal(new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc), summary.RequestedStartUtc);
            Assert.Equal(2, summary.TradeCount);
            Assert.Equal(3m, summary.TotalPnl);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
