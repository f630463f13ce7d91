/*
 * Starts the API host and posts to the UI control routes. It checks that a blank command name is
 * refused with 400 and a message, and that the command and state routes answer 403 when remote
 * control is switched off.
 */
using System.Net;
using System.Net.Http.Json;
using WELVORO.Api.Models;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.ManualScreener;

public class UiControlApiTests
{
    [Fact]
    public async Task ACommandWithAnEmptyNameIsRefusedBeforeTheCatalogIsRead()
    {
        await using var api = await ApiHost.StartAsync();

        // A command of only whitespace counts as an empty name.
        var refused = await api.Http.PostAsJsonAsync("/api/ui/commands", new { command = " " });

        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("Field 'command' is required.", (await refused.Content.ReadFromJsonAsync<ErrorResponse>())!.Error);
    }

    [Fact]
    public async Task TheCommandRoutesAnswer403WhenRemoteControlIsSwitchedOff()
    {
        // The setting is passed to the host as a command-line override, which switches remote
        // control off for this host only.
        await using var api = await ApiHost.StartAsync("--Ui:RemoteControlEnabled=false");

        Assert.Equal(HttpStatusCode.Forbidden, (await api.Http.PostAsJsonAsync("/api/ui/commands", new { command = "logs.list" })).StatusCode);
        // The state route is refused the same way as the command route.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Http.GetAsync("/api/ui/state")).StatusCode);
    }
}
