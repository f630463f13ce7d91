using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.CTrader.Configuration;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.CTrader.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.LiveAround;

public sealed class BrokerAccountCatalogTests
{
    /// <summary>From the start, the cTrader account catalog answers that cTrader is not configured.</summary>
    [Fact]
    public async Task Catalog_route_answers_not_configured_on_a_fresh_start()
    {
        await using var api = await ApiHost.StartAsync();

        var response = await api.Http.GetAsync("/api/live/broker-accounts/ctrader");
        var body = await response.Content.ReadFromJsonAsync<LiveBrokerAccountsResponse>();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.False(body!.IsConfigured);
        Assert.Equal(SafeOperationMessages.BrokerNotConfigured, body.Error);
        Assert.Empty(body.Accounts);
    }

    /// <summary>
    /// Only another account or environment than the configured one gets a data service of its own,
    /// which its lease disposes; the configured account shares the service it was given.
    /// </summary>
    [Fact]
    public async Task Account_data_service_is_shared_only_for_the_configured_account()
    {
        await using var api = await ApiHost.StartAsync("--CTrader:AccountId=7", "--CTrader:IsDemo=true");
        var factory = api.App.Services.GetRequiredService<CTraderAccountDataServiceFactory>();
        using var shared = new CTraderDataService(new CTraderConfiguration(), api.DataFolder, api.App.Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>(), null, null);

        using (var same = factory.Acquire(shared, 7, null))
            Assert.Same(shared, same.Service);
        using (var none = factory.Acquire(shared, null))
            Assert.Same(shared, none.Service);
        using var other = factory.Acquire(shared, 7, false);
        Assert.NotSame(shared, other.Service);
    }

    /// <summary>
    /// cTrader lists its accounts once application credentials are set, and counts as configured
    /// only with a token; the configured account comes first.
    /// </summary>
    [Fact]
    public void Signed_in_accounts_follow_credentials_and_token()
    {
        var store = new CTraderLinkedIdentityStore();

        Assert.Empty(CTraderSignedInAccounts.List(new CTraderApiConfiguration { AccountId = 7 }, store));
        Assert.Empty(CTraderSignedInAccounts.List(new CTraderApiConfiguration { ClientId = "id", ClientSecret = "secret", AccountId = 7 }, store));

        var account = Assert.Single(CTraderSignedInAccounts.List(
            new CTraderApiConfiguration { ClientId = "id", ClientSecret = "secret", AccessToken = "token", AccountId = 7, IsDemo = false }, store));
        Assert.Equal(new CTraderSignedInAccount(7, false, null), account);
    }

    /// <summary>The cTrader live client takes its host and port from the base URL and refuses other venues.</summary>
    [Fact]
    public void Live_client_configuration_reads_the_base_url_and_refuses_other_venues()
    {
        var configuration = CTraderLiveBrokerClientFactory.BuildConfiguration(new LiveVenueConnectionOptions
        {
            ProviderId = "ctrader",
            AccountId = 42,
            IsDemo = false,
            BaseUrl = "live.example.test:5035"
        });

        Assert.Equal("live.example.test", configuration.Host);
        Assert.Equal(5035, configuration.Port);
        Assert.Equal(42, configuration.AccountId);
        Assert.False(configuration.IsDemo);
        Assert.Throws<InvalidOperationException>(() =>
            CTraderLiveBrokerClientFactory.BuildConfiguration(new LiveVenueConnectionOptions { ProviderId = "alpaca" }));
    }

    /// <summary>
    /// An account label lists prefix, environment, id, a positive account number, status, the
    /// balance with its normalized currency, and a positive equity, in that order.
    /// </summary>
    [Fact]
    public void Account_label_keeps_its_order_and_drops_empty_parts()
    {
        var label = LiveBrokerAccountCatalogService.FormatAccountLabel(
            "", false, 42, "Active", new OpenAPI.Net.ProtoOAAsset { DisplayName = " usd" }, 1234.5m, 0m, 0);

        Assert.Equal(
            string.Join(LiveBrokerLabels.DetailSeparator,
                LiveBrokerLabels.BrokerAccount, LiveBrokerEnvironmentNames.Live, "42", "Active",
                LiveBrokerLabels.UsDollar + LiveBrokerLabels.AmountSeparator + 1234.5m.ToString("N2")),
            label);
    }

    /// <summary>
    /// The start's venue-aware client factory (the relay-aware factory's direct venue, whose own
    /// Create stops at Localization.Messages in BrokerConnectionFactory.cs:107) refuses a venue it
    /// does not serve (the venue clients it
    /// opens stop at their string tables as they are built: CTraderClient.CredentialCache.cs:113,
    /// AlpacaClient.PayloadSerialization.cs:31, BinanceClient.cs:219, InteractiveBrokersClient.JsonPropertiesAndLoops.cs:22).
    /// </summary>
    [Fact]
    public async Task Live_client_factory_refuses_a_venue_it_does_not_serve()
    {
        await using var api = await ApiHost.StartAsync();
        var factory = api.App.Services.GetRequiredService<WELVORO.Api.Services.VenueAwareLiveBrokerClientFactory>();

        Assert.Throws<NotSupportedException>(() => factory.Create(new LiveVenueConnectionOptions { ProviderId = "rithmic" }));
    }
}
