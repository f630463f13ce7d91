using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Mcp;
using WELVORO.Api.Services.DataOps;
using WELVORO.CTrader.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.Downloads;

/// <summary>The download host as the API's start joins it.</summary>
public sealed class DownloadHostTests
{
    private static McpObservedRequest Request(string client, int status, long durationMs = 0) =>
        new(client, null, "tester", "agent", "http", "127.0.0.1", "tools/call", "list_jobs", status, durationMs, "tools/call list_jobs", DateTime.UtcNow);

    /// <summary>
    /// An MCP request observed from its start to its end shows on the status route: in flight (102),
    /// then with its status, and its client counted once.
    /// </summary>
    [Fact]
    public async Task An_observed_mcp_request_shows_on_the_status_route()
    {
        await using var api = await ApiHost.StartAsync();
        var control = api.App.Services.GetRequiredService<McpServerControlService>();
        Assert.True(control.TryAuthorizeHttpRequest(IPAddress.Loopback, out _, out _));

        var token = control.BeginObservedRequest(Request("client-a", 102));
        var running = await api.Http.GetFromJsonAsync<JsonElement>("/api/mcp/status");
        Assert.Equal(102, running.GetProperty("recentRequests")[0].GetProperty("statusCode").GetInt32());

        control.CompleteObservedRequest(token, Request("client-a", 200, 15));
        var done = await api.Http.GetFromJsonAsync<JsonElement>("/api/mcp/status");
        Assert.Equal(200, done.GetProperty("recentRequests")[0].GetProperty("statusCode").GetInt32());
        var client = Assert.Single(done.GetProperty("clients").EnumerateArray());
        Assert.Equal(1, client.GetProperty("requestCount").GetInt32());
        Assert.Equal(15, done.GetProperty("hourlyActivity").GetProperty("p50Ms").GetInt64());
    }

    /// <summary>
    /// A caller off this machine is refused while only loopback clients may call, a disabled server
    /// refuses everyone, and a refused request is logged as an error; the log keeps the newest
    /// Mcp:MaxRecentRequests entries.
    /// </summary>
    [Fact]
    public async Task Mcp_callers_are_refused_by_the_settings_and_the_log_keeps_the_newest()
    {
        await using (var api = await ApiHost.StartAsync("--Mcp:MaxRecentRequests=2"))
        {
            var control = api.App.Services.GetRequiredService<McpServerControlService>();
            Assert.False(control.TryAuthorizeHttpRequest(IPAddress.Parse("192.0.2.7"), out var status, out _));
            Assert.Equal(403, status);

            control.RecordObservedRequest(Request("client-a", 403));
            control.RecordObservedRequest(Request("client-b", 200));
            control.RecordObservedRequest(Request("client-c", 200));
            var state = control.GetStatus();
            Assert.Equal(["client-c", "client-b"], state.RecentRequests.Select(entry => entry.ClientKey));
            Assert.Equal(1, state.HourlyActivity.Errors);
        }

        await using (var api = await ApiHost.StartAsync("--Mcp:Enabled=false"))
        {
            var control = api.App.Services.GetRequiredService<McpServerControlService>();
            Assert.False(control.TryAuthorizeHttpRequest(IPAddress.Loopback, out var status, out _));
            Assert.Equal(503, status);
        }
    }

    /// <summary>
    /// A download's results against the files before it wrote: a symbol whose file changed is updated,
    /// one left alone unchanged (a write after the job's final capture is not its own), a failed one
    /// carries its error, and while the job runs its current symbol is downloading.
    /// </summary>
    [Fact]
    public async Task Download_results_compare_the_files_with_the_baseline()
    {
        await using var api = await ApiHost.StartAsync();
        var library = api.App.Services.GetRequiredService<DataLibraryService>();
        var folder = Directory.CreateDirectory(Path.Combine(api.DataFolder, "ctrader")).FullName;
        File.WriteAllText(Path.Combine(folder, "EURUSD_m1.csv"), "t,o\n");
        File.WriteAllText(Path.Combine(folder, "GBPUSD_m1.csv"), "t,o\n");
        string[] symbols = ["EURUSD", "GBPUSD", "USDJPY"];
        library.CaptureDownloadBaseline("job-1", "ctrader", "Minute", symbols, null);
        File.SetLastWriteTimeUtc(Path.Combine(folder, "EURUSD_m1.csv"), DateTime.UtcNow.AddMinutes(5));
        var errors = new Dictionary<string, string> { ["USDJPY"] = "no such symbol" };

        var running = library.BuildDownloadResults("job-1", errors, "GBPUSD", completed: false)!;
        Assert.Equal(["updated", "downloading", "failed"], running.Select(result => result.Status));

        library.CaptureDownloadBaseline("job-1", "ctrader", "Minute", symbols, null);
        File.SetLastWriteTimeUtc(Path.Combine(folder, "GBPUSD_m1.csv"), DateTime.UtcNow.AddMinutes(10));
        var done = library.BuildDownloadResults("job-1", errors, "GBPUSD", completed: true)!;
        Assert.Equal(["updated", "unchanged", "failed"], done.Select(result => result.Status));
        Assert.Equal("no such symbol", done[2].Error);
        Assert.Null(library.BuildDownloadResults("job-2", null, null, true));
    }

    /// <summary>
    /// The start registers the shared cTrader data service through the download host; building it
    /// logs the CTrader section through Localization.Messages.dBB() (Program.Downloads.CTrader.cs:121) and stops there.
    /// </summary>
    [Fact]
    public async Task The_shared_ctrader_data_service_stops_at_the_hidden_table()
    {
        await using var api = await ApiHost.StartAsync();

        var stop = Record.Exception(() => api.App.Services.GetRequiredService<CTraderDataService>());

        Assert.NotNull(stop);
        Assert.IsNotType<InvalidOperationException>(stop);
        Assert.Contains("Localization.Messages", stop.StackTrace);
    }
}
