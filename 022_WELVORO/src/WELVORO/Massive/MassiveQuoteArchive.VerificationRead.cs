    /*
     * Verifies a quote archive by reading its manifest once to learn the symbol and start time,
     * then loading the full manifest and decoding every block from the manifest's own directory.
     * Each tick gets a zero-based position, is fed to a gap scanner by SIP timestamp, and is
     * counted under the key GetQuoteIssue gives it. Ticks at the first, middle and last positions
     * are kept as edge samples. The decoded total must match the manifest's record count before
     * the summary, content hash, counts, edges and gap report are returned.
     */
    #nullable enable

    using System.Buffers;
    using System.Collections.Concurrent;
    using System.IO.Compression;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;
    using System.Text.Json;
    using System.Threading.Channels;
    using WELVORO.Data.Loading;
    using WELVORO.Massive.Models;
    using Archive;

    namespace WELVORO.Massive;

    public static partial class MassiveQuoteArchive
    {
        public static async Task<Verification>
            VerifyAsync(string manifestPath, CancellationToken cancellationToken, MassiveQuoteGapScanOptions options)
        {
            byte[] manifestBytes =
                await ReadAllBytesAsync(manifestPath, cancellationToken).ConfigureAwait(false);
            // The header is deserialized only for its symbol and start time, which
            // LoadManifestAsync needs; a JSON null throws instead of continuing.
            var header =
                JsonSerializer.Deserialize<ArchiveManifest>(manifestBytes, JsonOptions) ??
                throw new InvalidDataException(
                    "MassiveQuoteArchive manifest did not contain an WELVORO.Massive.MassiveQuotes.v2 object.");
            var manifest =
                await LoadManifestAsync(manifestPath, header.Symbol, header.StartUtc, true, cancellationToken)
                    .ConfigureAwait(false);
            var counts =
                new Dictionary<string, long>(StringComparer.Ordinal);
            var gaps =
                new MassiveQuoteGapScanner(manifest.StartUtc, options);
            var edges =
                new List<MassiveQuoteTick>();
            // The HashSet removes duplicate positions: 5 records give {0, 2, 4}, 1 record gives
            // {0}, and 0 records give {0, -1}, which no tick ever reaches.
            HashSet<long>
                edgeIndexes =
                    new HashSet<long>(new[] { 0L, manifest.Records / 2, manifest.Records - 1 });
            long index =
                0L;
            foreach (ArchiveBlock block in manifest.Blocks)
            {
                List<MassiveQuoteTick>
                    ticks =
                        await ReadTicksAsync(Path.GetDirectoryName(Path.GetFullPath(manifestPath))!, block,
                            manifest.Symbol, cancellationToken).ConfigureAwait(false);
                foreach (MassiveQuoteTick tick in ticks)
                {
                    // The position is taken before the increment, so the first tick is 0 and
                    // matches the edge set.
                    long referenceIndex =
                        index;
                    index++;
                    if (edgeIndexes.Contains(referenceIndex))
                        edges.Add(tick);
                    string key =
                        GetQuoteIssue(tick);
                    // .Value throws if a tick has no SIP timestamp, so every decoded tick must
                    // carry one.
                    gaps.RecordObservation(tick.SipTimestampNanoseconds!.Value);
                    counts[key] = counts.GetValueOrDefault(key) + 1L;
                }
            }

            // A block that decodes to more or fewer ticks than the manifest claims fails the whole
            // check here.
            if (index != manifest.Records)
                throw new InvalidDataException("Verified MassiveQuoteArchive record count disagrees with the manifest.");
            // GetValueOrDefault gives 0 when no tick produced that key.
            return new Verification(BuildSummary(manifest), manifest.ContentSha256,
                counts.GetValueOrDefault(Resources.Messages.GN()), counts, edges, gaps.BuildReport());
        }
    }
