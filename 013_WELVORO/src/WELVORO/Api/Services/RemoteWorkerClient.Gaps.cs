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
    private async Task<HistoricalDataSyncImportResponse?> ywx(string path, HttpContent content, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsync(path, content, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await WelvoroJsonSerializer.ReadFromJsonAsync<HistoricalDataSyncImportResponse>(response.Content, ReadJsonOptions, cancellationToken).ConfigureAwait(false);
    }
}
