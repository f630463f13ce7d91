/*
 * Finds and checks an archive manifest, and lists candidate folder and key pairs for the source
 * cohort. LoadManifestAsync follows a pointer file to a manifest named by generation. It checks
 * the version, fingerprint, generation format, SHA-256 hash and manifest contents before returning
 * the manifest. EnumerateEntries lazily yields the source folder first, then per-date paths under
 * cohortFolder.
 */
using System.Text.Json;
using WELVORO.Massive;

namespace Archive;

internal sealed partial class ArchiveLoader
{
    private static async Task<MassiveQuoteArchive.ArchiveManifest?> LoadManifestAsync(string directory, string symbol, DateTime day, string fingerprint, CancellationToken cancellationToken)
    {
        FingerprintMatcher context = new FingerprintMatcher();
        context.Fingerprint = fingerprint;
        string pointerPath = BuildManifestPath(directory, context.Fingerprint);
        // A missing pointer file is the only case that returns null; every later failed check
        // throws InvalidDataException instead.
        if (!File.Exists(pointerPath)) return null;

        byte[] bytes = await File.ReadAllBytesAsync(pointerPath, cancellationToken).ConfigureAwait(false);
        ArchiveQuote quote = JsonSerializer.Deserialize<ArchiveQuote>(bytes, Options) ?? throw new InvalidDataException(Resources.Messages.Pe());
        // Only version 1 is accepted, and the pointer must carry the same fingerprint it was found
        // by; the parsed Guid is discarded, so the parse only checks Generation's format.
        if (quote.Version != 1 || quote.CohortFingerprint != context.Fingerprint || !Guid.TryParseExact(quote.Generation, Resources.Messages.gw(), out _))
            throw new InvalidDataException(Resources.Messages.PF());

        string path = Path.Combine(directory, quote.Generation + Resources.Messages.Kh());
        // The manifest bytes are hashed and compared as hex text with the pointer's
        // ManifestSha256, so a manifest that no longer matches its pointer is rejected.
        if (!File.Exists(path) || MassiveQuoteArchive.ComputeSha256Hex(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false)) != quote.ManifestSha256)
            throw new InvalidDataException(Resources.Messages.Pf());

        MassiveQuoteArchive.ArchiveManifest manifest = await MassiveQuoteArchive.LoadManifestAsync(path, symbol, day, true, cancellationToken).ConfigureAwait(false);
        // An empty Sources list is rejected explicitly, because All would pass it vacuously.
        if (!MassiveQuoteArchive.IsExecutionCoreDescriptor(manifest) || manifest.Sources.Count <= 0 || !manifest.Sources.All(context.MatchesFingerprint))
            throw new InvalidDataException(Resources.Messages.PG());
        return manifest;
    }

    private IEnumerable<(string Path, string Key)> EnumerateEntries()
    {
        yield return (sourceFolder, sourceFingerprint);
        string datePrefix = MassiveDataService.BuildDatePrefix(sourceDate);
        // Skip(1) leaves out the first date text the helper returns; only the later ones become
        // folders under cohortFolder.
        foreach (string key in MassiveDataService.EnumerateCalendarDateTexts(sourceDate).Skip(1))
        {
            string folder = Path.Combine(cohortFolder, key.Replace(Resources.Messages.BR(), Resources.Messages.DJ(), StringComparison.Ordinal));
            yield return (Path.Combine(folder, FileNameToken(sourceFingerprint)), sourceFingerprint);
            // When the fingerprint equals the date prefix, a second entry with the prefixed key is
            // yielded for the same folder, giving two entries for that date.
            if (sourceFingerprint == datePrefix)
            {
                string prefixed = MassiveDataService.WithPrefix(key);
                yield return (Path.Combine(folder, FileNameToken(prefixed)), prefixed);
            }
        }
    }
}
