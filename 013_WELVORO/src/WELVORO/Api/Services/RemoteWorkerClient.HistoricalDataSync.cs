/*
 * Sends binary payloads to a remote worker over the shared HTTP client and reads back a typed JSON
 * reply. Each method labels the body as an octet stream, turns a non-success status into an
 * exception, and on any failure logs it with the worker's configured name before rethrowing it to
 * the caller unchanged.
 */
using System.Net.Http.Headers;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class RemoteWorkerClient : IDisposable
{
    public async Task<HistoricalDataSyncImportResponse> HistoricalDataSyncImportAsync(Stream content, CancellationToken cancellationToken)
    {
        try
        {
            // Disposing this content at the end of the method also disposes the caller's stream,
            // so the stream cannot be reused after the call.
            using var body = new StreamContent(content);
            body.Headers.ContentType = new MediaTypeHeaderValue(MalApiPaths.OctetStream);
            using var response = await _http.PostAsync(MalApiPaths.WorkerHistoricalDataSyncImport, body, cancellationToken);
            // A non-2xx status throws HttpRequestException here, which the catch below logs and
            // rethrows.
            response.EnsureSuccessStatusCode();
            return await WelvoroJsonSerializer.ReadFromJsonAsync<HistoricalDataSyncImportResponse>(response.Content, ReadJsonOptions, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, MalApiPaths.LogHistoricalDataSyncImportFailed, configuration.Name);
            // A bare throw keeps the original exception and stack trace for the caller.
            throw;
        }
    }

    public async Task<PluginLoadResult> LoadPluginAsync(byte[] dll, string? fileName, CancellationToken cancellationToken)
    {
        try
        {
            using var content = new ByteArrayContent(dll);
            content.Headers.ContentType = new MediaTypeHeaderValue(MalApiPaths.OctetStream);
            // The file name is appended to the path prefix as given; a null name leaves just the
            // prefix, since concatenating null adds nothing.
            var response = await _http.PostAsync(
                MalApiPaths.WorkerPluginsLoadPrefix + fileName,
                content,
                cancellationToken);
            response.EnsureSuccessStatusCode();
            return await WelvoroJsonSerializer.ReadFromJsonAsync<PluginLoadResult>(response.Content, ReadJsonOptions, cancellationToken);
        }
        catch (Exception ex)
        {
            // Both the file name and the worker name go into the log so a failed load can be
            // traced to one plugin on one worker.
            logger.LogError(ex, MalApiPaths.LogPluginLoadRemoteFailed, fileName, configuration.Name);
            throw;
        }
    }
}
