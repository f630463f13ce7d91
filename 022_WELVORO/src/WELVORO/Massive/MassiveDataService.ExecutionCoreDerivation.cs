/*
 * Builds an execution-core quote archive from an existing quote manifest in the same directory. It
 * first pins the source manifest by keeping a named copy of it. An existing copy is checked
 * against the source's content hash; otherwise one is written atomically from a payload that
 * passes the same check. Either mismatch throws InvalidDataException. Each source block's ticks
 * are then recompressed into the derived descriptor, and the derived manifest is written only
 * after every block has been added.
 */
using System.IO.Compression;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;

namespace WELVORO.Massive
{
    /// <summary>
    /// Provides batch-based Massive REST data retrieval and persistence services.
    /// </summary>
    public sealed partial class MassiveDataService : IDisposable
    {
        /// <summary>
        /// Derives an execution-core quote archive from a complete or partial quote manifest,
        /// keeping a verified copy of the source manifest beside the derived archive.
        /// </summary>
        internal static async Task<MassiveQuoteArchive.ArchiveManifest> DeriveExecutionCoreArchiveAsync(
            MassiveQuoteArchive.ArchiveManifest sourceManifest,
            string directory,
            CancellationToken cancellationToken)
        {
            var derived = MassiveQuoteArchive.CreateDescriptor(sourceManifest.Symbol, sourceManifest.StartUtc, MassiveQuoteStorageMode.ExecutionCore);

            // Carries the source's provenance and NextPageUrl over unchanged, so the derived
            // archive points at the same upstream data.
            derived.SourceObjectKey = sourceManifest.SourceObjectKey;
            derived.SourceSha256 = sourceManifest.SourceSha256;
            derived.Sources = sourceManifest.Sources;
            derived.NextPageUrl = sourceManifest.NextPageUrl;

            // Ties the derived manifest to the exact source manifest content that both hash checks
            // below compare against.
            derived.DerivedFromManifestSha256 = sourceManifest.ContentSha256;
            // The copy's name is the source Generation plus one of two suffixes, chosen by whether
            // the source is Complete.
            derived.DerivedFromManifestFile = string.Concat(
                sourceManifest.Generation,
                sourceManifest.Complete ? Resources.Messages.Kh() : Resources.Messages.kv());

            var sourceManifestPath = Path.Combine(
                directory,
                derived.DerivedFromManifestFile);

            // Verifies an existing copy instead of overwriting it, so a rerun cannot replace a
            // pinned copy with different content.
            if (File.Exists(sourceManifestPath))
            {
                var existing = await File.ReadAllBytesAsync(
                        sourceManifestPath,
                        cancellationToken)
                    .ConfigureAwait(false);

                if (MassiveQuoteArchive.ComputeSha256Hex(existing) != sourceManifest.ContentSha256)
                {
                    throw new InvalidDataException(
                        Resources.Messages.kX());
                }
            }
            else
            {
                // The payload is read from a fixed file name in the directory and must hash to the
                // source's ContentSha256 before it is copied.
                var payload = await File.ReadAllBytesAsync(
                        Path.Combine(
                            directory,
                            Resources.Messages.kW()),
                        cancellationToken)
                    .ConfigureAwait(false);

                if (MassiveQuoteArchive.ComputeSha256Hex(payload) != sourceManifest.ContentSha256)
                {
                    throw new InvalidDataException(
                        Resources.Messages.kw());
                }

                await AmmbAtomicFileWriter.WriteAsync(
                        sourceManifestPath,
                        (stream, token) => stream.WriteAsync(payload, token).AsTask(),
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            foreach (var sourceBlock in sourceManifest.Blocks)
            {
                // Disk space is checked before each block is read and compressed, not once for the
                // whole run.
                EnsureDiskSpace(directory);

                var ticks = await MassiveQuoteArchive.ReadTicksAsync(
                    directory,
                    sourceBlock,
                    sourceManifest.Symbol,
                    cancellationToken)
                    .ConfigureAwait(false);

                // Recompresses at CompressionLevel.SmallestSize.
                var block = await MassiveQuoteArchive.CompressQuoteBlockAsync(
                    directory,
                    derived,
                    ticks,
                    cancellationToken,
                    CompressionLevel.SmallestSize)
                    .ConfigureAwait(false);

                // Copies the source block's transport, provenance and coverage window onto the new
                // block.
                block.Transport = sourceBlock.Transport;
                block.SourceObjectKey = sourceBlock.SourceObjectKey;
                block.SourceSha256 = sourceBlock.SourceSha256;
                block.CoverageStartUtc = sourceBlock.CoverageStartUtc;
                block.CoverageEndUtc = sourceBlock.CoverageEndUtc;

                derived.Blocks.Add(block);
            }

            // Passes the source's Complete flag, so a partial source yields a partial derived
            // manifest.
            await MassiveQuoteArchive.WriteManifestAsync(
                directory,
                derived,
                sourceManifest.Complete,
                cancellationToken)
                .ConfigureAwait(false);

            return derived;
        }
    }
}
