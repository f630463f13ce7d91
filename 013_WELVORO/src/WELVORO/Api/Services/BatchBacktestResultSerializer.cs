/*
 * Persists a batch backtest manifest into its own batch folder as an indented manifest JSON plus a
 * history entry derived from it, and checks that a stored batch is consistent. Save validates the
 * manifest, runs an optional hook, serializes both payloads outside the lock, then writes them
 * under SaveGate so the pair is not interleaved with other writers holding that gate.
 * VerifyStoredManifest requires the manifest file to exist and rewrites the history file only when
 * its bytes differ from what the manifest produces. ValidateManifest and ValidateHistoryEntry
 * apply matching status, UTC timestamp and progress rules to each form, throwing
 * InvalidDataException at the first failure.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using App.Conversion;

namespace WELVORO.Api.Services;

public sealed partial class BatchBacktestResultSerializer
{
    /// <summary>
    /// Name of the manifest file inside every batch folder, shared by Save and the existence check
    /// in VerifyStoredManifest.
    /// </summary>
    private const string ManifestFileName = "batch.json";

    /// <summary>
    /// History file name; internal, so code elsewhere in the assembly can locate the same file.
    /// </summary>
    internal const string HistoryFileName = "history.json";

    private readonly string batchesRootPath;

    private readonly string workingRootPath;

    /// <summary>
    /// Optional callback run by Save after validation and before the folder is created, so an
    /// exception from it leaves nothing on disk.
    /// </summary>
    private readonly Action<BatchBacktestManifest>? beforeWrite;

    public void Save(BatchBacktestManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Passing the manifest's own BatchId makes the id-match check pass trivially; the call
        // still enforces name, status, timestamp and item rules before anything is written.
        ValidateManifest(manifest, manifest.BatchId);

        beforeWrite?.Invoke(manifest);

        var batchPath = GetBatchFolder(manifest.BatchId);
        Directory.CreateDirectory(batchPath);

        var manifestPath = Path.Combine(batchPath, ManifestFileName);
        // Both payloads are serialized before taking the lock, keeping only the file writes inside
        // it.
        var manifestBytes = WelvoroJsonSerializer.SerializeToUtf8Bytes(
            manifest,
            WelvoroJsonOptions.Create(indented: true));

        var historyPath = Path.Combine(batchPath, HistoryFileName);
        var historyEntry = BuildHistoryEntry(manifest);
        var historyBytes = SerializeHistoryEntry(historyEntry);

        // The manifest is written before the history; if the second write fails,
        // VerifyStoredManifest can later regenerate the history from the manifest.
        lock (SaveGate)
        {
            WriteAtomically(manifestPath, manifestBytes);
            WriteAtomically(historyPath, historyBytes);
        }
    }

    internal void VerifyStoredManifest(BatchBacktestManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        ValidateManifest(manifest, manifest.BatchId);

        var batchPath = GetBatchFolder(manifest.BatchId);
        // Only the manifest file's presence is checked; its contents are not read or compared with
        // the passed manifest.
        if (!File.Exists(Path.Combine(batchPath, ManifestFileName)))
        {
            throw new InvalidDataException(
                $"Cannot load batch '{manifest.BatchId}' because {ManifestFileName} is missing from the batch folder.");
        }

        var historyPath = Path.Combine(batchPath, HistoryFileName);
        var expectedHistoryBytes = SerializeHistoryEntry(BuildHistoryEntry(manifest));

        lock (SaveGate)
        {
            // Byte-for-byte comparison: a missing file or any difference, including formatting,
            // leads to a rewrite; an identical file is left untouched.
            if (File.Exists(historyPath)
                && File.ReadAllBytes(historyPath).AsSpan().SequenceEqual(expectedHistoryBytes))
            {
                return;
            }

            WriteAtomically(historyPath, expectedHistoryBytes);
        }
    }

    /// <summary>
    /// Checks a persisted history entry against the same kind of rules as the manifest, but through
    /// counters rather than item statuses.
    /// </summary>
    private static void ValidateHistoryEntry(BatchBacktestHistoryEntry entry, string requestedBatchId)
    {
        if (!string.Equals(entry.BatchId, requestedBatchId, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"History entry BatchId '{entry.BatchId}' does not match requested batch id '{requestedBatchId}'.");
        }

        NameValidation.ValidateName(entry.BatchId, "BatchId");

        // Parsing is case-sensitive, so a status stored as "completed" rather than the exact
        // member name is rejected.
        if (!Enum.TryParse<BatchBacktestStatus>(entry.Status, ignoreCase: false, out var status))
        {
            throw new InvalidDataException(
                $"Batch '{entry.BatchId}' has invalid persisted Status '{entry.Status}'.");
        }

        if (entry.StartedAt.Kind != DateTimeKind.Utc)
        {
            throw new InvalidDataException(
                $"Batch '{entry.BatchId}' has persisted StartedAt with a non-UTC DateTimeKind; history entries require UTC timestamps.");
        }

        if (entry.CompletedAt is { } completedAt)
        {
            if (completedAt.Kind != DateTimeKind.Utc)
            {
                throw new InvalidDataException(
                    $"Batch '{entry.BatchId}' has persisted CompletedAt with a non-UTC DateTimeKind; history entries require UTC timestamps.");
            }
            if (completedAt < entry.StartedAt)
            {
                throw new InvalidDataException(
                    $"Batch '{entry.BatchId}' has persisted CompletedAt earlier than StartedAt.");
            }
        }

        // Counters must be non-negative, Total at least 1, and Successful plus Failed no more than
        // Completed, which cannot exceed Total. For example, Total 5, Completed 4, Successful 3,
        // Failed 2 fails because 3 + 2 > 4.
        if (entry.TotalBacktests < 1
            || entry.CompletedBacktests < 0
            || entry.SuccessfulBacktests < 0
            || entry.FailedBacktests < 0
            || entry.CompletedBacktests > entry.TotalBacktests
            || entry.SuccessfulBacktests > entry.CompletedBacktests
            || entry.FailedBacktests > entry.CompletedBacktests
            || entry.SuccessfulBacktests + entry.FailedBacktests > entry.CompletedBacktests)
        {
            throw new InvalidDataException(
                $"Batch '{entry.BatchId}' has inconsistent backtest counters.");
        }

        var terminal = status is BatchBacktestStatus.Completed
            or BatchBacktestStatus.PartiallyCompleted
            or BatchBacktestStatus.Failed
            or BatchBacktestStatus.Stopped;
        // A terminal status needs CompletedAt and Completed equal to Total; a non-terminal one
        // must have no CompletedAt. A Stopped entry with Total 5 and Completed 3 is rejected.
        if (terminal != entry.CompletedAt.HasValue
            || (terminal && entry.CompletedBacktests != entry.TotalBacktests))
        {
            throw new InvalidDataException(
                $"Batch '{entry.BatchId}' has CompletedAt presence or counters that do not reflect its terminal state.");
        }

        if (status == BatchBacktestStatus.Completed && entry.SuccessfulBacktests != entry.TotalBacktests)
        {
            throw new InvalidDataException(
                $"Completed batch '{entry.BatchId}' must report SuccessfulBacktests equal to TotalBacktests.");
        }

        // With Total 4, Successful 0 or 4 is rejected for PartiallyCompleted, while 1 to 3 passes.
        if (status == BatchBacktestStatus.PartiallyCompleted
            && (entry.SuccessfulBacktests == 0 || entry.SuccessfulBacktests == entry.TotalBacktests))
        {
            throw new InvalidDataException(
                $"PartiallyCompleted batch '{entry.BatchId}' must report some but not all backtests as successful.");
        }
    }

    /// <summary>
    /// Validates a manifest loaded or about to be saved for batchId; rules run in order and the
    /// first failure throws.
    /// </summary>
    internal static void ValidateManifest(BatchBacktestManifest manifest, string batchId)
    {
        // Only schema version 1 is accepted; any other value is rejected before further checks.
        if (manifest.SchemaVersion != 1)
        {
            throw new InvalidDataException(
                $"Batch '{batchId}' has unsupported SchemaVersion {manifest.SchemaVersion}.");
        }

        if (!string.Equals(manifest.BatchId, batchId, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"Batch manifest BatchId '{manifest.BatchId}' does not match requested batch id '{batchId}'.");
        }

        NameValidation.ValidateName(manifest.BatchId, "BatchId");

        if (!Enum.TryParse<BatchBacktestStatus>(manifest.Status, ignoreCase: false, out var status))
        {
            throw new InvalidDataException(
                $"Batch '{manifest.BatchId}' has invalid persisted Status '{manifest.Status}'.");
        }

        if (manifest.StartedAt.Kind != DateTimeKind.Utc)
        {
            throw new InvalidDataException(
                $"Batch '{manifest.BatchId}' has persisted StartedAt with a non-UTC DateTimeKind; batch manifests require UTC timestamps.");
        }

        if (manifest.MaxConcurrentBacktests < 1)
        {
            throw new InvalidDataException(
                $"Batch '{manifest.BatchId}' has MaxConcurrentBacktests below 1.");
        }

        if (manifest.Items.Count == 0)
        {
            throw new InvalidDataException(
                $"Batch '{manifest.BatchId}' has no persisted items.");
        }

        var terminal = status is BatchBacktestStatus.Completed
            or BatchBacktestStatus.PartiallyCompleted
            or BatchBacktestStatus.Failed
            or BatchBacktestStatus.Stopped;
        // Unlike history entries, manifests carry no counters here; progress is checked further
        // down through item statuses.
        if (terminal != manifest.CompletedAt.HasValue)
        {
            throw new InvalidDataException(
                $"Batch '{manifest.BatchId}' has CompletedAt presence that does not reflect its terminal state.");
        }

        if (manifest.CompletedAt is { } completedAt)
        {
            if (completedAt.Kind != DateTimeKind.Utc)
            {
                throw new InvalidDataException(
                    $"Batch '{manifest.BatchId}' has persisted CompletedAt with a non-UTC DateTimeKind; batch manifests require UTC timestamps.");
            }
            if (completedAt < manifest.StartedAt)
            {
                throw new InvalidDataException(
                    $"Batch '{manifest.BatchId}' has CompletedAt earlier than StartedAt.");
            }
        }

        // Only a Failed batch must carry an Error, and a whitespace-only Error counts as missing.
        if (status == BatchBacktestStatus.Failed && string.IsNullOrWhiteSpace(manifest.Error))
        {
            throw new InvalidDataException(
                $"Failed batch '{manifest.BatchId}' is missing its Error.");
        }

        var completedItemCount = 0;
        var terminalItemCount = 0;
        // Items must appear in Index order starting at 0: an item at position 1 whose Index is 2
        // is rejected, which also rules out gaps and duplicates.
        for (var index = 0; index < manifest.Items.Count; index++)
        {
            var item = manifest.Items[index];
            if (item is null)
            {
                throw new InvalidDataException(
                    $"Batch '{manifest.BatchId}' has a null persisted item at index {index}.");
            }

            if (item.Index != index)
            {
                throw new InvalidDataException(
                    $"Batch '{manifest.BatchId}' has persisted item Index {item.Index} at array position {index}; item indexes must exactly match their array positions.");
            }

            ValidateItem(manifest.BatchId, item);

            // Item statuses are compared ordinally with the enum member names, so any other casing
            // is neither counted as completed nor as terminal.
            if (string.Equals(item.Status, BacktestJobStatus.Completed.ToString(), StringComparison.Ordinal))
            {
                completedItemCount++;
            }

            // An item counts as finished when it is Completed, Failed or Stopped.
            if (string.Equals(item.Status, BacktestJobStatus.Completed.ToString(), StringComparison.Ordinal)
                || string.Equals(item.Status, BacktestJobStatus.Failed.ToString(), StringComparison.Ordinal)
                || string.Equals(item.Status, BacktestJobStatus.Stopped.ToString(), StringComparison.Ordinal))
            {
                terminalItemCount++;
            }
        }

        // A terminal batch with 3 items, one still not finished, gives terminalItemCount 2 and is
        // rejected.
        if (terminal && terminalItemCount != manifest.Items.Count)
        {
            throw new InvalidDataException(
                $"Terminal batch '{manifest.BatchId}' has items that have not finished.");
        }

        if (status == BatchBacktestStatus.Completed && completedItemCount != manifest.Items.Count)
        {
            throw new InvalidDataException(
                $"Completed batch '{manifest.BatchId}' has items that did not complete.");
        }

        // For 3 items, 1 or 2 completed passes as PartiallyCompleted; 0 or 3 is rejected.
        if (status == BatchBacktestStatus.PartiallyCompleted
            && (completedItemCount == 0 || completedItemCount == manifest.Items.Count))
        {
            throw new InvalidDataException(
                $"PartiallyCompleted batch '{manifest.BatchId}' must have some but not all items completed.");
        }
    }
}
