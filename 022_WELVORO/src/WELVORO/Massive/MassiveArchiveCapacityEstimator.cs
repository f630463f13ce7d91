/*
 * Estimates how much disk space the append phase needs by scaling each inventoried dataset's
 * compressed source size with the persisted-to-source ratio measured in its pilot run. Inventory
 * and pilot rows are first checked and indexed by dataset name, ignoring case. One pass over the
 * inventory then adds up source bytes, cleanup space and scaled persisted bytes. It records each
 * dataset with no pilot instead of failing on it. A total requirement with headroom, and a verdict
 * on whether it fits, are given only when every dataset has a pilot.
 */
namespace WELVORO.Massive;

/// <summary>Calculates append-phase capacity from representative dataset observations.</summary>
public static class MassiveArchiveCapacityEstimator
{
    /// <summary>
    /// Throws on null sequences, negative available bytes, fewer than one concurrent day, headroom
    /// outside 0 to 1, an empty inventory, or any invalid or duplicate row.
    /// </summary>
    public static MassiveArchiveCapacityEstimate Estimate(
        IEnumerable<MassiveArchiveInventoryMeasurement> inventory,
        IEnumerable<MassiveArchivePilotMeasurement> pilots,
        long availableBytes,
        int concurrentDaysPerDataset = 2,
        decimal headroomFraction = 0.15m,
        bool retainCompressedSources = false)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(pilots);
        ArgumentOutOfRangeException.ThrowIfNegative(availableBytes);
        ArgumentOutOfRangeException.ThrowIfLessThan(concurrentDaysPerDataset, 1);

        if (headroomFraction < 0m || headroomFraction > 1m)
            throw new ArgumentOutOfRangeException(nameof(headroomFraction));

        // Both sequences are copied to arrays so each is enumerated once, and the pilot count is
        // known before the main loop.
        var rows = inventory.ToArray();
        var pilotRows = pilots.ToArray();

        if (rows.Length == 0)
            throw new ArgumentException("Inventory must contain at least one dataset.", nameof(inventory));

        // Keys ignore case, so "Trades" and "trades" count as a duplicate.
        var inventoryByDataset = new Dictionary<string, MassiveArchiveInventoryMeasurement>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var row in rows)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(row.Dataset);

            // A largest daily object bigger than the dataset's whole source size is rejected,
            // because that object is part of the total.
            if (row.DailyObjectCount <= 0
                || row.CompressedSourceBytes <= 0
                || row.LargestDailyObjectBytes <= 0
                || row.LargestDailyObjectBytes > row.CompressedSourceBytes)
            {
                throw new ArgumentException(
                    "Inventory datasets must have positive daily object counts and byte sizes, with no daily object larger than the source total.",
                    nameof(inventory));
            }

            if (!inventoryByDataset.TryAdd(row.Dataset, row))
                throw new ArgumentException($"Duplicate inventory dataset: {row.Dataset}", nameof(inventory));
        }

        var pilotByDataset = new Dictionary<string, MassiveArchivePilotMeasurement>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var pilot in pilotRows)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(pilot.Dataset);
            // Every pilot must match an inventory dataset, but an inventory dataset may have no
            // pilot.
            if (!inventoryByDataset.ContainsKey(pilot.Dataset))
            {
                throw new ArgumentException(
                    $"Pilot dataset {pilot.Dataset} is absent from inventory.",
                    nameof(pilots));
            }

            if (pilot.RecordCount <= 0
                || pilot.PersistedBytes <= 0
                || pilot.MatchedCompressedSourceBytes <= 0)
            {
                throw new ArgumentException(
                    "Pilot datasets must have positive record counts, persisted bytes and matched archive source bytes.",
                    nameof(pilots));
            }

            if (!pilotByDataset.TryAdd(pilot.Dataset, pilot))
            {
                throw new ArgumentException(
                    $"Duplicate pilot dataset: {pilot.Dataset}",
                    nameof(pilots));
            }
        }

        var datasetEstimates = new List<MassiveArchiveDatasetEstimate>();
        var missingPilotDatasets = new List<string>();
        long compressedSourceTotal = 0;
        long recordDependentPersistedTotal = 0;
        long eventualCompressedSourceCleanupTotal = 0;
        // This starts false when there are no pilots, so an empty pilot list never reports a
        // whole-market sample.
        bool isWholeMarketSample = pilotRows.Length > 0;

        foreach (var row in rows)
        {
            compressedSourceTotal = checked(
                compressedSourceTotal + row.CompressedSourceBytes);

            // Space needed while source days are still on disk, per dataset: largest daily object
            // times concurrent days, for example 500 bytes × 2 = 1000.
            eventualCompressedSourceCleanupTotal = checked(
                eventualCompressedSourceCleanupTotal
                + row.LargestDailyObjectBytes * concurrentDaysPerDataset);

            // A dataset with no pilot gets null persisted figures and a false sample flag, and it
            // forces the overall sample flag to false.
            if (!pilotByDataset.TryGetValue(row.Dataset, out var pilot))
            {
                missingPilotDatasets.Add(row.Dataset);

                datasetEstimates.Add(new MassiveArchiveDatasetEstimate(
                    row.Dataset,
                    row.CompressedSourceBytes,
                    null,
                    null,
                    false));

                isWholeMarketSample = false;
                continue;
            }

            // Scales the pilot's ratio to the full source and rounds up to whole bytes; source
            // 1000, persisted 300, matched 200 gives 1000 × 300 / 200 = 1500.
            var recordDependentPersistedBytes = checked((long)decimal.Ceiling(
                row.CompressedSourceBytes
                * (decimal)pilot.PersistedBytes
                / pilot.MatchedCompressedSourceBytes));

            recordDependentPersistedTotal = checked(
                recordDependentPersistedTotal + recordDependentPersistedBytes);

            datasetEstimates.Add(new MassiveArchiveDatasetEstimate(
                row.Dataset,
                row.CompressedSourceBytes,
                recordDependentPersistedBytes,
                (decimal)pilot.PersistedBytes / pilot.RecordCount,
                pilot.IsWholeMarketSample));

            // The overall flag stays true only if every dataset has a pilot and each pilot is a
            // whole-market sample.
            isWholeMarketSample &= pilot.IsWholeMarketSample;
        }

        var retainedCompressedSourceBytes = retainCompressedSources
            ? compressedSourceTotal
            : 0L;

        // If any pilot is missing, no partial persisted total is reported.
        var estimatedPersistedBytes = missingPilotDatasets.Count == 0
            ? recordDependentPersistedTotal
            : (long?)null;

        // Required = (retained source + persisted + cleanup) × (1 + headroom), rounded up; 0 +
        // 1500 + 1000 = 2500 × 1.15 = 2875.
        var requiredBytes = estimatedPersistedBytes is null
            ? (long?)null
            : (long)decimal.Ceiling(
                checked(
                    retainedCompressedSourceBytes
                    + recordDependentPersistedTotal
                    + eventualCompressedSourceCleanupTotal)
                * (1m + headroomFraction));

        // The fits flag is null when the requirement is unknown; otherwise a requirement equal to
        // the available bytes counts as fitting.
        return new MassiveArchiveCapacityEstimate(
            datasetEstimates.AsReadOnly(),
            compressedSourceTotal,
            retainedCompressedSourceBytes,
            estimatedPersistedBytes,
            eventualCompressedSourceCleanupTotal,
            requiredBytes,
            availableBytes,
            requiredBytes is null ? null : requiredBytes.Value <= availableBytes,
            missingPilotDatasets.AsReadOnly(),
            isWholeMarketSample);
    }
}
