/*
 * Downloads quote records for one symbol and day, one security window at a time, and streams them
 * into a compact archive directory. It also builds a manifest and a list of segments, one segment
 * per window. If the load options report an interval for a window, that window's segment records
 * only the reason and no request is made. Otherwise the method follows next-page links from the
 * first response until none is returned, checking each page's shape, size, link and timestamp
 * order. Records are handed to WriteManifestAsync in batches, and the target, manifest and
 * segments are returned together.
 */
using WELVORO.Data.Loading;
using System.Buffers.Binary;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace WELVORO.Massive
{
    public sealed partial class MassiveDataService : IDisposable
    {
        private async Task<ArchiveRequest> ReadQuotesAsync(DateTime d, (DateTime From, DateTime To) range,
            string symbol, string selectionFingerprint, IReadOnlyList<SecurityWindowGroup> securityWindows,
            string objectKeyPrefix, LoadOptions options, CancellationToken ct)
        {
            // The target directory is resolved once here, and EnsureFreeSpace checks it again
            // before every page request.
            var target = ResolveSafePath(CompactTradeArchive.DirectoryFor(CompactTradeArchive.Root(archiveRoot), symbol, DateOnly.FromDateTime(d)));
            var baseUri = new Uri(configuration.BaseUrl.TrimEnd('/') + Resources.Messages.dZ(), UriKind.Absolute);
            var path = Resources.Messages.kB() + Uri.EscapeDataString(symbol);
            var endpoint = new Uri(baseUri, path.TrimStart('/'));
            var manifest = new CompactTradeArchive.Manifest
            {
                Symbol = symbol,
                StartUtc = range.From,
                EndUtc = range.To,
                Transport = Resources.Messages.bK(),
                SelectionFingerprint = selectionFingerprint,
                SourceOrdinalBasis = Resources.Messages.kA(),
                SelectionWindows = securityWindows.Select(ToSelectionWindow).ToList(),
                UnverifiedSelectionWindows = new List<CompactTradeArchive.SelectionWindow>()
            };
            // This is set after the initializer because it reads manifest.Generation from the
            // object just created.
            manifest.SourceObjectKey = objectKeyPrefix + Resources.Messages.dZ() + symbol + Resources.Messages.dZ() + manifest.Generation;
            var segments = new List<ArchiveSegment>(securityWindows.Count);
            // lastNs persists across all windows and pages, so timestamps may never decrease
            // anywhere in the call. For example, if a page ends at 500 and the next record is 499,
            // the call throws.
            long lastNs = long.MinValue;
            foreach (var window in securityWindows)
            {
                ct.ThrowIfCancellationRequested();
                var unavailable = options?.FindInterval(symbol, Resources.Messages.bk(), window.FromUtc, window.ToUtc);
                if (unavailable is not null)
                {
                    // options is non-null here because unavailable can only be non-null when
                    // options is non-null. The segment carries the reason and no pages, and the
                    // window is also listed as unverified.
                    segments.Add(new ArchiveSegment(window, options!.Sha256, unavailable.Reason, Array.Empty<PageInfo>()));
                    manifest.UnverifiedSelectionWindows.Add(ToSelectionWindow(window));
                    continue;
                }
                var fromNs = CompactTradeArchive.ToNs(window.FromUtc);
                var toNs = CompactTradeArchive.ToNs(window.ToUtc);
                var pages = new List<PageInfo>();
                var visited = new HashSet<string>(StringComparer.Ordinal);
                string? next = path;
                // Range parameters go only with the first request of a window. They are cleared
                // after each page because next links carry their own query.
                IReadOnlyDictionary<string, string>? query = BuildQueryParameters(window.FromUtc, window.ToUtc);
                while (next != null)
                {
                    ct.ThrowIfCancellationRequested();
                    EnsureFreeSpace(target, FilteredArchiveDiskReserve);
                    var requestUrl = BuildRequestUrl(next, query);
                    // A window may yield at most 4096 pages. Together with the revisit check
                    // below, this stops paging that loops or never ends.
                    if (pages.Count == 4096) throw CreateInvalidValueException(symbol, d, Resources.Messages.Nw());
                    if (!visited.Add(requestUrl)) throw CreateInvalidValueException(symbol, d, Resources.Messages.Nw());
                    using var doc = await RestClient.GetJsonDocumentAsync(next, query, ct).ConfigureAwait(false);
                    var root = doc.RootElement;
                    // Each response must hold an array of at most 50000 records, or the load
                    // fails.
                    if (!root.TryGetProperty(Resources.Messages.EN(), out var returned) ||
                        returned.ValueKind != JsonValueKind.Array ||
                        returned.GetArrayLength() > 50000)
                        throw CreateInvalidValueException(symbol, d, Resources.Messages.NX());
                    next = global::Archive.ApiClient.ReadStringValue(root);
                    if (next != null)
                    {
                        // After filtering, the link must resolve to the same scheme, host, port
                        // and path as the endpoint, with no user info or fragment. An empty page
                        // that still offers a next link is also rejected.
                        next = FilterUrlQuery(next);
                        if (returned.GetArrayLength() == 0 ||
                            !Uri.TryCreate(baseUri, next, out var nextUri) ||
                            nextUri.Scheme != endpoint.Scheme ||
                            nextUri.IdnHost != endpoint.IdnHost ||
                            nextUri.Port != endpoint.Port ||
                            nextUri.UserInfo.Length != 0 || nextUri.AbsolutePath != endpoint.AbsolutePath ||
                            nextUri.Fragment.Length != 0)
                            throw CreateInvalidValueException(symbol, d,
                                Resources.Messages.Nx());
                    }
                    long? firstNs = null;
                    long? pageLastNs = null;
                    // Capacity is capped at the 10000-record flush threshold used below.
                    var streamedRecords = new List<Dictionary<string, string>>(Math.Min(10000, returned.GetArrayLength()));
                    foreach (var rrecord in returned.EnumerateArray())
                    {
                        ct.ThrowIfCancellationRequested();
                        Dictionary<string, string> fields;
                        long timestampNs;
                        try
                        {
                            fields = FlattenJsonFields(rrecord, symbol, out timestampNs, true);
                        }
                        catch (InvalidDataException invalid)
                        {
                            // The error is wrapped again to add the symbol and date to its message
                            // while keeping the original as the inner exception.
                            throw new InvalidDataException(Resources.Messages.bn() + symbol + Resources.Messages.bO() +
                                d.ToString(Resources.Messages.W()) + Resources.Messages.bo() + invalid.Message, invalid);
                        }
                        // Windows are half-open, so a record stamped exactly at ToUtc is rejected.
                        if (timestampNs < fromNs || timestampNs >= toNs || timestampNs < lastNs)
                            throw CreateInvalidValueException(symbol, d, Resources.Messages.NY());
                        firstNs ??= timestampNs;
                        lastNs = timestampNs;
                        pageLastNs = timestampNs;
                        streamedRecords.Add(fields);
                        // A batch is written as soon as it reaches 10000 records.
                        if (streamedRecords.Count == 10000)
                            await WriteManifestAsync(target, manifest, streamedRecords, ct).ConfigureAwait(false);
                    }
                    // This writes whatever the page left after the in-loop flushes, even a short
                    // or empty batch.
                    await WriteManifestAsync(target, manifest, streamedRecords, ct).ConfigureAwait(false);
                    // Pages are numbered from 1. The hash covers the page's raw JSON text, and the
                    // next URL is stored without the first request's query.
                    pages.Add(new PageInfo(pages.Count + 1, returned.GetArrayLength(), firstNs, pageLastNs, requestUrl,
                        MassiveQuoteArchive.ComputeSha256Hex(Encoding.UTF8.GetBytes(root.GetRawText())),
                        next == null ? null : BuildRequestUrl(next, null)));
                    query = null;
                }
                // A fetched window has no options hash and no reason, only its pages.
                segments.Add(new ArchiveSegment(window, null, null, pages));
            }
            return new ArchiveRequest(target, manifest, segments);
        }
    }
}
