/*
 * Exposes a public async stream of JSON elements for an endpoint by forwarding to the shared
 * enumeration routine with fixed options.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Archive;

internal sealed partial class ApiClient : IDisposable
{
    /// <summary>
    /// The EnumeratorCancellation attribute lets a token supplied through WithCancellation reach
    /// this parameter.
    /// </summary>
    public async IAsyncEnumerable<JsonElement> SendJsonAsync(string endpoint,
        IReadOnlyDictionary<string, string> parameters,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Passes fixed false flags and null, and each element is yielded as it arrives;
        // ConfigureAwait(false) skips resuming on the caller's synchronization context.
        await foreach (var element in EnumerateCore(endpoint, parameters, false, cancellationToken, false, false, null)
                           .ConfigureAwait(false))
            yield return element;
    }
}
