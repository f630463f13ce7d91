/*
 * Downloads one symbol's records for a time window from a paged JSON endpoint. It follows each
 * response's next link until none remains, checking every page and row. Each non-empty page's
 * results array is gzip-compressed and written into a region of a shared output file, claimed by
 * advancing the shared Offset. The method returns a summary listing every written page's location,
 * size, row count and hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Data;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private sealed partial class SourceArchiveLoader
    {
        private async Task<ArchiveSummary> FetchSourceAsync(SymbolScope request, CancellationToken cancellationToken)
        {
            var fromNanos = MassiveQuoteArchive.ToUnixNanoseconds(request.FromUtc);
            var toNanos = MassiveQuoteArchive.ToUnixNanoseconds(request.ToUtc);
            var pathPrefix = string.Concat(Resources.Messages.kn(), Uri.EscapeDataString(request.Symbol));
            string? path = pathPrefix;
            Dictionary<string, string>? query = MassiveDataService.BuildQueryParameters(request.FromUtc, request.ToUtc);
            query[Resources.Messages.dm()] = Resources.Messages.km();
            // Holds each full request URL, so a next link that repeats an earlier request throws
            // instead of looping forever.
            var seenRequests = new HashSet<string>(StringComparer.Ordinal);
            var segments = new List<ArchivePage>();
            long totalRows = 0;
            long observations = 0;
            // Both start at long.MaxValue so the first row passes the order check; rows must then
            // strictly descend by (timestamp, sequence), e.g. (100,5) then (100,4) passes, but a
            // repeated (100,5) or a later 101 throws.
            long lastTimestamp = long.MaxValue;
            long lastSequence = long.MaxValue;

            while (path != null)
            {
                if (!seenRequests.Add(Owner.BuildRequestUrl(path, query)))
                    throw new InvalidDataException(Resources.Messages.rf());

                using var document = await Owner.RestClient.GetJsonDocumentAsync(path, query, cancellationToken).ConfigureAwait(false);
                var root = document.RootElement;
                // A page must carry a results array of at most 50,000 entries.
                if (!root.TryGetProperty(Resources.Messages.EN(), out var results) || results.ValueKind != JsonValueKind.Array || results.GetArrayLength() > 50_000)
                    throw new InvalidDataException(Resources.Messages.kp());

                var rowCount = results.GetArrayLength();
                path = global::Archive.ApiClient.ReadStringValue(root);
                // Later requests send no separate query; they use only what FilterUrlQuery leaves
                // in the next path.
                query = null;
                if (path != null)
                {
                    path = MassiveDataService.FilterUrlQuery(path);
                    // A next link after an empty page, or one that resolves against BaseUrl to a
                    // path other than the first request's, is rejected.
                    if (rowCount == 0 || new Uri(new Uri(Owner.configuration.BaseUrl), path).AbsolutePath != pathPrefix)
                        throw new InvalidDataException(Resources.Messages.kQ());
                }

                foreach (var element in results.EnumerateArray())
                {
                    var timestamp = MassiveDataService.ReadPositiveLong(element, Resources.Messages.bx(), request.Symbol);
                    var sequence = MassiveDataService.GetOptionalInt64(element, Resources.Messages.CE());
                    if (!sequence.HasValue)
                        throw new InvalidDataException(Resources.Messages.rG());

                    var sequenceNumber = sequence.Value;
                    // Timestamps must fall in the half-open window: fromNanos is allowed, toNanos
                    // is not.
                    if (timestamp < fromNanos || timestamp >= toNanos)
                        throw new InvalidDataException(Resources.Messages.rg());
                    if (timestamp > lastTimestamp || (timestamp == lastTimestamp && sequenceNumber >= lastSequence))
                        throw new InvalidDataException(Resources.Messages.rg());
                    // The symbol field is optional, but if present it must be a string equal to
                    // the requested symbol.
                    if (element.TryGetProperty(Resources.Messages.Bw(), out var symbolElement)
                        && (symbolElement.ValueKind != JsonValueKind.String || symbolElement.GetString() != request.Symbol))
                        throw new InvalidDataException(Resources.Messages.rg());

                    lastTimestamp = timestamp;
                    lastSequence = sequenceNumber;

                    // Every row needs a non-empty array under this property or the whole fetch
                    // fails.
                    if (!element.TryGetProperty(Resources.Messages.Cc(), out var arrayValue) || arrayValue.ValueKind != JsonValueKind.Array || arrayValue.GetArrayLength() == 0)
                        throw new InvalidDataException($"{Resources.Messages.kq()}{request.Symbol}{Resources.Messages.CL()}{timestamp}{Resources.Messages.bO()}{StartDate.ToString(Resources.Messages.W())}{Resources.Messages.rH()}" + Resources.Messages.rh());

                    observations++;
                }

                // An empty page with a next link has already thrown, so here path is null and
                // continue ends the loop without writing.
                if (rowCount == 0)
                    continue;

                using var buffer = new MemoryStream();
                // leaveOpen keeps the MemoryStream usable after the gzip stream is disposed, and
                // that disposal flushes the compressed trailer before the buffer is read.
                await using (var gzip = new GZipStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
                {
                    await JsonSerializer.SerializeAsync(gzip, results, (JsonSerializerOptions?)null, cancellationToken).ConfigureAwait(false);
                }

                // GetBuffer avoids a copy; slicing to Length drops the unused capacity past the
                // written bytes.
                var chunk = buffer.GetBuffer().AsMemory(0, checked((int)buffer.Length));
                // Reserves a region of the shared file atomically, so parallel loaders never
                // overlap. If Offset was 1000 and the chunk is 200 bytes, end is 1200 and the
                // write goes at 1000.
                var end = Interlocked.Add(ref Offset, chunk.Length);
                // Past RecordCount the write is refused, and the already advanced Offset is not
                // rolled back.
                if (end > RecordCount)
                    throw new IOException(Resources.Messages.rI());

                // Free space is checked for the chunk plus the fixed reserve before each write.
                Owner.EnsureFreeSpace(Tag, checked(FilteredArchiveDiskReserve + chunk.Length));
                var offset = end - chunk.Length;
                await RandomAccess.WriteAsync(OutputStream.SafeFileHandle, chunk, offset, cancellationToken).ConfigureAwait(false);
                // Each page records its file offset, byte length, row count and the SHA-256 hex of
                // its compressed bytes.
                segments.Add(new ArchivePage(offset, chunk.Length, rowCount, MassiveQuoteArchive.ComputeSha256Hex(chunk.Span)));
                totalRows += rowCount;
            }

            // Cross-checks the per-row count against the per-page row totals before the summary is
            // returned.
            if (observations != totalRows)
                throw new InvalidDataException($"{Resources.Messages.ri()}{request.Symbol}{Resources.Messages.bO()}{StartDate.ToString(Resources.Messages.W())}{Resources.Messages.X()}");

            return new ArchiveSummary(request, totalRows, observations, segments);
        }
    }
}
