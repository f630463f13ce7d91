/*
 * Loads a stored archive plan for a date and checks it against this loader's state before
 * returning it. LoadPlanAsync first finds a pointer JSON file, which names the plan file by
 * fingerprint id and folder key and carries its SHA-256. It then reads the plan bytes, checks
 * their hash, deserializes them and compares version, fingerprint, cohort, symbols and selection
 * windows. BuildReceiptProofAsync then attaches a proof from the cached quote archive, if one is
 * present.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Massive;

namespace Archive;

internal sealed partial class ArchiveLoader : IAsyncDisposable
{
    /// <summary>
    /// Returns null when no pointer file exists for any candidate date text. A malformed pointer, a
    /// hash mismatch or a plan mismatch throws InvalidDataException instead.
    /// </summary>
    private async Task<ArchivePlan> LoadPlanAsync(DateTime asOfDate, CancellationToken cancellationToken)
    {
        var context = new ImportContext { Archive = this };
        // Candidates are tried in the order EnumerateCalendarDateTexts yields them, and the first
        // existing file wins.
        string filePath = MassiveDataService.EnumerateCalendarDateTexts(asOfDate)
            .Select(context.ToStoragePath)
            .FirstOrDefault(File.Exists);
        if (filePath == null)
        {
            return null;
        }

        using JsonDocument document = JsonDocument.Parse(await File.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(false));
        string fingerprintId = document.RootElement.GetProperty(Resources.Messages.Pa()).GetString();
        // Without a key property, the pointer's parent folder name is used; for example,
        // "x/abc/p.json" gives "abc".
        context.Key = document.RootElement.TryGetProperty(Resources.Messages.PB(), out JsonElement keyElement)
            ? keyElement.GetString()
            : Path.GetFileName(Path.GetDirectoryName(filePath));

        // The id must be exactly 69 characters, with hex in its first 64 and a fixed ending. The
        // key must also match one of the date's candidate texts.
        if (fingerprintId == null
            || fingerprintId.Length != 69
            || fingerprintId.Substring(0, 64).Any(FuncCache.Instance.IsNonHexCharacter)
            || !fingerprintId.EndsWith(Resources.Messages.Br(), StringComparison.Ordinal)
            || context.Key == null
            || !MassiveDataService.EnumerateCalendarDateTexts(asOfDate).Any(context.KeyMatches))
        {
            throw new InvalidDataException(Resources.Messages.Pb());
        }

        // The key and id become path segments only after the checks above have passed.
        byte[] bytes = await File.ReadAllBytesAsync(Path.Combine(cohortFolder, context.Key, fingerprintId), cancellationToken).ConfigureAwait(false);
        // This is an ordinal string comparison, so the stored hex must match ComputeSha256Hex's
        // letter case.
        if (MassiveQuoteArchive.ComputeSha256Hex(bytes) != document.RootElement.GetProperty(Resources.Messages.PC()).GetString())
        {
            throw new InvalidDataException(Resources.Messages.Pc());
        }

        ArchivePlan plan = JsonSerializer.Deserialize<ArchivePlan>(bytes, Options)
            ?? throw new InvalidDataException(Resources.Messages.PD());

        Verify(plan.Source, asOfDate);

        // Selection windows are compared as serialized JSON, so the same windows in a different
        // order or shape under Options count as a mismatch; symbols must also match in order.
        if (plan.Version != 1
            || FileNameToken(plan.SourceFingerprintId) != fingerprintId
            || plan.CohortFingerprint != CohortFingerprint
            || !((ReadOnlySpan<string>)plan.Symbols).SequenceEqual(symbols)
            || JsonSerializer.Serialize(plan.Selection, Options) != JsonSerializer.Serialize(selectionWindows, Options))
        {
            throw new InvalidDataException(Resources.Messages.Pd());
        }

        ValidateSelection(plan);
        plan.ReceiptSha256 = MassiveQuoteArchive.ComputeSha256Hex(bytes);
        // QuoteProof stays null when the object key is unknown or no cache file exists.
        plan.QuoteProof = await BuildReceiptProofAsync(plan.Source, asOfDate, cancellationToken).ConfigureAwait(false);
        return plan;
    }

    private async Task<MassiveDataService.ArchiveManifest> BuildReceiptProofAsync(MassiveMarketArchiveReceipt receipt, DateTime archiveDate, CancellationToken cancellationToken)
    {
        if (!MassiveDataService.IsKnownObjectKey(receipt.ObjectKey, archiveDate))
        {
            return null;
        }

        string cachePath = MassiveDataService.BuildCachePath(
            Path.Combine(dataRoot, Resources.Messages.bG(), Resources.Messages.bg(), Resources.Messages.bH(), CohortFingerprint),
            archiveDate,
            receipt.ObjectKey,
            receipt.Sha256);

        // The scope check runs before the existence check, so an out-of-scope source path throws
        // even when the cache file is missing.
        if (!IsScoped(receipt.SourcePath, cachePath))
        {
            throw new InvalidDataException(Resources.Messages.PE());
        }

        if (!File.Exists(cachePath))
        {
            return null;
        }

        return await MassiveDataService.DownloadArchiveAsync(
            cachePath,
            receipt.Sha256,
            CohortFingerprint,
            archiveDate,
            receipt.StoredBytes,
            receipt.Records,
            cancellationToken).ConfigureAwait(false);
    }
}
