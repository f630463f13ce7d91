/*
 * Fetches a JSON response and returns the array under one root property as cloned elements that
 * outlive the disposed response document.
 */
using System.Text.Json;

namespace Archive;

internal sealed partial class ApiClient
{
    /// <summary>
    /// When fallback is true the request goes through SendRequestAsync with compact; otherwise
    /// compact is ignored and the SendJsonAsync result is wrapped.
    /// </summary>
    private async Task<JsonElement[]> GetElementsAsync(string path, IReadOnlyDictionary<string, string> queryParams, bool fallback,
    bool compact, CancellationToken ct)
    {
        using RequestResult result = fallback
            ? await SendRequestAsync(path, queryParams, ct, compact).ConfigureAwait(false)
            : new RequestResult(await SendJsonAsync(path, queryParams, ct).ConfigureAwait(false), null);
        JsonElement root = result.Document.RootElement;
        if (root.TryGetProperty(Resources.Messages.EN(), out JsonElement data) && data.ValueKind == JsonValueKind.Array)
        {
            ReadStringValue(root);
            JsonElement[] elements = new JsonElement[data.GetArrayLength()];
            int index = 0;
            foreach (JsonElement element in data.EnumerateArray())
            {
                // Cloning is required because disposing result releases the document that uncloned
                // elements would reference.
                elements[index++] = element.Clone();
            }

            return elements;
        }

        // This is reached when the property is missing or holds a non-array value such as an
        // object or null.
        throw new InvalidDataException(Resources.Messages.pq());
    }
}
