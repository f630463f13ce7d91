/*
 * Downloads the quote ticks for one symbol over one or more time windows and passes each tick to a
 * callback in ascending time order. It returns a proof built from a JSON manifest and its SHA-256.
 * The service returns each window newest first. Every page is checked, then gzip-compressed into a
 * temporary file as one block with its own hash. After a window's last page, the blocks and the
 * ticks in each block are read back in reverse. Each tick is hashed into a per-window stream
 * digest, and the window's counts and hashes go into the manifest.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using WELVORO.Massive.Models;
using Archive;
using Resources;

#nullable enable

namespace WELVORO.Massive
{
    public sealed partial class MassiveDataService : IDisposable
    {
        /// <summary>
        /// Limit on stored non-empty pages per window. The counter resets for each window.
        /// </summary>
        private const int MaxQuotePages = 4096;

        private async Task<ArchiveProof> StreamQuoteTicksAsync(string symbol, IReadOnlyList<(DateTime FromUtc, DateTime ToUtc)> ranges, Func<MassiveQuoteTick, Task> onTick, CancellationToken cancellationToken)
        {
            // The symbol is escaped here. Each next-page URL's absolute path must match this value
            // exactly.
            var requestPath = string.Concat(Messages.QuotesEndpointPrefix(), Uri.EscapeDataString(symbol));
            var outputDirectory = Path.Combine(this.archiveRoot, Messages.CacheFolderName(), Messages.QuotesFolderName(), Messages.TemporaryFolderName());
            Directory.CreateDirectory(outputDirectory);

            // Every window shares one temporary file with a unique name, created with CreateNew.
            // DeleteOnClose removes it when the method ends, whether it returns or throws. Reads
            // and writes go through RandomAccess on its handle at explicit offsets, so the
            // stream's own buffering is not used.
            await using var file = new FileStream(
                Path.Combine(outputDirectory, Guid.NewGuid().ToString(Messages.GuidFormat()) + Messages.TemporaryFileExtension()),
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 1,
                FileOptions.DeleteOnClose | FileOptions.RandomAccess | FileOptions.Asynchronous);

            // offset spans all windows, so blocks from different windows never overlap in the
            // file.
            long offset = 0L;
            long total = 0L;
            var manifestEntries = new List<object>(ranges.Count);

            foreach (var (rangeStart, rangeEnd) in ranges.OrderBy(r => r.FromUtc))
            {
                var startNanos = MassiveQuoteArchive.ToUnixNanoseconds(rangeStart);
                var endNanos = MassiveQuoteArchive.ToUnixNanoseconds(rangeEnd);
                var blocks = new List<(long Offset, int Length, int Count, string Sha256)>();

                string? cursor = requestPath;
                Dictionary<string, string>? query = BuildQueryParameters(rangeStart, rangeEnd);
                // Pages are requested newest first. The reverse read-back below relies on that
                // order.
                query[Messages.OrderParameterName()] = Messages.DescendingOrder();

                var seenUrls = new HashSet<string>(StringComparer.Ordinal);
                // Starting at long.MaxValue lets the first tick pass the descending-order check.
                var lastTimestamp = long.MaxValue;
                long? lastSequence = null;

                while (cursor != null)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // A request URL that repeats within a window means pagination would loop. That
                    // case raises the same error as exceeding the page limit.
                    if (blocks.Count >= MaxQuotePages || !seenUrls.Add(this.BuildRequestUrl(cursor, query)))
                    {
                        throw new InvalidDataException(string.Concat(
                            Messages.QuotePaginationPrefix(),
                            symbol,
                            Messages.QuotePaginationMiddle(),
                            MaxQuotePages.ToString(),
                            Messages.QuotePaginationSuffix()));
                    }

                    using var document = await this.RestClient.GetJsonDocumentAsync(cursor, query, cancellationToken).ConfigureAwait(false);

                    var root = document.RootElement;
                    // A page is rejected unless results is an array of at most 50000 elements.
                    if (!root.TryGetProperty(Messages.ResultsPropertyName(), out var results)
                        || results.ValueKind != JsonValueKind.Array
                        || results.GetArrayLength() > 50000)
                    {
                        throw new InvalidDataException(Messages.QuoteResultsInvalid());
                    }

                    var count = results.GetArrayLength();
                    cursor = ApiClient.ReadStringValue(root);
                    // After the first request, each next URL carries its own query, so the built
                    // parameters are dropped.
                    query = null;

                    if (cursor != null)
                    {
                        cursor = FilterUrlQuery(cursor);
                        // A page that is empty yet still points onward is rejected. So is a next
                        // URL whose path leaves this symbol's endpoint.
                        if (count == 0 || new Uri(new Uri(this.configuration.BaseUrl), cursor).AbsolutePath != requestPath)
                            throw new InvalidDataException(Messages.QuoteNextUrlInvalid());
                    }

                    foreach (var element in results.EnumerateArray())
                    {
                        var timestamp = ReadPositiveLong(element, Messages.SipTimestampPropertyName(), symbol);
                        var sequence = GetOptionalInt64(element, Messages.SequenceNumberPropertyName());

                        if (element.TryGetProperty(Messages.TickerPropertyName(), out var ticker)
                            && (ticker.ValueKind != JsonValueKind.String || ticker.GetString() != symbol))
                        {
                            throw new InvalidDataException(string.Concat(Messages.QuoteTickerPrefix(), symbol, Messages.QuoteTickerMismatch()));
                        }

                        // Each tick must have no flags or an empty flags array and lie in [start,
                        // end). Its timestamp must not rise. When two ticks share a timestamp and
                        // both have sequences, the sequence must strictly fall. For example, 100/7
                        // then 100/5 passes, but 100/7 then 100/7 fails.
                        if ((element.TryGetProperty(Messages.FlagsPropertyName(), out var flags)
                                && (flags.ValueKind != JsonValueKind.Array || flags.GetArrayLength() != 0))
                            || timestamp < startNanos
                            || timestamp >= endNanos
                            || timestamp > lastTimestamp
                            || (timestamp == lastTimestamp && sequence.HasValue && lastSequence.HasValue && sequence >= lastSequence))
                        {
                            throw new InvalidDataException(string.Concat(
                                Messages.QuoteTickerPrefix(),
                                symbol,
                                Messages.QuoteTimestampMiddle(),
                                timestamp.ToString(),
                                Messages.QuoteOrderingSuffix()));
                        }

                        // These values carry across pages, so ordering is also enforced at page
                        // boundaries.
                        lastSequence = sequence;
                        lastTimestamp = timestamp;
                    }

                    // A page with no results can only occur here as the window's final page.
                    // Nothing is written for it.
                    if (count == 0)
                        continue;

                    using var body = new MemoryStream();
                    await using (var compressor = new GZipStream(body, CompressionLevel.Fastest, leaveOpen: true))
                    {
                        await JsonSerializer.SerializeAsync(compressor, results, (JsonSerializerOptions?)null, cancellationToken).ConfigureAwait(false);
                    }

                    // GetBuffer avoids a copy. Its array can be longer than the data, so it is
                    // sliced to Length.
                    var chunk = body.GetBuffer().AsMemory(0, checked((int)body.Length));
                    // The combined size of all blocks over all windows may not pass 2^31 bytes.
                    if (offset + chunk.Length > 2147483648L)
                        throw new IOException(Messages.TemporaryArchiveTooLarge());

                    EnsureDiskSpace(outputDirectory);
                    await RandomAccess.WriteAsync(file.SafeFileHandle, chunk, offset, cancellationToken).ConfigureAwait(false);

                    // The hash of the compressed bytes is recorded so the read-back can detect a
                    // changed block.
                    blocks.Add((offset, chunk.Length, count, MassiveQuoteArchive.ComputeSha256Hex(chunk.Span)));
                    offset += chunk.Length;
                }

                using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var hashBuffer = new byte[16];
                long emitted = 0L;
                long? previousTimestamp = null;

                // The last block holds the oldest ticks. Walking blocks and their elements
                // backwards yields ascending time. For example, pages [9..5] and [4..1] are
                // emitted as 1..9.
                for (var blockIndex = blocks.Count - 1; blockIndex >= 0; blockIndex--)
                {
                    var block = blocks[blockIndex];
                    var raw = new byte[block.Length];

                    var read = 0;
                    // A read may return fewer bytes than asked, so it repeats. A zero-byte read
                    // means the file ended before the block did.
                    while (read < raw.Length)
                    {
                        var bytesRead = await RandomAccess.ReadAsync(file.SafeFileHandle, raw.AsMemory(read), block.Offset + read, cancellationToken).ConfigureAwait(false);
                        if (bytesRead == 0)
                            throw new InvalidDataException(Messages.QuoteBlockTruncated());

                        read += bytesRead;
                    }

                    if (MassiveQuoteArchive.ComputeSha256Hex(raw) != block.Sha256)
                        throw new InvalidDataException(Messages.QuoteBlockHashMismatch());

                    await using var decompressor = new GZipStream(new MemoryStream(raw, false), CompressionMode.Decompress);
                    using var document = await JsonDocument.ParseAsync(decompressor, default, cancellationToken).ConfigureAwait(false);

                    var elements = document.RootElement.EnumerateArray().ToArray();
                    // The element count must match the count stored when the page was written.
                    if (elements.Length != block.Count)
                        throw new InvalidDataException(Messages.QuoteBlockCountMismatch());

                    for (var index = elements.Length - 1; index >= 0; index--)
                    {
                        // previousTimestamp is null for the first tick of each window. After that
                        // it holds the last emitted timestamp.
                        var tick = ParseQuoteTick(elements[index], symbol, startNanos, endNanos, previousTimestamp);

                        // Each tick adds 16 bytes to the digest: its timestamp and its sequence,
                        // both little-endian, with -1 when the sequence is missing. The digest
                        // therefore commits to both the content and the order of emission.
                        BinaryPrimitives.WriteInt64LittleEndian(hashBuffer, tick.SipTimestampNanoseconds!.Value);
                        BinaryPrimitives.WriteInt64LittleEndian(hashBuffer.AsSpan(8), tick.SequenceNumber.GetValueOrDefault(-1L));
                        hasher.AppendData(hashBuffer);

                        // The callback is awaited for each tick in turn. An exception it throws
                        // stops the whole download.
                        await onTick(tick).ConfigureAwait(false);

                        previousTimestamp = tick.SipTimestampNanoseconds;
                        emitted++;
                    }
                }

                total += emitted;
                // Pages are listed in fetch order, newest first, which is the reverse of the
                // emitted order.
                manifestEntries.Add(new
                {
                    FromUtc = rangeStart,
                    ToUtc = rangeEnd,
                    QuoteCount = emitted,
                    Skipped = 0,
                    PageCount = blocks.Count,
                    StreamSha256 = Convert.ToHexStringLower(hasher.GetHashAndReset()),
                    Pages = blocks.Select(b => new { Records = b.Count, Sha256 = b.Sha256 }),
                });
            }

            // With an empty ranges list, the loop does nothing and Min throws
            // InvalidOperationException.
            var from = ranges.Min(r => r.FromUtc);
            var to = ranges.Max(r => r.ToUtc);
            var scope = string.Concat(
                symbol,
                Messages.ScopeSeparator(),
                from.ToString(Messages.ScopeDateFormat()),
                Messages.ScopeSeparator(),
                to.ToString(Messages.ScopeDateFormat()),
                Messages.ScopeSuffix());

            var manifest = JsonSerializer.SerializeToUtf8Bytes(
                new
                {
                    SchemaVersion = 1,
                    Provider = Messages.ProviderName(),
                    Dataset = Messages.QuotesDatasetName(),
                    Endpoint = Messages.QuotesEndpointName(),
                    Order = Messages.DescendingOrder(),
                    Symbol = symbol,
                    Scope = scope,
                    QuoteCount = total,
                    Status = Messages.ManifestStatus(),
                    Windows = manifestEntries,
                },
                jsonOptions);

            // The proof carries the manifest bytes together with their SHA-256. A caller can
            // therefore recheck the hash against the exact serialized form.
            return new ArchiveProof(symbol, total, scope, MassiveQuoteArchive.ComputeSha256Hex(manifest), manifest);
        }
    }
}
