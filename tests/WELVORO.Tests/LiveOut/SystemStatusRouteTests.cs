/*
 * Queries the system and provider-settings routes of a fresh API host: the data folder and
 * connections it reports, and how provider credentials are saved, refused and checked. Each test
 * starts its own host on its own data folder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.LiveOut;

/// <summary>System status: paths, connections, resources and the provider settings, from the API's start.</summary>
public sealed class SystemStatusRouteTests
{
    /// <summary>The paths and connections answer; the resources count the live sessions through LiveTradingService, whose type initializer reads the hidden table Localization.Messages.</summary>
    [Fact]
    public async Task SystemStatus_AnswersPathsAndConnections_AndTheResourcesStopAtTheLiveServicesTable()
    {
        await using var api = await ApiHost.StartAsync();

        // The reported data folder is the host's own data folder.
        var info = await api.Http.GetFromJsonAsync<JsonElement>("/api/system-info");
        Assert.Equal(api.DataFolder, info.GetProperty("dataFolder").GetString());
        Assert.NotEmpty((await api.Http.GetFromJsonAsync<JsonElement>("/api/connections/status")).EnumerateArray());
        Assert.Equal(HttpStatusCode.InternalServerError, (await api.Http.GetAsync("/api/system/resources")).StatusCode);
    }

    [Fact]
    public async Task ProviderSettings_SaveTheKeyOwnerOnly_AndRefuseABadRequestWhole()
    {
        await using var api = await ApiHost.StartAsync();

        // A fresh host has no saved key.
        Assert.False((await api.Http.GetFromJsonAsync<JsonElement>("/api/settings/provider-credentials")).GetProperty("hasApiKey").GetBoolean());
        // An unknown transport fails the whole request, so the key sent with it is not stored
        // either.
        var bad = await api.Http.PutAsJsonAsync("/api/settings/provider-credentials", new { apiKey = "key-1", liveTransport = "pigeon" });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.False((await api.Http.GetFromJsonAsync<JsonElement>("/api/settings/provider-credentials")).GetProperty("hasApiKey").GetBoolean());

        // A valid request saves the key to a file under the data folder and reports that the key
        // comes from that file.
        var saved = await (await api.Http.PutAsJsonAsync("/api/settings/provider-credentials", new { apiKey = "key-1", liveTransport = "rest" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(saved.GetProperty("hasApiKey").GetBoolean());
        Assert.True(saved.GetProperty("usesSavedKeyFile").GetBoolean());
        Assert.Equal("rest", saved.GetProperty("liveTransport").GetString());
        var keyFile = Path.Combine(api.DataFolder, "massive", "rest-api-key");
        Assert.Equal("key-1", File.ReadAllText(keyFile));
        // On Unix the key file is readable and writable by its owner only; on Windows there is no
        // Unix file mode to check.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(keyFile));

        // A whitespace-only key is refused with 400.
        var check = await api.Http.PostAsJsonAsync("/api/settings/provider-credentials/alpaca/check", new { apiKey = " ", apiSecret = "s" });
        Assert.Equal(HttpStatusCode.BadRequest, check.StatusCode);
    }
}
