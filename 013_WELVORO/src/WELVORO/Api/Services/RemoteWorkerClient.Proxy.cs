/*
 * Calls a remote worker through the shared _http client: two typed queries read JSON with
 * ReadJsonOptions, and two proxy methods pass back the raw status code, content type and body
 * text. The typed queries handle failure differently: the status query logs and rethrows, while
 * the plugin-hash query logs a warning and returns null.
 */
using System.Net;
using System.Net.Http.Headers;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;

namespace WELVORO.Api.Services;

public sealed partial class RemoteWorkerClient : IDisposable
{
    public async Task<OptimizationStatusResponse?> GetOptimizationStatusAsync(string optimizationId, CancellationToken ct = default(CancellationToken))
    {
        try
        {
            using HttpResponseMessage response = await _http.GetAsync(Resources.ProviderCatalog.ELe() + optimizationId, ct);
            // A 404 means the worker has no such optimization, so it returns null. Any other error
            // status throws from EnsureSuccessStatusCode and is logged, then rethrown.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
            response.EnsureSuccessStatusCode();
            return await WelvoroJsonSerializer.ReadFromJsonAsync<OptimizationStatusResponse>(response.Content, ReadJsonOptions, ct);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, Resources.ProviderCatalog.ElT(), configuration.Name);
            throw;
        }
    }

    public async Task<PluginHashResponse?> GetPluginHashAsync(string type, CancellationToken ct = default(CancellationToken))
    {
        try
        {
            HttpResponseMessage response = await _http.GetAsync(Resources.ProviderCatalog.Elt() + type + Resources.ProviderCatalog.ElU(), ct);
            // Any non-success status becomes null without logging.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            return await WelvoroJsonSerializer.ReadFromJsonAsync<PluginHashResponse>(response.Content, ReadJsonOptions, ct);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, Resources.ProviderCatalog.Elu(), configuration.Name);
            // Every exception, including cancellation, is turned into null here instead of
            // reaching the caller.
            return null;
        }
    }

    public async Task<(int StatusCode, string ContentType, string Body)> ProxyPostAsync(string path, byte[] body, string contentType, CancellationToken ct = default(CancellationToken))
    {
        using ByteArrayContent content = new ByteArrayContent(body);
        // An invalid contentType makes the MediaTypeHeaderValue constructor throw before any
        // request is sent.
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        using HttpResponseMessage response = await _http.PostAsync(path, content, ct);
        string responseBody = await response.Content.ReadAsStringAsync(ct);
        // Error statuses are not thrown; they come back as data. A response with no Content-Type
        // gets a fallback resource string.
        return ((int)response.StatusCode, response.Content.Headers.ContentType?.ToString() ?? Resources.ProviderCatalog.BZe(), responseBody);
    }

    public async Task<(int StatusCode, string ContentType, string Body)> ProxyGetAsync(string pathAndQuery, CancellationToken ct = default(CancellationToken))
    {
        using HttpResponseMessage response = await _http.GetAsync(pathAndQuery, ct);
        string responseBody = await response.Content.ReadAsStringAsync(ct);
        return ((int)response.StatusCode, response.Content.Headers.ContentType?.ToString() ?? Resources.ProviderCatalog.BZe(), responseBody);
    }
}
