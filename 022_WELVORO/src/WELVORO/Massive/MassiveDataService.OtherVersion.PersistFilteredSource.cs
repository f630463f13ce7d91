/*
 * Persists a filtered-source receipt in a fixed order: apply the security windows, export the
 * session, wait for the transport task, merge the export's proof hashes into the receipt, then
 * process the filtered receipt. Next, every manifest whose key passes the suffix check is
 * revisited. Unverified windows that fall wholly inside a verified-empty window for that symbol
 * are dropped, and the manifest is saved under a new generation. That manifest's entry in the
 * receipt is replaced by the new list file's hash, with its byte count. The receipt is stored only
 * when something changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Archive;
using Resources;

namespace WELVORO.Massive
{
    public sealed partial class MassiveDataService : IDisposable
    {
        private async Task<MassiveFilteredSourceReceipt> PersistFilteredSourceAsync(
            MassiveFilteredSourceReceipt receipt,
            IReadOnlyList<MassiveArchiveSecurityWindow> unavailableWindows,
            IReadOnlyDictionary<string, ArchiveSlice[]> compactedSipRowsByFile,
            IReadOnlyList<SecurityDateRange> sameSourceFiles,
            string manifestPath,
            string tradeLiteralReplayPath,
            Task transportTerminal,
            LoadOptions batch,
            CancellationToken centralAdmissionGate)
        {
            await ApplySecurityWindowsAsync(receipt, unavailableWindows, transportTerminal,
                centralAdmissionGate, compactedSipRowsByFile, false).ConfigureAwait(false);
            var provisional = await ExportSessionAsync(
                    Messages.bk(), receipt.Source.DayUtc,
                    compactedSipRowsByFile, receipt.SelectedSymbolRecords, receipt.CohortSha256,
                    tradeLiteralReplayPath, centralAdmissionGate, sameSourceFiles, batch)
                .ConfigureAwait(false);
            // A faulted transport task rethrows here, and cancelling the gate ends the wait, so no
            // proofs are merged in either case.
            await transportTerminal.WaitAsync(centralAdmissionGate).ConfigureAwait(false);
            // A proof whose key already exists overwrites the earlier hash.
            foreach (var outputSha256 in provisional.Proofs)
                receipt.ManifestHashes[outputSha256.Key] = outputSha256.Value;
            await ProcessFilteredReceiptAsync(receipt, unavailableWindows, provisional.TradeRepairs,
                tradeLiteralReplayPath, centralAdmissionGate, provisional.WithheldTrades).ConfigureAwait(false);
            var updated = false;
            // The keys are copied with ToArray because the loop removes and adds dictionary
            // entries, which would break enumeration of the live key collection.
            foreach (var key in receipt.ManifestHashes.Keys.Where(DelegateCache.Instance.IsSuffixMatch).ToArray())
            {
                var archivePath = ResolveArchivePath(key);
                var manifest = await WELVORO.Data.Loading.CompactTradeArchive.ReadManifestAsync(
                    archivePath, centralAdmissionGate).ConfigureAwait(false);
                // A null VerifiedEmptyTrades or an unknown symbol yields null, which skips the
                // pruning.
                var unavailable = provisional.VerifiedEmptyTrades?.GetValueOrDefault(manifest.Symbol);
                if (unavailable is not null && unavailable.Count > 0)
                {
                    var current = await WELVORO.Data.Loading.CompactTradeArchive.ReadCaptureUnavailableWindowsAsync(
                        archivePath, manifest, centralAdmissionGate).ConfigureAwait(false);
                    // A window is dropped only when one verified window covers it entirely, e.g.
                    // [100,200) inside [50,250) goes, but [100,300) stays.
                    var remaining = current
                        .Where(window => !unavailable.Any(verified =>
                            window.StartNanosecond >= verified.StartNanosecond &&
                            window.EndExclusiveNanosecond <= verified.EndExclusiveNanosecond)).ToList();
                    if (remaining.Count != current.Count)
                    {
                        // With blocks present, BlockGeneration keeps the old generation if unset,
                        // before Generation is replaced.
                        if (manifest.Blocks.Count > 0)
                            manifest.BlockGeneration ??= manifest.Generation;
                        manifest.Generation = Guid.NewGuid().ToString(Messages.gw());
                        manifest.UnverifiedSelectionWindows = remaining;
                        var repairPath = Path.GetDirectoryName(archivePath)!;
                        await WELVORO.Data.Loading.CompactTradeArchive.SaveAsync(manifest, 
                            repairPath, centralAdmissionGate).ConfigureAwait(false);
                        // The list file is read back from the new generation's name so the receipt
                        // holds the hash of what was written.
                        var repairListPath = Path.Combine(repairPath, manifest.Generation + Messages.Kh());
                        var repairListBytes = await File.ReadAllBytesAsync(repairListPath, centralAdmissionGate)
                            .ConfigureAwait(false);
                        receipt.ManifestHashes.Remove(key);
                        receipt.ManifestHashes[ToRelativeArchivePath(repairListPath)] =
                            WELVORO.Data.Loading.CompactTradeArchive.Hash(repairListBytes);
                        // The old archive file length is swapped for the list length, e.g. 1000 -
                        // 400 + 150 = 750; overflow throws.
                        receipt.SelectedBytes = checked(receipt.SelectedBytes -
                            new FileInfo(archivePath).Length + repairListBytes.Length);
                        updated = true;
                    }
                }
                // Runs for every matching key, changed or not.
                await WELVORO.Data.Loading.CompactTradeArchive.RestoreVerifiedManifestPointerAsync(
                    archivePath, centralAdmissionGate).ConfigureAwait(false);
            }
            // Skips the write when no proof, repair or pruning changed the receipt.
            if (updated || provisional.Proofs.Count > 0 || provisional.TradeRepairs.Count > 0)
                await StoreReceiptAsync(manifestPath, receipt, centralAdmissionGate).ConfigureAwait(false);
            return receipt;
        }
    }
}
