using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

public sealed partial class RemoteWorkerClient
{
    private static readonly JsonSerializerOptions WriteJsonOptions = WelvoroJsonSerializer.Options;
    private static readonly JsonSerializerOptions ReadJsonOptions = WelvoroJsonSerializer.Options;

    /// <summary>How long a streamed transfer may make no progress, the worker's configured timeout.</summary>
    private readonly TimeSpan _streamIdleTimeout;

    public RemoteWorkerClient(
        HttpClient http,
        RemoteWorkerConfiguration configuration,
        ILogger<RemoteWorkerClient> logger,
        TimeSpan pollInterval,
        Func<IReadOnlyList<LoadedPluginSourcePayload>>? loadedPluginSourcesProvider)
    {
        _http = http;
        this.configuration = configuration;
        this.logger = logger;
        _pollInterval = pollInterval;
        _streamIdleTimeout = TimeSpan.FromSeconds(Math.Max(1, configuration.TimeoutSeconds));
        _loadedPluginSourcesProvider = loadedPluginSourcesProvider;
    }

    /// <summary>The plugin sources this process has loaded; none when no provider was given.</summary>
    private IReadOnlyList<LoadedPluginSourcePayload> GetLoadedPluginSources() =>
        _loadedPluginSourcesProvider?.Invoke() ?? Array.Empty<LoadedPluginSourcePayload>();

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _http.Dispose();
    }

    /// <summary>Posts a body to the worker and reads its JSON answer; a failure status throws.</summary>
    private async Task<HistoricalDataSyncImportResponse?> PostForImportAsync(string path, HttpContent content, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsync(path, content, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await WelvoroJsonSerializer.ReadFromJsonAsync<HistoricalDataSyncImportResponse>(response.Content, ReadJsonOptions, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The worker's heartbeat snapshot; null when the worker does not serve one (404) or cannot be
    /// reached. An error status and a timeout throw.
    /// </summary>
    /// <summary>The worker's configured name.</summary>
    public string WorkerName => configuration.Name;

    public async Task<WorkerTelemetryResponse?> GetWorkerTelemetryAsync(CancellationToken cancellationToken = default)
    {
        HttpResponseMessage response;
        try
        {
            response = await _http.GetAsync(MalApiPaths.WorkerTelemetry, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (ex.StatusCode is null)
        {
            logger.LogDebug(ex, "Worker {WorkerName} is unreachable for telemetry", configuration.Name);
            return null;
        }

        using (response)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return null;
            response.EnsureSuccessStatusCode();
            return await WelvoroJsonSerializer.ReadFromJsonAsync<WorkerTelemetryResponse>(response.Content, ReadJsonOptions, cancellationToken).ConfigureAwait(false);
        }
    }

    // Stand-in: starting, stopping and service control act on the worker's host, which this
    // client reaches only through the worker's own HTTP API; a host that other machines command is
    // not rebuilt. The callers fall back to SSH and to their failure paths.
    public Task<WorkerOperationResult> StartAsync(string executablePath, CancellationToken cancellationToken) =>
        Task.FromResult(WorkerOperationResult.Failure($"Worker '{configuration.Name}' has no control channel to start {executablePath}."));

    public Task<WorkerOperationResult> StopAsync(CancellationToken cancellationToken) =>
        Task.FromResult(WorkerOperationResult.Failure($"Worker '{configuration.Name}' has no control channel to stop its process."));

    public Task<WorkerOperationResult> StartWindowsServiceAsync(CancellationToken cancellationToken, bool wait) =>
        throw new InvalidOperationException($"Worker '{configuration.Name}' has no control channel for its service.");

    public Task<WorkerOperationResult> StopWindowsServiceAsync(CancellationToken cancellationToken, bool wait) =>
        throw new InvalidOperationException($"Worker '{configuration.Name}' has no control channel for its service.");
}
