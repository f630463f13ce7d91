/*
 * Streams JSON items from a paged endpoint inside one async enumeration. Each pass builds the page
 * URI and records its canonical form to detect a repeated page. It then fetches the page either as
 * a raw result or as plain JSON, and yields clones of the page's array items. Query overrides
 * reach only the first request. LoadPageAsync fetches a single page and pairs its document with
 * the next-page URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;

namespace Archive
{
    internal sealed partial class ApiClient : IDisposable
    {
        private async IAsyncEnumerable<JsonElement> EnumerateCore(string request, IReadOnlyDictionary<string, string> queryOverrides, bool includeRawPages, [EnumeratorCancellation] CancellationToken cancellationToken, bool autoFollowPages, bool allowMissingItems, Action<JsonElement, int, bool> pageCallback)
        {
            string content = request;
            // Ordinal set of canonical URIs already fetched; a repeat throws InvalidDataException
            // rather than looping forever.
            HashSet<string> visitedPages = new HashSet<string>(StringComparer.Ordinal);

            while (!string.IsNullOrWhiteSpace(content))
            {
                Uri pageUri = BuildUri(content, queryOverrides);
                if (!visitedPages.Add(CanonicalizeUri(pageUri)))
                    throw new InvalidDataException(Resources.Messages.pQ() + pageUri.GetLeftPart(UriPartial.Path) + Resources.Messages.ah());

                RequestResult pageResult = includeRawPages
                    ? await SendRequestAsync(content, queryOverrides, cancellationToken, autoFollowPages).ConfigureAwait(false)
                    : new RequestResult(await SendJsonAsync(content, queryOverrides, cancellationToken).ConfigureAwait(false), null);

                // Disposing the result frees its JsonDocument, so nothing yielded may still
                // reference it.
                using (pageResult)
                {
                    JsonElement property = pageResult.Document.RootElement;
                    bool isPagesArray = property.TryGetProperty(Resources.Messages.EN(), out JsonElement pages) && pages.ValueKind == JsonValueKind.Array;
                    if (!isPagesArray && !allowMissingItems)
                        throw new InvalidDataException(Resources.Messages.pq());

                    // Only a page carrying the array advances content; a null or blank value from
                    // ReadStringValue ends the loop.
                    if (isPagesArray)
                        content = ReadStringValue(property);

                    if (isPagesArray || IsSuccessCode(property, pages))
                        pageCallback?.Invoke(property, isPagesArray ? pages.GetArrayLength() : 0, content != null);

                    if (isPagesArray)
                    {
                        foreach (JsonElement page in pages.EnumerateArray())
                            yield return page.Clone();
                    }

                    // Later pages are requested from content as returned, without the caller's
                    // overrides.
                    queryOverrides = null;
                }
            }
        }

        private async Task<RequestResult> LoadPageAsync(string request, IReadOnlyDictionary<string, string> queryOverrides, CancellationToken cancellationToken)
        {
            (JsonDocument doc, string nextPageUrl) = await SendWithStatusAsync(request, queryOverrides, true, cancellationToken, false, null, false).ConfigureAwait(false);
            return new RequestResult(doc, nextPageUrl);
        }
    }
}
