/*
 * Validates a stored archive manifest against the requested symbol scopes and a
 * provider-unavailable ledger, and lists day-stamped flat-file archive objects for dataset
 * prefixes over a UTC day range. ValidateCoverageAsync returns false when a scope's coverage flag
 * disagrees with the ledger, and throws on structural or hash mismatches. ListArchiveObjectsAsync
 * asks the flat-file client once per distinct prefix and rejects the whole listing if any key is
 * malformed or repeated.
 */
using System.Globalization;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private static async Task<bool> ValidateCoverageAsync(
        ArchiveManifest manifest,
        IReadOnlyList<SymbolScope> requests,
        LoadOptions? ledger,
        string rootPath,
        CancellationToken cancellationToken)
    {
        // Projecting each manifest scope to a SymbolScope drops the other manifest fields before
        // comparing, and SequenceEqual also requires the same order and count as the requests.
        if (!manifest.Scopes
                .Select(scope => new SymbolScope(scope.Symbol, scope.FromUtc, scope.ToUtc, scope.ConditionPolicy))
                .SequenceEqual(requests))
            throw new InvalidDataException(Resources.Messages.ma());

        HashSet<string> seenLedgerShas = new(StringComparer.Ordinal);
        foreach (ManifestScope scope in manifest.Scopes)
        {
            bool hasUnavailableInterval = ledger?.FindInterval(
                scope.Symbol,
                Resources.Messages.bI(),
                scope.FromUtc,
                scope.ToUtc) is not null;
            // A ledger interval must exist exactly when CertifiedEmpty is false; any other pairing
            // means coverage is stale, so the caller gets false rather than an exception.
            if (hasUnavailableInterval != (scope.CertifiedEmpty == false))
                return false;

            string? ledgerSha = scope.ProviderUnavailableLedgerSha256;
            // The set ensures each referenced ledger file other than the current one is read and
            // hashed at most once.
            if (ledgerSha is null || ledgerSha == ledger!.Sha256 || !seenLedgerShas.Add(ledgerSha))
                continue;

            byte[] ledgerBytes = await File.ReadAllBytesAsync(
                Path.Combine(rootPath, Resources.Messages.Ln(), ledgerSha + Resources.Messages.Br()),
                cancellationToken).ConfigureAwait(false);
            // The file's content hash must equal the hash its name was built from.
            if (MassiveQuoteArchive.ComputeSha256Hex(ledgerBytes) != ledgerSha)
                throw new InvalidDataException(Resources.Messages.mB());
        }

        return true;
    }

    private async Task<IReadOnlyList<MassiveArchiveObject>> ListArchiveObjectsAsync(
        IReadOnlyCollection<string> prefixes,
        DateTime fromDate,
        DateTime toDate,
        CancellationToken cancellationToken)
    {
        MassiveFlatFileClient flatFileClient = FlatFileClient
            ?? throw new InvalidOperationException(Resources.Messages.lZ());
        if (prefixes.Count == 0 || prefixes.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException(Resources.Messages.mb(), Resources.Messages.mC());

        // Both bounds are truncated to UTC midnight, so the day filter below is inclusive at both
        // ends.
        DateTime fromDay = fromDate.ToUniversalTime().Date;
        DateTime toDay = toDate.ToUniversalTime().Date;
        if (toDay < fromDay)
            throw new ArgumentException(Resources.Messages.mc());

        List<MassiveArchiveObject> results = new();
        HashSet<string> seenKeys = new(StringComparer.Ordinal);
        foreach (string prefix in prefixes.Distinct(StringComparer.Ordinal))
        {
            string listPrefix = string.Concat(Resources.Messages.mD(), prefix, Resources.Messages.dZ());
            IReadOnlyList<MassiveFlatFileObject> objects = await flatFileClient
                .ListObjectsAsync(listPrefix, cancellationToken)
                .ConfigureAwait(false);
            foreach (MassiveFlatFileObject flatFileObject in objects)
            {
                // A key is accepted only if it parses as a date and formatting that date
                // reproduces the exact key, so stray suffixes or duplicate keys fail the listing
                // instead of being skipped.
                if (!flatFileObject.Key.StartsWith(listPrefix, StringComparison.Ordinal) ||
                    !DateTime.TryParseExact(
                        Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(flatFileObject.Key)),
                        Resources.Messages.W(),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out DateTime day) ||
                    flatFileObject.Key != string.Concat(
                        listPrefix,
                        day.ToString(Resources.Messages.lM(), CultureInfo.InvariantCulture),
                        Resources.Messages.lm()) ||
                    !seenKeys.Add(flatFileObject.Key))
                    throw new InvalidDataException(Resources.Messages.md());

                if (day >= fromDay && day <= toDay)
                    results.Add(new MassiveArchiveObject(prefix, day, flatFileObject.Key, flatFileObject.Size));
            }
        }

        // Sorting by day, then by dataset name ordinally, gives a stable order across prefixes.
        return results
            .OrderBy(archiveObject => archiveObject.DayUtc)
            .ThenBy(archiveObject => archiveObject.Dataset, StringComparer.Ordinal)
            .ToArray();
    }
}
