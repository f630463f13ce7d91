using System.Net.Http.Headers;
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;

namespace WELVORO.Api.Services;

/// <summary>Creates clients for the remote workers configured under <c>RemoteWorkers</c>, by name.</summary>
public sealed partial class RemoteWorkerClientFactory(WelvoroConfiguration configuration, ILoggerFactory loggerFactory)
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    /// <summary>True when an enabled worker of that name is configured.</summary>
    /// <summary>Every configured worker, enabled or not.</summary>
    public IReadOnlyList<RemoteWorkerConfiguration> Workers => configuration.RemoteWorkers ?? [];

    public bool IsWorkerAvailable(string workerName) => Find(workerName) is { Enabled: true };

    /// <summary>A client for an enabled worker, or null when none of that name is configured and enabled.</summary>
    public RemoteWorkerClient? CreateClient(string workerName, bool enableRetries = false) =>
        Find(workerName) is { Enabled: true } worker ? Create(worker) : null;

    /// <summary>
    /// A client even for a disabled worker, so work already running there can still be stopped,
    /// read or cleaned up; null only when no worker of that name is configured.
    /// </summary>
    public RemoteWorkerClient? CreateClientForSafetyOrCleanup(string workerName, bool enableRetries = false) =>
        Find(workerName) is { } worker ? Create(worker) : null;

    /// <summary>The configured worker of that name, enabled or not; null when none is configured.</summary>
    public RemoteWorkerConfiguration? GetWorkerConfig(string workerName) => Find(workerName);

    private RemoteWorkerConfiguration? Find(string workerName) =>
        string.IsNullOrWhiteSpace(workerName)
            ? null
            : configuration.RemoteWorkers?.FirstOrDefault(worker => string.Equals(worker.Name, workerName.Trim(), StringComparison.OrdinalIgnoreCase));

    private RemoteWorkerClient Create(RemoteWorkerConfiguration worker)
    {
        var http = new HttpClient
        {
            BaseAddress = new Uri(worker.Url),
            Timeout = TimeSpan.FromSeconds(Math.Max(1, worker.TimeoutSeconds))
        };
        if (!string.IsNullOrWhiteSpace(worker.AccessTokenFilePath))
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
                BearerTokenFile.Read(worker.AccessTokenFilePath, "RemoteWorkers:" + worker.Name + ":AccessTokenFilePath"));
        return new RemoteWorkerClient(http, worker, loggerFactory.CreateLogger<RemoteWorkerClient>(), PollInterval, null);
    }
}
