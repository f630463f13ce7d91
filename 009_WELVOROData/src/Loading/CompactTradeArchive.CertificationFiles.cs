/*
 * Finds the certification files that belong to an archive source file. It checks the manifest,
 * then works out the cache root and authoring date from the year, month and day directories that
 * hold the source file. The manifest's source object key and transport pick one of three readers.
 * Each check that fails here returns an empty list.
 */
using System.Globalization;
using App.Text;

namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    private static async Task<IReadOnlyList<CertificationFile>> ReadCertificationFilesAsync(
        string sourcePath,
        string directory,
        Manifest manifest,
        CancellationToken cancellationToken)
    {
        // A manifest with unverified selection windows yields no certification files.
        if (manifest.UnverifiedSelectionWindows != null)
            return Array.Empty<CertificationFile>();

        string selectionFingerprint = manifest.SelectionFingerprint;
        // The fingerprint must be exactly 64 hex digits because it becomes a directory name under
        // the cache root below.
        if (selectionFingerprint == null || selectionFingerprint.Length != 64 || !selectionFingerprint.All(Uri.IsHexDigit))
            return Array.Empty<CertificationFile>();

        var windows = manifest.SelectionWindows;
        if (windows == null || windows.Count <= 0)
            return Array.Empty<CertificationFile>();

        // The source file is expected to sit under the partition root, then one more level, then
        // year, month and day directories. A shallower path leaves a link in this chain null, and
        // the name check then fails.
        DirectoryInfo? dayDirectory = new FileInfo(sourcePath).Directory;
        DirectoryInfo? monthDirectory = dayDirectory!.Parent;
        DirectoryInfo? yearDirectory = monthDirectory?.Parent;
        DirectoryInfo? partitionRoot = yearDirectory?.Parent?.Parent;
        if (partitionRoot?.Name != StringTable.GetCachedString585())
            return Array.Empty<CertificationFile>();

        DirectoryInfo? cacheDirectory = partitionRoot.Parent;
        if (cacheDirectory == null)
            return Array.Empty<CertificationFile>();

        // The year, month and day directory names are joined and must parse exactly in the
        // expected format.
        if (!DateOnly.TryParseExact(
                $"{yearDirectory!.Name}{StringTable.Literal241()}{monthDirectory!.Name}{StringTable.Literal241()}{dayDirectory.Name}",
                StringTable.Literal333(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly authoringDate))
            return Array.Empty<CertificationFile>();

        // Formatting the parsed date again gives the text used both in path segments and in the
        // exact key comparison below.
        string dateText = authoringDate.ToString(StringTable.Literal333(), CultureInfo.InvariantCulture);
        string datePath = Path.Combine(cacheDirectory.FullName, StringTable.GetCachedString610(), selectionFingerprint);
        // A key that matches by prefix reads a per-symbol file and passes true. A key that matches
        // exactly reads a fixed leaf under the date and passes false.
        if (manifest.SourceObjectKey.StartsWith(StringTable.LoadText1009(), StringComparison.Ordinal))
        {
            return await ReadCertificationFilesByDateAsync(
                Path.Combine(datePath, StringTable.LoadText1010(), dateText, manifest.Symbol,
                    ValidateHexHash(manifest.SourceSha256) + StringTable.LoadText1011()),
                manifest, selectionFingerprint, authoringDate, true, cancellationToken).ConfigureAwait(false);
        }

        if (manifest.SourceObjectKey == StringTable.LoadText1012() + dateText)
        {
            string leaf = dateText + StringTable.Literal241() + ValidateHexHash(manifest.SourceSha256) + StringTable.Literal173();
            return await ReadCertificationFilesByDateAsync(
                Path.Combine(datePath, StringTable.LoadText1013(), StringTable.GetCachedString597(), leaf),
                manifest, selectionFingerprint, authoringDate, false, cancellationToken).ConfigureAwait(false);
        }

        // Any other key falls back to the full reader only for this one transport, and that reader
        // also gets the source path and directory.
        if (manifest.Transport != StringTable.LoadText956())
            return Array.Empty<CertificationFile>();

        return await ReadCertificationFilesFullAsync(sourcePath, directory, manifest, selectionFingerprint,
            datePath, dateText, authoringDate, cancellationToken).ConfigureAwait(false);
    }
}
