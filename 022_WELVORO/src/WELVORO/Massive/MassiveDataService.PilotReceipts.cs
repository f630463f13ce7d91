/*
 * Reads a manifest, an archive file and a cohort ledger from disk, and checks each against an
 * expected SHA-256 hex digest before using it. DownloadArchiveAsync rejects a manifest with
 * InvalidDataException when its length, hash, header fields, day window or record totals disagree
 * with the caller's expectations. RenderPilotReceiptAsync tries a primary path first and then a
 * fallback path named by the hash. LoadCohortAsync hashes the cohort file and passes it, with the
 * ledger bytes, to ParseLedger.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.IO.Hashing;
using System.Text.Json;
using WELVORO.Core;
using WELVORO.Core.Models;
using WELVORO.Data;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// The manifest is returned only after every check passes, so callers never see a partly
    /// validated one. The hash comparison is ordinal, so its case matters.
    /// </summary>
    internal static async Task<ArchiveManifest> DownloadArchiveAsync(
        string manifestPath,
        string expectedSha256,
        string cohortSha256,
        DateTime sourceNyDate,
        long? expectedLength,
        long? expectedRecords,
        CancellationToken cancellationToken) {
ArchiveIndex index = new ArchiveIndex();
byte[] bytes = await System.IO.File.ReadAllBytesAsync(manifestPath, cancellationToken).ConfigureAwait(false);
// A null expectedLength skips this check. Otherwise a wrong-sized file is rejected before any
// digest is computed.
if (expectedLength.HasValue && bytes.Length != expectedLength.GetValueOrDefault()) {
throw new InvalidDataException(Resources.Messages.Ne());
}
if (MassiveQuoteArchive.ComputeSha256Hex(bytes) != expectedSha256) {
throw new InvalidDataException(Resources.Messages.Ne());
}
ArchiveManifest? manifest = JsonSerializer.Deserialize<ArchiveManifest>(bytes, jsonOptions);
// The window is built first because StartUtc and EndUtc must equal its two bounds exactly.
index.Window = GetDayRange(sourceNyDate, Resources.Messages.bI());
if (manifest is null || manifest.Version != 1 || manifest.Provider != Resources.Messages.bj() || manifest.Dataset != Resources.Messages.bI()
 || manifest.Transport != Resources.Messages.bK() || manifest.Order != Resources.Messages.km() || manifest.CohortSha256 != cohortSha256) {
throw new InvalidDataException(Resources.Messages.NF());
}
// A null expectedRecords fails this check unless Records is also null.
if (manifest.SourceNyDate != sourceNyDate || manifest.StartUtc != index.Window.Item1 || manifest.EndUtc != index.Window.Item2 || manifest.Records != expectedRecords) {
throw new InvalidDataException(Resources.Messages.NF());
}
// A null Scopes list is rejected, and the per-scope record counts must add up to the manifest
// total.
if (manifest.Scopes is null || manifest.Scopes.Any(index.IsRequestValid) || manifest.Scopes.Sum(DelegateCache.Instance.RecordCount) != manifest.Records) {
throw new InvalidDataException(Resources.Messages.NF());
}
return manifest;
    }

    /// <summary>
    /// Returns null when no fallback file exists and the primary file is absent or has the wrong
    /// hash.
    /// </summary>
    internal static async Task<byte[]?> RenderPilotReceiptAsync(
        string rootDirectory,
        MassiveFilteredArchivePilotReceipt receipt,
        CancellationToken cancellationToken) {
string dateText = receipt.SourceDate.ToString(Resources.Messages.W(), CultureInfo.InvariantCulture);
// This lowercased hash is both the comparison value and the fallback file name.
string sha256 = receipt.Sha256.ToLowerInvariant();
string datasetDirectory = System.IO.Path.Combine(rootDirectory, receipt.Dataset);
string primaryPath = System.IO.Path.Combine(datasetDirectory, dateText + Resources.Messages.Br()),
fallbackPath = System.IO.Path.Combine(datasetDirectory, Resources.Messages.Nf(), dateText, sha256 + Resources.Messages.Br());
// A primary file with the wrong hash is not an error: control falls through to the fallback.
if (System.IO.File.Exists(primaryPath)) {
byte[] primaryBytes = await System.IO.File.ReadAllBytesAsync(primaryPath, cancellationToken).ConfigureAwait (false);
if (MassiveQuoteArchive.ComputeSha256Hex(primaryBytes) == sha256) {
return primaryBytes;
}
}
if (!System.IO.File.Exists(fallbackPath)) {
return null;
}  byte[] fallbackBytes = await System.IO.File.ReadAllBytesAsync(fallbackPath, cancellationToken).ConfigureAwait (false);
// A fallback file with the wrong hash throws, and the message includes the date and the dataset.
return MassiveQuoteArchive.ComputeSha256Hex(fallbackBytes) == sha256 ? fallbackBytes : throw new InvalidDataException(Resources.Messages.NH() + dateText + Resources.Messages.NG() + receipt.Dataset + Resources.Messages.Ng());}

    internal static async Task<LoadOptions?> LoadCohortAsync(
        string rootDirectory,
        CancellationToken cancellationToken) {
string ledgerPath = System.IO.Path.Combine(rootDirectory, Resources.Messages.Nh());
// Only a missing ledger yields null. Once the ledger exists, a missing or null cohort file throws
// instead.
if (!System.IO.File.Exists(ledgerPath)) {
return null;
}
byte[] ledgerBytes = await System.IO.File.ReadAllBytesAsync(ledgerPath, cancellationToken).ConfigureAwait(false);
byte[] cohortBytes = await System.IO.File.ReadAllBytesAsync(System.IO.Path.Combine(rootDirectory, Resources.Messages.Ki()), cancellationToken).ConfigureAwait(false);
MassiveArchiveCohort cohort = JsonSerializer.Deserialize<MassiveArchiveCohort>(cohortBytes, jsonOptions) ?? throw new InvalidDataException(Resources.Messages.Ku());
// The cohort digest covers the raw bytes, so even whitespace changes alter it.
return ParseLedger(ledgerBytes, ledgerPath, MassiveQuoteArchive.ComputeSha256Hex(cohortBytes), cohort);
    }
}
