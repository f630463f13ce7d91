using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.LiveAround;

/// <summary>The Rithmic routes keep their settings in one place for the process, so they run alone.</summary>
[Collection(ProcessEnvironmentCollection.Name)]
public sealed class RithmicRouteTests
{
    /// <summary>
    /// Saved credentials are read back from the store; a bad uri is refused before saving; a login
    /// with the venue disabled is refused with its own code.
    /// </summary>
    [Fact]
    public async Task Rithmic_configuration_is_saved_and_read_back()
    {
        await using var api = await ApiHost.StartAsync();

        var before = await api.Http.GetFromJsonAsync<JsonElement>("/api/v1/brokers/rithmic/configuration");
        Assert.Equal("None", before.GetProperty("userSource").GetString());

        var bad = await api.Http.PutAsJsonAsync("/api/v1/brokers/rithmic/configuration", new { uri = "http://example.test" });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Equal("rithmic_invalid_uri", (await bad.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errorCode").GetString());

        var saved = await api.Http.PutAsJsonAsync("/api/v1/brokers/rithmic/configuration", new { user = "trader", password = "secret" });
        saved.EnsureSuccessStatusCode();
        var after = await api.Http.GetFromJsonAsync<JsonElement>("/api/v1/brokers/rithmic/configuration");
        Assert.Equal("trader", after.GetProperty("user").GetString());
        Assert.Equal("Store", after.GetProperty("passwordSource").GetString());

        var login = await api.Http.PostAsync("/api/v1/brokers/rithmic/login", null);
        Assert.Equal(HttpStatusCode.Conflict, login.StatusCode);
        Assert.Equal("rithmic_disabled", (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errorCode").GetString());
    }
}
