/*
 * Tests the sign-in endpoints when no gateway account is configured: status reports neither
 * configured nor authenticated, and clear reports nothing cleared.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace WELVORO.Tests.Api;

public sealed class BrokerSignInTests
{
    [Fact]
    public async Task Interactive_brokers_auth_status_without_a_gateway_account_says_so_and_clear_has_nothing_to_clear()
    {
        await using var api = await ApiHost.StartAsync();
        using var status = await api.Http.PostAsJsonAsync("/api/live/interactive-brokers/auth/status", new { });
        var body = await status.Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(body.GetProperty("isConfigured").GetBoolean());
        Assert.False(body.GetProperty("isAuthenticated").GetBoolean());

        // Clearing for a given gateway address and account still answers cleared false, as there
        // is nothing stored to remove.
        using var clear = await api.Http.PostAsJsonAsync("/api/live/interactive-brokers/auth/clear",
            new { baseUrl = "https://127.0.0.1:5000", accountCode = "DU123" });
        Assert.False((await clear.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("cleared").GetBoolean());
    }
}
