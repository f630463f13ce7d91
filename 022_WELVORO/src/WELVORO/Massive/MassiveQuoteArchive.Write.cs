    /*
     * Writes one block of quote ticks and proves that it can be read back. Manifests with version
     * 2 and a matching storage schema hand the work to CompressArchiveAsync. Any other manifest
     * writes a gzip file atomically in the workspace, then hashes the bytes on disk and decodes
     * them again. Every tick is compared with its decoded copy before the block description is
     * returned.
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

    namespace WELVORO.Massive;

    public static partial class MassiveQuoteArchive
    {
        private static async Task<ArchiveBlock>
            CompressQuoteBlockAsync(string workspace, ArchiveManifest manifest, IReadOnlyList<MassiveQuoteTick> ticks,
                CancellationToken cancellationToken, CompressionLevel compression)
        {
            // This branch returns before the tick limit below, so that limit does not apply here.
            if (manifest.Version == 2 && manifest.StorageSchema == Resources.Messages.ES())
                return await CompressArchiveAsync(workspace, manifest, ticks, compression, cancellationToken)
                    .ConfigureAwait(false);
            // Exactly 50000 ticks is allowed, and 50001 throws.
            if (ticks.Count > 50000)
                throw new InvalidDataException("MassiveQuoteArchive block holds more ticks than a single block allows.");
            string? @path = null;
            // The name uses the current block count: generation 3 with 12 blocks gives
            // "3-000012.mqk". FirstNs and LastNs are null for an empty list.
            var block =
                new ArchiveBlock
                {
                    Path =
                        $"{manifest.Generation}-{manifest.Blocks.Count:000000}.mqk", Records = ticks.Count,
                        FirstNs = ticks.FirstOrDefault()?.SipTimestampNanoseconds, LastNs = ticks.LastOrDefault()?.SipTimestampNanoseconds
                };
            path = System.IO.Path.Combine(workspace, block.Path);
            // The ticks are serialized inside the writer's callback, and the callback receives the
            // writer's own cancellation token.
            await AmmbAtomicFileWriter.WriteAsync(path,
                (d, cancellationToken2) => WriteGzipAsync(d, ticks, cancellationToken2),
                cancellationToken).ConfigureAwait(false);
            // The hash and size come from the bytes actually on disk, not from the in-memory
            // ticks.
            byte[] bsonBytes =
                await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            block.Sha256 = ComputeSha256Hex(bsonBytes);
            block.Bytes = bsonBytes.Length;
            List<MassiveQuoteTick> readBack =
                await ReadAsync(workspace, block, manifest.Symbol, cancellationToken).ConfigureAwait(false);
            if (readBack.Count != ticks.Count)
                throw new InvalidDataException("MassiveQuoteArchive copy-free block count disagrees.");
            // Conditions and Indicators are set to null for the record comparison and then
            // compared element by element with AreIndexListsEqual, because record equality on list
            // members compares references.
            for (int i =
                0;
            i < ticks.Count;
            i++)
                if (ticks[i] with { Conditions = null, Indicators = null } != readBack[i] with
                    {
                        Conditions = null, Indicators = null
                    } ||
                    !AreIndexListsEqual(ticks[i].Conditions, readBack[i].Conditions) ||
                    !AreIndexListsEqual(ticks[i].Indicators, readBack[i].Indicators))
                    throw new InvalidDataException("MassiveQuoteArchive copy-free block did not read back.");

            return block;
        }
    }
