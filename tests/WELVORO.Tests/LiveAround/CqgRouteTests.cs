/*
 * Walks the broker login routes of a fresh API host in order: the status before any login,
 * refusals of an incomplete login and of a disallowed server address, a saved login, and the
 * status after it. The later status depends on the save made earlier in the same test.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.LiveAround;

public sealed class CqgRouteTests
{
    /// <summary>
    /// A saved login reads back as the API's own, complete and not yet validated; a login without a
    /// password or with a refused server address is answered 400 in the CQG error shape.
    /// </summary>
    [Fact]
    public async Task Cqg_login_is_saved_and_its_status_read_back()
    {
        await using var api = await ApiHost.StartAsync();

        // A fresh data folder holds no login, so the status starts unconfigured.
        var before = await api.Http.GetFromJsonAsync<JsonElement>("/api/broker/cqg/status");
        Assert.False(before.GetProperty("configured").GetBoolean());

        // A login with only a user name gets 400; the body then carries ok false and an error
        // code, each checked on its own.
        var missing = await api.Http.PostAsJsonAsync("/api/broker/cqg/credentials", new { user = "trader" });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        var error = await missing.Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(error.GetProperty("ok").GetBoolean());
        Assert.Equal("cqg_invalid_request", error.GetProperty("error").GetString());
        // For the disallowed server address, only the error code is checked.
        var badUri = await api.Http.PostAsJsonAsync("/api/broker/cqg/credentials", new { user = "trader", password = "secret", uri = "https://example.test" });
        Assert.Equal("cqg_invalid_uri", (await badUri.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        // A login with a user name and password is accepted and reported as saved.
        var saved = await api.Http.PostAsJsonAsync("/api/broker/cqg/credentials", new { user = "trader", password = "secret" });
        var accepted = await saved.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("saved", accepted.GetProperty("operation").GetString());
        Assert.False(accepted.GetProperty("validated").GetBoolean());

        // After the save, the status reports the login as configured, sourced from the store and
        // owned by the API.
        var after = await api.Http.GetFromJsonAsync<JsonElement>("/api/broker/cqg/status");
        Assert.True(after.GetProperty("configured").GetBoolean());
        Assert.Equal("Store", after.GetProperty("source").GetString());
        Assert.True(after.GetProperty("credentialOwned").GetBoolean());
    }
}
