using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.LiveOut;

/// <summary>The live fleet's routes from the API's start, on an empty data folder.</summary>
public sealed class LiveFleetRouteTests
{
    private static async Task<string?> ErrorCode(HttpResponseMessage response)
        => (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errorCode").GetString();

    [Fact]
    public async Task Fleet_OnAnEmptyDataFolder_AnswersItsRoutes()
    {
        await using var api = await ApiHost.StartAsync();

        var missing = await api.Http.GetAsync("/api/live/sessions/missing");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal("session_not_found", await ErrorCode(missing));
        Assert.Equal(HttpStatusCode.NotFound, (await api.Http.PostAsync("/api/live/sessions/missing/pause", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Http.GetAsync("/api/live/sessions/missing/diagnostics")).StatusCode);
        Assert.Equal("[]", await api.Http.GetStringAsync("/api/live/monitored-broker-accounts"));
        Assert.Equal("[]", await api.Http.GetStringAsync("/api/live/fleet/risk/status"));

        var badAccount = await api.Http.GetAsync("/api/live/fleet/risk/status?accountId=nonsense");
        Assert.Equal(HttpStatusCode.BadRequest, badAccount.StatusCode);
        var flatten = await api.Http.PostAsJsonAsync("/api/live/flatten-all", new { reason = "test" });
        Assert.Equal(0, (await flatten.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("closedPositions").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Http.PostAsync("/api/live/kill-switch", null)).StatusCode);
    }

    [Fact]
    public async Task TradingAccountSettings_AreTheVerifiedUsers_AndLiveOneClickNeedsAKnownAccountMode()
    {
        await using var api = await ApiHost.StartAsync();

        var paper = await api.Http.PutAsJsonAsync("/api/live/trading-accounts/ctrader:paper:9/settings", new { oneClickEnabled = true });
        Assert.Equal(HttpStatusCode.OK, paper.StatusCode);
        var live = await api.Http.PutAsJsonAsync("/api/live/trading-accounts/ctrader:live:9/settings", new { oneClickEnabled = true });
        Assert.Equal(HttpStatusCode.Conflict, live.StatusCode);
        Assert.Equal("account_mode_unknown", await ErrorCode(live));
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Http.PutAsJsonAsync("/api/live/trading-accounts/nine/settings", new { oneClickEnabled = true })).StatusCode);

        var list = await api.Http.GetFromJsonAsync<JsonElement>("/api/live/trading-accounts/settings/list");
        Assert.Equal(Environment.UserName, list.GetProperty("verifiedUserId").GetString());
        var account = Assert.Single(list.GetProperty("accounts").EnumerateArray());
        Assert.Equal("ctrader:paper:9", account.GetProperty("accountId").GetString());
    }

    [Fact]
    public async Task MonitoredAccounts_TurnedOnAndOff_KeepTheRosterAndItsPositions()
    {
        await using var api = await ApiHost.StartAsync();

        Assert.Equal(HttpStatusCode.NotFound, (await api.Http.GetAsync("/api/live/monitored-broker-accounts/ctrader:live:5/positions")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await api.Http.PutAsJsonAsync("/api/live/monitored-broker-accounts/ctrader:live:5", new { enabled = true })).StatusCode);
        var roster = await api.Http.GetFromJsonAsync<JsonElement>("/api/live/monitored-broker-accounts");
        Assert.Equal("ctrader:live:5", Assert.Single(roster.EnumerateArray()).GetProperty("accountKey").GetString());
        Assert.Equal("[]", await api.Http.GetStringAsync("/api/live/monitored-broker-accounts/ctrader:live:5/positions"));
        Assert.True(File.Exists(Path.Combine(api.DataFolder, "monitored-broker-accounts.json")));

        var noBroker = await api.Http.PostAsJsonAsync("/api/live/monitored-broker-accounts/ctrader:live:5/command",
            new { positionId = 1, symbol = "EURUSD", side = "Buy", volumeUnits = 1000 });
        Assert.Equal("broker_not_connected", await ErrorCode(noBroker));

        await api.Http.PutAsJsonAsync("/api/live/monitored-broker-accounts/ctrader:live:5", new { enabled = false });
        Assert.Equal("[]", await api.Http.GetStringAsync("/api/live/monitored-broker-accounts"));
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Http.PutAsJsonAsync("/api/live/monitored-broker-accounts", new { accountKeys = new[] { "ctrader:live:6", "six" }, enabled = true })).StatusCode);
        Assert.Equal("[]", await api.Http.GetStringAsync("/api/live/monitored-broker-accounts"));
    }

    [Fact]
    public async Task Release_IsPreparedOnceAndAbortedOnce()
    {
        await using var api = await ApiHost.StartAsync();

        Assert.Equal(HttpStatusCode.OK, (await api.Http.PostAsync("/api/live/release/prepare", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await api.Http.PostAsync("/api/live/release/prepare", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await api.Http.PostAsync("/api/live/release/abort", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await api.Http.PostAsync("/api/live/release/abort", null)).StatusCode);
    }

    [Fact]
    public async Task AuditReport_WithAnOutOfRangeEventLimit_IsRefusedBeforeTheStoreIsRead()
    {
        // A read of the store stops at Localization.Messages.aGd (LiveTradeAuditStore.11.cs).
        await using var api = await ApiHost.StartAsync();

        Assert.Equal(HttpStatusCode.BadRequest, (await api.Http.GetAsync("/strategies/reports/audit/no-such-run?eventLimit=0")).StatusCode);
    }
}
