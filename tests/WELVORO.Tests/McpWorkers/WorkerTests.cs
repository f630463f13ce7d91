/*
 * Starts real API hosts to check how remote workers are added, checked, removed, saved, and read
 * back on the next start. The saved list lives in the folder named by the connection-file
 * environment variable, so the constructor points that variable at a temporary folder and Dispose
 * restores it. The collection attribute keeps other tests that change process environment from
 * running at the same time.
 */
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.McpWorkers;

/// <summary>Workers are saved in the customer folder, the connection-file variable's folder, so these run alone.</summary>
[Collection(ProcessEnvironmentCollection.Name)]
public sealed class WorkerTests : IDisposable
{
    private readonly string _customerFolder = Directory.CreateTempSubdirectory("api-customer-").FullName;
    /// <summary>
    /// Holds the variable's value from before the test, possibly null, so Dispose can put it back.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable(LocalApiConnectionFile.EnvironmentVariableName);

    public WorkerTests() => Environment.SetEnvironmentVariable(LocalApiConnectionFile.EnvironmentVariableName, _customerFolder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(LocalApiConnectionFile.EnvironmentVariableName, _previous);
        Directory.Delete(_customerFolder, recursive: true);
    }

    [Fact]
    public async Task A_worker_added_at_a_second_api_on_loopback_answers_is_listed_and_is_read_back_at_the_next_start()
    {
        // The worker is another machine running this API: here a second API on this machine.
        await using var worker = await ApiHost.StartAsync();
        await using (var api = await ApiHost.StartAsync())
        {
            // The configuration's RemoteWorkers list changes in place as workers are added, so it
            // can be checked after each call.
            var workers = api.App.Services.GetRequiredService<WelvoroConfiguration>().RemoteWorkers!;
            Assert.Empty(workers);
            var service = api.App.Services.GetRequiredService<WorkerManagementService>();

            // The name is trimmed before it is stored.
            Assert.True((await service.AddWorkerAsync(new RemoteWorkerConfiguration { Name = " blade-1 ", Url = worker.BaseUrl.ToString() })).IsSuccess);
            Assert.Equal("blade-1", Assert.Single(workers).Name);
            // Names are compared without regard to case, so "BLADE-1" clashes with "blade-1".
            Assert.True((await service.AddWorkerAsync(new RemoteWorkerConfiguration { Name = "BLADE-1", Url = worker.BaseUrl.ToString() })).IsConflict);
            // An ftp URL is refused.
            Assert.False((await service.AddWorkerAsync(new RemoteWorkerConfiguration { Name = "blade-2", Url = "ftp://127.0.0.1" })).IsSuccess);

            // The client is looked up by the stored name and must reach the second API.
            using var client = api.App.Services.GetRequiredService<RemoteWorkerClientFactory>().CreateClient("blade-1")!;
            Assert.True((await client.PingAsync(CancellationToken.None)).Healthy);

            var missing = await service.RemoveWorkerAsync("no-such-worker", CancellationToken.None);
            Assert.False(missing.IsSuccess);
            // The failure message names the worker that was asked for.
            Assert.Contains("no-such-worker", missing.Message);
        }

        // The first host has been disposed by now. A new host reads the saved workers back from
        // the customer folder.
        await using var restarted = await ApiHost.StartAsync();
        var saved = Assert.Single(restarted.App.Services.GetRequiredService<WelvoroConfiguration>().RemoteWorkers!);
        // The URLs are compared as Uri values rather than as strings.
        Assert.Equal(worker.BaseUrl, new Uri(saved.Url));
    }

    [Fact]
    public async Task An_unreachable_worker_is_removed_and_the_saved_list_follows()
    {
        await using var api = await ApiHost.StartAsync();
        var service = api.App.Services.GetRequiredService<WorkerManagementService>();
        // Nothing answers on loopback port 9, yet the worker is still added.
        Assert.True((await service.AddWorkerAsync(new RemoteWorkerConfiguration { Name = "gone", Url = "http://127.0.0.1:9" })).IsSuccess);

        Assert.True((await service.RemoveWorkerAsync("gone", CancellationToken.None)).IsSuccess);
        // After removing the only worker, the saved file holds an empty JSON array.
        Assert.Equal("[]", File.ReadAllText(Path.Combine(_customerFolder, WorkerManagementService.CustomerWorkersFileName)));
    }
}
