/*
 * Finds an index file that vouches for a given archive hash, then reads the certification files it
 * lists to gather selection windows for the manifest's symbol. Candidates are the legacy file
 * first, then files in the certified directory, each read through ReadVerifiedBytesAsync. Only the
 * first candidate that passes every index check is processed, because the method returns from
 * inside the loop. Windows from success files are expanded through EnumerateWindowChain against
 * windows from metadata files, and the result is written to
 * manifest.LegacyUnverifiedSelectionWindows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Collections;
using App.Text;

namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    /// <summary>
    /// Returns the index file plus each certification file read, with hashes, or an empty list when
    /// no index matches or no windows are found; InvalidDataException escapes when a listed
    /// certification file has the wrong shape.
    /// </summary>
    private static async Task<IReadOnlyList<CertificationFile>> ReadCertificationFilesFullAsync(string expectedSha256,
                                                                                                string sourceKey,
                                                                                                Manifest manifest,
                                                                                                string catalogName,
                                                                                                string label,
                                                                                                string workingDirectory,
                                                                                                DateOnly sourceDate,
                                                                                                CancellationToken cancellationToken)
    {
        // A manifest with records and exactly one selection window needs no lookup, so nothing is
        // read and the manifest is left unchanged.
        if (manifest.Records > 0 && GetSelectionWindowsOrDefault(manifest).Count == 1)
            return Array.Empty<CertificationFile>();
        // The legacy file has no hash in its name, so it is read without a hash check; files in
        // certifiedDirectory are named by their hash.
        var legacyFile = Path.Combine(sourceKey,
                                      StringTable.GetCachedString597(),
                                      string.Concat(catalogName, StringTable.Literal173()));
        var certifiedDirectory = Path.Combine(sourceKey,
                                              StringTable.GetCachedString597(),
                                              StringTable.LoadText1014(),
                                              catalogName);
        // The legacy path is tried first even if it does not exist; a null read makes the loop
        // skip it.
        IEnumerable<string> files = new SingleItemList<string>(legacyFile);
        if (Directory.Exists(certifiedDirectory))
            files = files.Concat(Directory.EnumerateFiles(certifiedDirectory, StringTable.LoadText1015()));
        // Entry key suffix built from the lower-cased symbol, the source date formatted in
        // invariant culture and only the file name of label, so a label of a/b/x contributes x.
        var propertyName = string.Concat(new[]
        {
            StringTable.LoadText1016(),
            manifest.Symbol.ToLowerInvariant(),
            StringTable.GetCachedString639(),
            sourceDate.ToString(StringTable.GetCachedString586(), CultureInfo.InvariantCulture),
            StringTable.GetCachedString639(),
            Path.GetFileName(label)
        });
        foreach (var file in files)
        {
            var unavailableWindows = new List<SelectionWindow>();
            // For hashed files the name without extension is the expected hash, so a renamed or
            // altered file fails verification and is skipped.
            string? expectedHash = file == legacyFile ? null : Path.GetFileNameWithoutExtension(file);
            var bytes = await ReadVerifiedBytesAsync(file, expectedHash, cancellationToken).ConfigureAwait(false);
            if (bytes == null)
                continue;
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // Each condition must hold or the candidate is skipped: same working directory, the
            // manifest's source key, date and hash, and an entry ending with propertyName whose
            // value equals expectedSha256.
            if (!HasStringProperty(root, StringTable.GetCachedString589(), workingDirectory)
                || !root.TryGetProperty(StringTable.Literal33(), out var source)
                || !HasStringProperty(source, StringTable.LoadText1017(), manifest.SourceObjectKey)
                || !HasDateProperty(source, StringTable.LoadText1019(), sourceDate)
                || !HasStringProperty(source, StringTable.LoadText1018(), manifest.SourceSha256)
                || !root.TryGetProperty(StringTable.LoadText1020(), out var certifiedEntries)
                || !certifiedEntries.EnumerateObject().Any(property => MatchesPathSuffix(property.Name, propertyName)
                                                                       && property.Value.ValueKind == JsonValueKind.String
                                                                       && property.Value.GetString() == expectedSha256))
                continue;

            // The index file is reported first, with the hash of the bytes actually read.
            var certified = new List<CertificationFile> { new CertificationFile(file, Hash(bytes)) };
            var selectionWindows = new List<SelectionWindow>();
            foreach (var entry in certifiedEntries.EnumerateObject())
            {
                var sha = entry.Value.GetString();
                // Only values of exactly 64 hex digits count as hashes; a 63-character value or
                // one containing 'g' is ignored.
                if (sha is null
                    || sha.Length != 64
                    || !sha.All(Uri.IsHexDigit))
                    continue;
                // Which of two prefixes the entry name ends with decides whether this is a success
                // or metadata file and which directory it is read from.
                var certificationName = string.Concat(catalogName, StringTable.Literal241(), sha, StringTable.Literal173());
                var isSuccess = MatchesPathSuffix(entry.Name, string.Concat(StringTable.LoadText1021(), certificationName));
                var isMetadata = MatchesPathSuffix(entry.Name, string.Concat(StringTable.LoadText1022(), certificationName));
                if (!isSuccess && !isMetadata)
                    continue;
                var certificationPath = Path.Combine(sourceKey,
                                                     isSuccess ? StringTable.LoadText1024() : StringTable.LoadText1023(),
                                                     StringTable.GetCachedString597(),
                                                     certificationName);
                // The hash from the index entry is the expected content hash of the certification
                // file.
                var certificationBytes = await ReadVerifiedBytesAsync(certificationPath, sha, cancellationToken).ConfigureAwait(false);
                if (certificationBytes == null)
                {
                    // An unreadable metadata file is ignored, but an unreadable success file stops
                    // processing: the manifest falls back to its default windows and windows
                    // gathered so far are discarded.
                    if (!isSuccess)
                        continue;
                    manifest.LegacyUnverifiedSelectionWindows = GetSelectionWindowsOrDefault(manifest);
                    return certified;
                }
                using (var certification = JsonDocument.Parse(certificationBytes))
                {
                    var certificationRoot = certification.RootElement;
                    // Mismatched working directory or date here throws rather than skipping,
                    // unlike index mismatches.
                    if (!HasStringProperty(certificationRoot, StringTable.LoadText1025(), workingDirectory)
                        || !HasStringProperty(certificationRoot, StringTable.GetCachedString595(), StringTable.GetCachedString597())
                        || !HasDateProperty(certificationRoot, StringTable.LoadText1026(), sourceDate))
                        throw new InvalidDataException(StringTable.LoadText1027());
                    if (isSuccess)
                    {
                        // A success file must also carry the expected status and a false flag;
                        // windows are read only from periods whose symbol equals manifest.Symbol.
                        if (!HasStringProperty(certificationRoot, StringTable.LoadText1028(), StringTable.LoadText1029())
                            || certificationRoot.GetProperty(StringTable.LoadText1030()).ValueKind != JsonValueKind.False)
                            throw new InvalidDataException(StringTable.LoadText1031());
                        foreach (var period in certificationRoot.GetProperty(StringTable.LoadText1032()).EnumerateArray())
                        {
                            if (!HasStringProperty(period, StringTable.GetCachedString594(), manifest.Symbol))
                                continue;
                            ReadSelectionWindows(period, manifest, selectionWindows);
                        }
                    }
                    else if (HasStringProperty(certificationRoot, StringTable.GetCachedString594(), manifest.Symbol)
                             && HasStringProperty(certificationRoot, StringTable.LoadText1028(), StringTable.LoadText1033())
                             && certificationRoot.GetProperty(StringTable.LoadText1034())
                                                 .GetProperty(StringTable.LoadText1035())
                                                 .GetInt64() == 0)
                    {
                        ReadSelectionWindows(certificationRoot, manifest, unavailableWindows);
                    }
                }
                // Added for both kinds once parsed, whether or not windows were taken from it.
                certified.Add(new CertificationFile(certificationPath, sha));
            }
            // Runs after all entries, so metadata entries listed after a success entry still
            // affect the chain.
            manifest.LegacyUnverifiedSelectionWindows = selectionWindows
                .SelectMany(window => EnumerateWindowChain(window, unavailableWindows))
                .ToList();
            // Without success windows the certified files are dropped, though the manifest still
            // receives an empty window list.
            return selectionWindows.Count == 0 ? new List<CertificationFile>() : certified;
        }
        // Reached when no candidate passes verification and the index checks; the manifest is not
        // updated.
        return Array.Empty<CertificationFile>();
    }
}
