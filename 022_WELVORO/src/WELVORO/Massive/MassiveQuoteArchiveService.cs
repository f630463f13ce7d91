/*
 * Loads and saves per-day archive data, and acts only when the on-disk receipts match the expected
 * source. The loader builds a cache path from a root several directories above the source file,
 * downloads and verifies the archive, and selects windows for the cohort. The saver reads a
 * filtered-source receipt and drops it unless every identity field matches. It then checks that
 * the manifest entry is listed, appends a filtered receipt when the symbol has selected records,
 * and saves each receipt whose key names its own hash.
 */
using WELVORO.Core;
using WELVORO.Data;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text.Json;

namespace WELVORO.Massive;

public static partial class MassiveQuoteArchive
{
    private static async Task<List<SelectionWindow>> LoadSelectionWindowsAsync(string SourcePath, string FilePrefix, SourceReceipt ExpectedSource, string CohortSha256, DateTime DayUtc, CancellationToken CancellationToken)
    {
        // Directory.GetParent gives the folder holding the file, and five more Parent steps climb
        // above it; if any step is null, no windows are returned.
        DirectoryInfo? DirectoryInfo = Directory.GetParent(Path.GetFullPath(SourcePath))?.Parent?.Parent?.Parent?.Parent?.Parent;
        if (DirectoryInfo is null) return new List<SelectionWindow>();

        string Ret = MassiveDataService.BuildCachePath(Path.Combine(DirectoryInfo.FullName, Resources.ArchiveLayout.bH(), FilePrefix), DayUtc, ExpectedSource.ObjectKey, ExpectedSource.Sha256);
        // A missing file or directory yields an empty list, while any other exception propagates
        // to the caller.
        try { return (await MassiveDataService.DownloadArchiveAsync(Ret, ExpectedSource.Sha256, FilePrefix, DayUtc, null, ExpectedSource.SourceRecords, CancellationToken).ConfigureAwait(false)).SelectWindows(CohortSha256, ExpectedSource.SelectionWindows); }
        catch (FileNotFoundException) { return new List<SelectionWindow>(); }
        catch (DirectoryNotFoundException) { return new List<SelectionWindow>(); }
    }

    private static async Task SaveArchiveAsync(
        string ArchiveRoot,
        string FilePrefix,
        string CohortSha256,
        string BasePath,
        ArchiveManifest Manifest,
        SourceReceipt ExpectedSource,
        string GenerationDirectory,
        DateTime Date,
        List<DayEntry> DayEntries,
        List<global::Archive.SecurityDateRange> Ranges,
        CancellationToken CancellationToken)
    {
        ArchiveContext Context = new ArchiveContext();
        Context.Archive = Manifest;
        string ReceiptPath = System.IO.Path.Combine(ArchiveRoot, Resources.ArchiveLayout.bI(), string.Concat(FilePrefix, Resources.ArchiveLayout.Br()));
        byte[] Bytes;
        try
        {
            // If the receipt file or its directory is missing, the method returns without writing
            // anything.
            Bytes = await File.ReadAllBytesAsync(ReceiptPath, CancellationToken).ConfigureAwait(false);
        }
        catch (Exception Exception) when (Exception is FileNotFoundException || Exception is DirectoryNotFoundException)
        {
            return;
        }

        MassiveFilteredSourceReceipt? Receipt = JsonSerializer.Deserialize<MassiveFilteredSourceReceipt>(Bytes, MassiveQuoteArchive.JsonOptions);

        // A mismatch in version, day, dataset, transport, cohort hash, object key, content hash or
        // record count skips the whole save.
        if (Receipt is null || Receipt.Version != 1 ||
            Receipt.Source.DayUtc != Date ||
            Receipt.Source.Dataset != Resources.ArchiveLayout.bI() ||
            Receipt.Source.Transport != Resources.ArchiveLayout.dA() ||
            Receipt.CohortSha256 != CohortSha256 ||
            Receipt.Source.ObjectKey != ExpectedSource.ObjectKey ||
            Receipt.Source.Sha256 != ExpectedSource.Sha256 ||
            Receipt.Source.Records != ExpectedSource.SourceRecords)
        {
            return;
        }

        // Backslashes become forward slashes, so the relative key has the same form on every
        // platform; it is set before the manifest check below.
        Context.EntryKey = System.IO.Path.GetRelativePath(BasePath, System.IO.Path.Combine(GenerationDirectory, string.Concat(Context.Archive.Generation, Resources.ArchiveLayout.Kh()))).Replace('\\', '/');
        if (!Receipt.ManifestHashes.Any(Context.IsMatch))
        {
            return;
        }

        // GetValueOrDefault returns 0 for an absent symbol, so nothing is appended in that case.
        if (Receipt.SelectedSymbolRecords.GetValueOrDefault(Context.Archive.Symbol) > 0)
        {
            await AppendFilteredReceiptAsync(BasePath, CohortSha256, Date, Context.Archive.Symbol, Receipt, DayEntries, CancellationToken).ConfigureAwait(false);
        }

        foreach (var (Key, Value) in Receipt.ManifestHashes)
        {
            // Values that fail IsHex64 are skipped.
            if (!IsHex64(Value)) continue;

            string ExpectedSuffix = $"{Resources.ArchiveLayout.qf()}{FilePrefix}{Resources.ArchiveLayout.BR()}{Value}{Resources.ArchiveLayout.Br()}";
            // Keys are normalised to forward slashes and compared ordinally, so only an entry
            // whose path ends in the prefix-and-hash file name is saved.
            if (!Key.Replace('\\', '/').EndsWith(ExpectedSuffix, System.StringComparison.Ordinal)) continue;

            await SaveReceiptAsync(System.IO.Path.Combine(ArchiveRoot, Resources.ArchiveLayout.Ol(), Resources.ArchiveLayout.bI(), string.Concat(FilePrefix, Resources.ArchiveLayout.BR(), Value, Resources.ArchiveLayout.Br())), Value, false, Date, CohortSha256, Ranges, CancellationToken).ConfigureAwait(false);
        }
    }
}
