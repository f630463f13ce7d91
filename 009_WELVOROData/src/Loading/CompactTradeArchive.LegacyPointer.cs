/*
 * Resolves a pointer file into a CurrentSelection of manifest partitions and gathers the
 * partitions that overlap a time range. LegacyAsync accepts two JSON shapes. In the first, the
 * pointer is itself one manifest. In the second, it is a version-2 envelope listing partitions,
 * each read, checked against its entry and limited to the entry's windows. LoadPartitionsAsync
 * runs ReadCurrentPartitionsAsync over each pointer path and keeps the manifests that overlap the
 * range.
 */
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using App.Collections;
using App.Text;

namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    private static async Task<CurrentSelection> LegacyAsync(
        string pointerPath,
        byte[] pointerBytes,
        CancellationToken cancellationToken)
    {
        // The directory can be null or empty, and it is passed to CombineWithSuffix as is.
        string? directory = Path.GetDirectoryName(pointerPath);
        // The hash covers the raw pointer bytes and identifies the resulting selection in both
        // branches.
        string pointerHash = Hash(pointerBytes);
        using JsonDocument document = JsonDocument.Parse(pointerBytes);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException(StringTable.LoadText1003());
        // Without this property, the pointer is read as a single manifest rather than an envelope.
        if (!document.RootElement.TryGetProperty(StringTable.LoadText1004(), out _))
        {
            Manifest manifest = JsonSerializer.Deserialize<Manifest>(document.RootElement, JsonOptions)
                ?? throw new InvalidDataException(StringTable.GetCachedString587());
            ValidateManifest(manifest);
            if (GetSelectionWindowsOrDefault(manifest).Count == 0)
                throw new InvalidDataException(StringTable.LoadText1005());
            // The pointer hash is reused here as the hash of the one partition.
            string manifestPath = CombineWithSuffix(directory, manifest.Generation);
            IReadOnlyList<CertificationFile> certificationFiles = await ReadCertificationFilesAsync(manifestPath, pointerHash, manifest, cancellationToken)
                .ConfigureAwait(false);
            return new CurrentSelection(pointerHash, new SingleItemList<CurrentPartition>(new CurrentPartition(manifestPath, pointerHash, manifest)
            {
                LegacyCertificationFiles = certificationFiles
            }));
        }
        ArchiveEnvelope? envelope = JsonSerializer.Deserialize<ArchiveEnvelope>(document.RootElement, JsonOptions);
        if (envelope is null)
            throw new InvalidDataException(StringTable.LoadText1006());
        if (envelope.Version != 2)
            throw new InvalidDataException(StringTable.LoadText1006());
        List<PartitionEntry> entries = envelope.Partitions;
        // An envelope must list at least two partitions, so a one-entry envelope is rejected.
        if (entries is null || entries.Count <= 1)
            throw new InvalidDataException(StringTable.LoadText1006());
        // Duplicates show up as a shorter ordinal distinct count, for example "a","a","b" gives 2
        // against 3 entries.
        if (entries.Select(entry => entry.Generation).Distinct(StringComparer.Ordinal).Count() != entries.Count)
            throw new InvalidDataException(StringTable.LoadText1006());
        if (entries.Any(entry => entry.Windows is null or { Count:0 }))
            throw new InvalidDataException(StringTable.LoadText1006());
        List<CurrentPartition> partitions = new(entries.Count);
        foreach (PartitionEntry entry in entries)
        {
            string partitionPath = CombineWithSuffix(directory, entry.Generation);
            // The entry's recorded Sha256 goes with the read and is kept as the partition's hash.
            byte[] manifestBytes = await ReadBytesAsync(partitionPath, entry.Sha256, cancellationToken).ConfigureAwait(false);
            Manifest manifest = ReadManifest(manifestBytes);
            if (manifest.Generation != entry.Generation)
                throw new InvalidDataException(StringTable.LoadText1007());
            // Every window the entry lists must overlap at least one window of the manifest
            // itself.
            if (entry.Windows.Any(window => !HasOverlappingWindow(manifest, window)))
                throw new InvalidDataException(StringTable.LoadText1007());
            if (partitions.Count > 0)
                EnsureSameSymbolAndRange(partitions[0].Manifest, manifest);
            // The entry windows replace the manifest's active windows only after the overlap check
            // has used the manifest's own windows.
            manifest.ActiveSelectionWindows = entry.Windows;
            IReadOnlyList<CertificationFile> certificationFiles = await ReadCertificationFilesAsync(partitionPath, entry.Sha256, manifest, cancellationToken)
                .ConfigureAwait(false);
            partitions.Add(new CurrentPartition(partitionPath, entry.Sha256, manifest)
            {
                LegacyCertificationFiles = certificationFiles
            });
        }
        // The windows of all entries are pooled, and any overlap between them rejects the whole
        // selection.
        if (HasOverlappingWindows(entries.SelectMany(static entry => entry.Windows)))
            throw new InvalidDataException(StringTable.LoadText1008());
        return new CurrentSelection(pointerHash, partitions);
    }

    private static async Task<List<(string Path,Manifest Manifest)>> LoadPartitionsAsync(
        string rootDirectory,
        string symbol,
        DateTime startUtc,
        DateTime endUtc,
        CancellationToken cancellationToken)
    {
        List<(string Path,Manifest Manifest)> results = new();
        // The start moves back one day, so paths for the previous day are read as well.
        foreach (string pointerPath in ManifestPaths(rootDirectory,symbol,startUtc.AddDays(-1),endUtc))
        {
            CurrentSelection selection = await ReadCurrentPartitionsAsync(pointerPath,cancellationToken)
                .ConfigureAwait(false);
            // Overlaps then drops any partition that falls outside the requested range.
            results.AddRange(selection.Partitions.Where(partition => partition.Manifest.Overlaps(startUtc,endUtc))
                .Select(partition => (partition.Path,partition.Manifest)));
        }
        return results;
    }
}
