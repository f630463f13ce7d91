/*
 * Two wrappers fetch a path with query parameters through SendWithStatusAsync: one returns the
 * parsed JSON with its request id, the other returns the JSON alone.
 */
using System.Text.Json;

namespace Archive;

internal sealed partial class ApiClient : IDisposable {
    /// <summary>
    /// Unlike GetJsonDocumentAsync, this passes true as the third argument and forwards the
    /// caller's isCached flag instead of a fixed false.
    /// </summary>
    public async Task<RequestResult> SendRequestAsync(string path, IReadOnlyDictionary<string, string> queryParameters, CancellationToken cancellationToken, bool isCached) {
        (JsonDocument document, string requestId) = await this.SendWithStatusAsync(path, queryParameters, true, cancellationToken, false, null, isCached).ConfigureAwait(false);
        // The disposable JsonDocument is handed to the caller inside the result.
        return new RequestResult(document, requestId);
    }

    /// <summary>
    /// Fetches a Massive path as JSON and returns only the response document,
    /// dropping the request id.
    /// </summary>
    public async Task<JsonDocument> GetJsonDocumentAsync(string path, IReadOnlyDictionary<string, string> queryParameters, CancellationToken cancellationToken) {
        (JsonDocument document, _) = await this.SendWithStatusAsync(path, queryParameters, false, cancellationToken, false, null, false).ConfigureAwait(false);
        return document;
    }
}
