/*
 * Covers the checkpoint side of archive loading. Buffered ticks are flushed into a compressed
 * block appended to the current manifest, a stored checkpoint plan is located and checked against
 * the incoming receipt before its state is adopted, and that resume state is written back to disk.
 * ProcessCheckpointAsync sets resumeState and pendingBlockKey, which SaveBlockAsync serializes and
 * then updates. FlushAsync reads currentBlock, pendingTicks and blockCount.
 */
using WELVORO.Data.Loading;
using WELVORO.Massive;
using WELVORO.Massive.Models;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Archive {
    internal sealed partial class ArchiveLoader : IAsyncDisposable
    {
        private async Task FlushAsync(CancellationToken cancellationToken)
        {
            // With nothing buffered, no empty block is written and the manifest stays unchanged.
            if (pendingTicks.Count == 0)
            {
                return;
            }

            ArchiveBlock segment = currentBlock;
            MassiveQuoteArchive.ArchiveManifest manifest = segment.Manifest;
            string directory = MassiveQuoteArchive.BuildArchivePath(cohortRoot, manifest.Symbol, manifest.StartUtc);
            Directory.CreateDirectory(directory);
            // requireSpace is optional; when set, it is called with the target directory before
            // compression starts.
            requireSpace?.Invoke(directory);

            MassiveQuoteArchive.ArchiveBlock block = await MassiveQuoteArchive.CompressQuoteBlockAsync(directory, manifest, pendingTicks, cancellationToken, compressionLevel).ConfigureAwait(false);
            block.Transport = Resources.Messages.dA();
            block.CoverageStartUtc = segment.CoverageStartUtc;
            block.CoverageEndUtc = segment.CoverageEndUtc;
            block.SourceFirstRecordOrdinal = blockCount;
            // Ordinals are inclusive. With blockCount 100 and 50 pending ticks, the block covers
            // 100 through 149, and checked makes an overflow throw instead of wrapping.
            block.SourceLastRecordOrdinal = checked(blockCount + pendingTicks.Count - 1L);
            manifest.Blocks.Add(block);
            // The buffer is cleared only after the block is in the manifest, so if compression
            // throws, the ticks stay buffered.
            pendingTicks.Clear();
        }

        private async Task ProcessCheckpointAsync(MassiveFilteredSourceReceipt sourceReceipt, Action<string, IReadOnlyList<MassiveQuoteTick>> callback, CancellationToken cancellationToken)
        {
            FileMatchFilter context = new FileMatchFilter();
            context.Owner = this;
            context.Receipt = sourceReceipt;
            // SingleOrDefault throws if more than one manifest hash satisfies HasChangedCount;
            // with no receipt, SelectedEntry stays null.
            context.SelectedEntry = context.Receipt?.ManifestHashes.SingleOrDefault(context.HasChangedCount);

            (string filePath, string key) = EnumerateEntries().FirstOrDefault(context.MatchesCandidate);
            // A missing checkpoint file is accepted only when no selected entry with a key expects
            // one.
            if (filePath == null)
            {
                if (context.SelectedEntry.HasValue && context.SelectedEntry.GetValueOrDefault().Key != null)
                {
                    throw new InvalidDataException(Resources.Messages.oY());
                }
                return;
            }

            byte[] fileBytes = await File.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(false);
            if (context.SelectedEntry.HasValue)
            {
                KeyValuePair<string, string> expected = context.SelectedEntry.GetValueOrDefault();
                // The raw file hash is compared before deserializing, so a file that differs from
                // the expected hash is rejected without being parsed.
                if (expected.Key != null && MassiveQuoteArchive.ComputeSha256Hex(fileBytes) != expected.Value)
                {
                    throw new InvalidDataException(Resources.Messages.oy());
                }
            }

            ArchivePlan receipt = JsonSerializer.Deserialize<ArchivePlan>(fileBytes, Options);
            if (receipt == null)
            {
                throw new InvalidDataException(Resources.Messages.oZ());
            }

            // The hash of the exact bytes read is stored on the plan.
            receipt.ReceiptSha256 = MassiveQuoteArchive.ComputeSha256Hex(fileBytes);
            if (context.Receipt != null)
            {
                // The stored plan must match the incoming receipt's source key, source hash,
                // record count and selected symbol counts; any difference rejects the checkpoint.
                if (receipt.Source.ObjectKey != context.Receipt.Source.ObjectKey
                    || receipt.Source.Sha256 != context.Receipt.Source.Sha256
                    || receipt.Source.Records != context.Receipt.Source.Records
                    || receipt.SelectedExpectedCounts.Count != context.Receipt.SelectedSymbolRecords.Count
                    || receipt.SelectedExpectedCounts.Any(context.HasChangedCount))
                {
                    throw new InvalidDataException(Resources.Messages.oz());
                }
            }

            await ObserveRetainedBlockAsync(receipt, key, cancellationToken, callback).ConfigureAwait(false);

            // These fields are set only after the retained block has been observed without
            // throwing.
            pendingBlockKey = filePath;
            resumeState = receipt;
        }

        private async Task SaveBlockAsync(string path, CancellationToken cancellationToken)
        {
            PayloadWriter writer = new PayloadWriter();
            writer.Payload = JsonSerializer.SerializeToUtf8Bytes(resumeState, Options);
            string hash = MassiveQuoteArchive.ComputeSha256Hex(writer.Payload);

            // An existing file is not overwritten; the read-back below then requires its hash to
            // equal the new payload's hash.
            if (!File.Exists(path))
            {
                await AmmbAtomicFileWriter.WriteAsync(path, writer.WritePayloadAsync, cancellationToken).ConfigureAwait(false);
            }

            byte[] stored = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            if (MassiveQuoteArchive.ComputeSha256Hex(stored) != hash)
            {
                throw new InvalidDataException(Resources.Messages.PA());
            }

            // The hash and key are recorded only after the stored bytes pass verification.
            resumeState.ReceiptSha256 = hash;
            pendingBlockKey = path;
        }
    }
}
