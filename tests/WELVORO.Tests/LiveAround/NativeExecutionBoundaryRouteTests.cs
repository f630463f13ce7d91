using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.LiveAround;

public sealed class NativeExecutionBoundaryRouteTests
{
    /// <summary>
    /// On an empty data folder the boundary's status answers stopped with no host executable, and
    /// a start with no host to run answers with the failure instead of throwing.
    /// </summary>
    [Fact]
    public async Task Status_and_start_answer_without_a_native_host()
    {
        await using var api = await ApiHost.StartAsync();

        var status = await api.Http.GetFromJsonAsync<JsonElement>("/api/native/execution-boundary/status");
        Assert.Equal("stopped", status.GetProperty("status").GetString());
        Assert.False(status.GetProperty("executableExists").GetBoolean());

        var start = await api.Http.PostAsync("/api/native/execution-boundary/start", null);
        Assert.Equal(HttpStatusCode.OK, start.StatusCode);
        var started = await start.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("failed", started.GetProperty("status").GetString());
        Assert.Contains("not found", started.GetProperty("error").GetString());
    }
}
