/*
 * Calls the plug-in routes of a freshly started API host over HTTP and checks their JSON answers.
 * A plug-in that is not loaded still answers its hash query with its name and isLoaded false, and
 * empty identifiers are refused with 400. Each test starts and disposes its own host.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.Handlers;

/// <summary>The plug-in handlers, through the routes the start maps, on an empty data folder.</summary>
public sealed class PluginHandlerTests
{
    [Fact]
    public async Task The_hash_of_a_plug_in_that_is_not_loaded_answers_not_loaded()
    {
        await using var api = await ApiHost.StartAsync();

        // The name in the route comes back in the answer even though no plug-in of that name
        // exists in the empty data folder.
        var hash = await api.Http.GetFromJsonAsync<JsonElement>("/api/plugins/Handlers.Sample/hash");

        Assert.Equal("Handlers.Sample", hash.GetProperty("name").GetString());
        Assert.False(hash.GetProperty("isLoaded").GetBoolean());
    }

    [Fact]
    public async Task A_scaffold_without_an_id_and_a_repair_without_a_project_are_refused()
    {
        await using var api = await ApiHost.StartAsync();

        // An empty plug-in id gets 400, with success false in the body.
        var scaffold = await api.Http.PostAsJsonAsync("/api/plugins/scaffold", new { pluginId = "" });
        Assert.Equal(HttpStatusCode.BadRequest, scaffold.StatusCode);
        Assert.False((await scaffold.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());

        // An empty project file path is refused with 400 as well; only the status is checked here.
        var repair = await api.Http.PostAsJsonAsync("/api/plugins/repair-references", new { projectFile = "" });
        Assert.Equal(HttpStatusCode.BadRequest, repair.StatusCode);
    }
}
