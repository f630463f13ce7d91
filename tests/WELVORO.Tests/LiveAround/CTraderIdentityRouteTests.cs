using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.LiveAround;

public sealed class CTraderIdentityRouteTests
{
    private const string Route = "/api/v1/ctrader/identity/reconnect";

    /// <summary>With no cTrader app configured, a reconnect is refused before any sign-in.</summary>
    [Fact]
    public async Task Reconnect_needs_a_configured_app()
    {
        await using var api = await ApiHost.StartAsync();

        var response = await api.Http.PostAsJsonAsync(Route, new { redirectUrl = "https://example.test/?code=abc", configuredAccountId = 42 });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("must be configured", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    /// <summary>
    /// A request for another account or profile than the running agent's is a conflict, and a
    /// redirect that carries an authorization error instead of a code is refused before any exchange.
    /// </summary>
    [Fact]
    public async Task Reconnect_checks_the_account_and_the_redirect()
    {
        await using var api = await ApiHost.StartAsync("--CTrader:ClientId=123_app", "--CTrader:ClientSecret=secret", "--CTrader:AccountId=42", "--CTrader:CredentialProfileId= main ");

        var otherAccount = await api.Http.PostAsJsonAsync(Route, new { redirectUrl = "https://example.test/?code=abc", configuredAccountId = 43, credentialProfileId = "main" });
        Assert.Equal(HttpStatusCode.Conflict, otherAccount.StatusCode);
        var otherProfile = await api.Http.PostAsJsonAsync(Route, new { redirectUrl = "https://example.test/?code=abc", configuredAccountId = 42 });
        Assert.Equal(HttpStatusCode.Conflict, otherProfile.StatusCode);

        var denied = await api.Http.PostAsJsonAsync(Route, new { redirectUrl = "https://example.test/?error=access_denied", configuredAccountId = 42, credentialProfileId = "main" });
        Assert.Equal(HttpStatusCode.BadRequest, denied.StatusCode);
        Assert.Contains("redirectUrl", (await denied.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }
}
