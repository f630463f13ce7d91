/*
 * Starts the API, stores one instrument group as a JSON file under the data folder, then runs a
 * prescreen over that group and a missing one and polls the run until it completes.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace WELVORO.Tests.Api;

public sealed class InstrumentGroupTests
{
    // A prescreen's group source reads the group's stored members; a group that is not stored
    // leaves a warning and the run goes on with the rest. Without a Massive key, fundamentals are
    // reported unavailable.
    [Fact]
    public async Task Prescreen_reads_a_stored_groups_members_warns_of_a_missing_group_and_needs_a_key_for_fundamentals()
    {
        await using var api = await ApiHost.StartAsync();
        Directory.CreateDirectory(Path.Combine(api.DataFolder, "instrument-groups"));
        await File.WriteAllTextAsync(Path.Combine(api.DataFolder, "instrument-groups", "tech.json"),
            """{"id":"tech","name":"Tech","members":[{"market":"nasdaq","symbol":"AAPL"},{"market":"nasdaq","symbol":"MSFT"}]}""");

        var capabilities = await api.Http.GetFromJsonAsync<JsonElement>("/api/screener/prescreen-capabilities");
        Assert.False(capabilities.GetProperty("fundamentalsAvailable").GetBoolean());

        using var started = await api.Http.PostAsJsonAsync("/api/screener/prescreens/run", new
        {
            name = "groups",
            sources = new[] { new { kind = "group", groupId = "tech" }, new { kind = "group", groupId = "none" } }
        });
        // The run starts asynchronously: the response is 202 Accepted with a run id to poll.
        Assert.Equal(HttpStatusCode.Accepted, started.StatusCode);
        var runId = (await started.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("runId").GetString();

        JsonElement run;
        var waited = 0;
        // Polls every 100 ms until the stage is completed or waited reaches 10,000, about 100
        // polls; the asserts below run either way.
        do
        {
            await Task.Delay(100);
            run = await api.Http.GetFromJsonAsync<JsonElement>($"/api/screener/prescreens/runs/{runId}");
        }
        while (run.GetProperty("stage").GetString() != "completed" && (waited += 100) < 10_000);

        // Rows follow the stored member order, and the missing group adds only a warning that
        // quotes its id.
        Assert.Equal(["AAPL", "MSFT"], run.GetProperty("rows").EnumerateArray().Select(row => row.GetProperty("symbol").GetString()));
        Assert.Contains("\"none\"", run.GetProperty("warnings")[0].GetString());
    }
}
