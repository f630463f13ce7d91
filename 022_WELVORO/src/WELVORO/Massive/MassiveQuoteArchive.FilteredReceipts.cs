/*
 * Loads a cached per-source, per-day JSON file and checks it against the SHA-256 recorded in the
 * receipt's manifest and against the source's identity. It then adds that day's blocks to a list
 * the caller supplies. Any failed check makes it return without changing the list.
 */
namespace WELVORO.Massive;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Massive.Models;

public static partial class MassiveQuoteArchive {

	private static async Task AppendFilteredReceiptAsync (string directory, string sourcePath, DateTime day,
        string cohortSha256, MassiveFilteredSourceReceipt receipt, List<DayEntry> days, CancellationToken cancellationToken)
    {
        MassiveMarketArchiveReceipt source = receipt.Source;
        // Without a stored fingerprint, one is derived by hashing the object key, a separator and
        // the stored byte count, so the same object and size always give the same fingerprint.
        string fingerprint = receipt.SourceFingerprintId ?? ComputeHashHex (string.Concat (source.ObjectKey,
            Resources.Messages.Gc (), source.StoredBytes.ToString (CultureInfo.InvariantCulture)));
        string dayText = day.ToString (Resources.Messages.fF (), CultureInfo.InvariantCulture);
        // The same key serves as the manifest lookup and as the file name inside the directory.
        string key = $"{Resources.Messages.qG ()}{ComputeHashHex (sourcePath)}{Resources.Messages.dZ ()}{dayText}{Resources.Messages.dZ ()}{ComputeHashHex (fingerprint)}{Resources.Messages.Br ()}";
        KeyValuePair<string, string> entry = receipt.ManifestHashes.FirstOrDefault (pair =>
            string.Equals (pair.Key, key, StringComparison.Ordinal));

        // A missing manifest entry yields a default pair whose Key is null, and the recorded hash
        // must pass the 64-hex-character check.
        if (entry.Key is null || !IsHex64 (entry.Value)) return;
        byte[] bytes;
        try {
            bytes = await File.ReadAllBytesAsync (Path.Combine (directory, key), cancellationToken).ConfigureAwait (false);
        } catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException) {
            return;
        }
        // The hex strings are compared by exact string equality, so the manifest value must match
        // the letter case that ComputeSha256Hex produces.
        if (ComputeSha256Hex (bytes) != entry.Value) return;
        using JsonDocument document = JsonDocument.Parse (bytes);

        JsonElement root = document.RootElement;
        JsonElement header = root.GetProperty (Resources.Messages.qg ());
        // Any mismatch in the path, fingerprint, object key, hash or day discards the whole file.
        if (root.GetProperty (Resources.Messages.qH ()).GetString () != sourcePath ||
            root.GetProperty (Resources.Messages.qh ()).GetString () != fingerprint ||
            header.GetProperty (Resources.Messages.qI ()).GetString () != source.ObjectKey ||
            header.GetProperty (Resources.Messages.PC ()).GetString () != source.Sha256 ||
            header.GetProperty (Resources.Messages.Dx ()).GetDateTime () != day) return;

        foreach (JsonElement item in root.GetProperty (Resources.Messages.KS ()).EnumerateArray ()) {
            JsonElement block = item.GetProperty (Resources.Messages.KG ());
            if (block.GetProperty (Resources.Messages.r ()).GetString () != cohortSha256) continue;
            DateTime date = block.GetProperty (Resources.Messages.qi ()).GetDateTime ();
            // Only dates equal to the coverage start date or end date are kept, so dates strictly
            // between them are skipped.
            if (date != source.CoverageStartUtc.Date && date != source.CoverageEndUtc.Date) continue;
            List<ArchiveBlock>? blocks = JsonSerializer.Deserialize<List<ArchiveBlock>> (
                block.GetProperty (Resources.Messages.Kg ()), JsonOptions);
            // Null or empty block lists are not added.
            if (blocks is null || blocks.Count <= 0) continue;
            days.Add (new DayEntry (date, blocks));
        }
    }
}
