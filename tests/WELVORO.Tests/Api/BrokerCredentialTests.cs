/*
 * Tests the broker credential endpoints: the index lists stores, a save is guarded by an expected
 * revision, status never returns the secret, and an unknown profile is a client error.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace WELVORO.Tests.Api;

public sealed class BrokerCredentialTests
{
    [Fact]
    public async Task A_saved_pair_is_listed_by_status_without_its_secret_and_a_stale_revision_is_refused()
    {
        await using var api = await ApiHost.StartAsync();
        var index = await api.Http.GetFromJsonAsync<JsonElement>("/credentials");
        Assert.Contains(index.GetProperty("brokers").EnumerateArray(), broker =>
            broker.GetProperty("provider").GetString() == "binance" && broker.GetProperty("profile").GetString() == "paper"
            && !broker.GetProperty("configured").GetBoolean());

        // Expected revision 0 matches a store never saved; the save raises it to 1.
        using var saved = await api.Http.PutAsJsonAsync("/credentials/binance/paper",
            new { apiKey = "key-0001", apiSecret = "secret-0001", expectedRevision = 0 });
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        var status = await api.Http.GetStringAsync("/credentials/binance/paper");
        Assert.Contains("\"revision\":1", status);
        Assert.Contains("\"configured\":true", status);
        Assert.DoesNotContain("secret-0001", status);

        // Repeating expectedRevision 0 after the save is stale, so the write is refused with 409
        // and the body reports the current revision, 1.
        using var stale = await api.Http.PutAsJsonAsync("/credentials/binance/paper",
            new { apiKey = "key-0002", apiSecret = "secret-0002", expectedRevision = 0 });
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        Assert.Equal(1, (await stale.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("currentRevision").GetInt64());
    }

    [Fact]
    public async Task An_unknown_broker_store_is_a_client_error()
    {
        await using var api = await ApiHost.StartAsync();
        // The sandbox profile is not a known store, so the target is rejected with 400 and an
        // error code.
        using var response = await api.Http.GetAsync("/credentials/binance/sandbox");
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("credential-target-invalid", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errorCode").GetString());
    }
}
