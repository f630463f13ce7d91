using System.Text.Json;
using WELVORO.Api.Services;
using WELVORO.Core.LiveBroker;
using Xunit;

namespace WELVORO.Tests.LivePiecesC;

/// <summary>The rules of the live service's connection keys and start parameters (pieces .50 and .52).</summary>
public sealed class LiveConnectionRulesTests
{
    [Fact]
    public void ConnectionKey_KeepsDemoAndLiveAndIbAcknowledgementsApart()
    {
        var demo = new LiveVenueConnectionOptions { ProviderId = TradingVenueIds.CTrader, AccountId = 42, IsDemo = true };
        var live = new LiveVenueConnectionOptions { ProviderId = TradingVenueIds.CTrader, AccountId = 42, IsDemo = false };
        var ib = new LiveVenueConnectionOptions { ProviderId = TradingVenueIds.InteractiveBrokers, AccountCode = "U1", ConfirmPaperStopOrderDisclosure = true };
        var ibBoth = new LiveVenueConnectionOptions { ProviderId = TradingVenueIds.InteractiveBrokers, AccountCode = "U1", ConfirmPaperStopOrderDisclosure = true, ConfirmOrdersWithoutMarketData = true };

        Assert.Equal(LiveTradingService.BuildConnectionKey(demo), LiveTradingService.BuildConnectionKey(new LiveVenueConnectionOptions { ProviderId = TradingVenueIds.CTrader, AccountId = 42, IsDemo = true }));
        Assert.NotEqual(LiveTradingService.BuildConnectionKey(demo), LiveTradingService.BuildConnectionKey(live));
        Assert.EndsWith(":paper-stop-ack", LiveTradingService.BuildConnectionKey(ib));
        Assert.EndsWith(":paper-stop-ack:no-market-data-ack", LiveTradingService.BuildConnectionKey(ibBoth));
    }

    [Fact]
    public void JsonParameters_KeysIgnoreCaseTheLaterWinsAndStringsUnwrap()
    {
        using var document = JsonDocument.Parse("""{"text":"abc","number":5}""");
        var parameters = new Dictionary<string, object>
        {
            ["Period"] = 10,
            ["period"] = 20,
            ["text"] = document.RootElement.GetProperty("text"),
            ["number"] = document.RootElement.GetProperty("number"),
        };

        var converted = LiveTradingService.ConvertJsonParameters(parameters);

        Assert.Equal(20, converted["PERIOD"]);
        Assert.Equal("abc", converted["text"]);
        Assert.Equal(5, ((JsonElement)converted["number"]).GetInt32());
        Assert.Null(LiveTradingService.ConvertJsonParameters(null!));
    }
}
