/*
 * Pairs a parsed JSON response with its provider status string and ties the response's lifetime to
 * disposal. The client streams JSON elements by delegating to EnumerateCore, and disposes its HTTP
 * client once.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Text.Json;

namespace Archive;

/// <summary>
/// HTTP transport for Massive REST requests.
/// </summary>
internal sealed partial class ApiClient : IDisposable
{
    /// <summary>
    /// Owns the JsonDocument it is given, so Document and its elements must not be read after
    /// Dispose.
    /// </summary>
    internal sealed class RequestResult : IDisposable
    {
        private readonly JsonDocument document;
        private readonly string providerStatus;

        public RequestResult(JsonDocument document, string providerStatus)
        {
            // A null document is rejected, but a null providerStatus is stored as given.
            this.document = document ?? throw new ArgumentNullException(nameof(document));
            this.providerStatus = providerStatus;
        }

        public JsonDocument Document => document;

        public string ProviderStatus => providerStatus;

        public void Dispose()
        {
            document.Dispose();
        }
    }

    public void Dispose()
    {
        // The disposed flag makes repeat calls no-ops, so httpClient is disposed once.
        if (disposed)
        {
            return;
        }

        disposed = true;
        httpClient.Dispose();
    }

    internal async IAsyncEnumerable<JsonElement> EnumerateAllAsync(
        string endpoint,
        IReadOnlyDictionary<string, string>? parameters,
        [EnumeratorCancellation] CancellationToken cancellationToken,
        bool includeDetails)
    {
        // Forwards the token and includeDetails, with the other arguments fixed to true, false and
        // null.
        await foreach (var element in EnumerateCore(endpoint, parameters, true, cancellationToken, false, includeDetails, null).ConfigureAwait(false))
        {
            yield return element;
        }
    }
}
