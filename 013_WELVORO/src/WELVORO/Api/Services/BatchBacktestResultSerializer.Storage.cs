/*
 * Keeps each stored batch in its own folder, named by the validated batch id. Each file is written
 * in full to a uniquely named temporary file in a working folder and then moved over its target.
 * History entries are built by counting the states of a manifest's items, validated, and
 * serialized as indented JSON. Stored items are checked for a parsable status, UTC timestamps and
 * ordered times; any breach throws InvalidDataException naming the batch and the item index.
 */
using App.Conversion;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

/// <summary>
/// Where batches are stored (one folder a batch under the results folder's batches folder) and how
/// their files are written: whole, through a temporary file and a move.
/// </summary>
public sealed partial class BatchBacktestResultSerializer
{
    /// <summary>
    /// Static, so every serializer instance in the process shares this one lock object.
    /// </summary>
    private static readonly object SaveGate = new();

    /// <summary>
    /// Both roots come from the same results folder, and the working folder sits inside the batches
    /// folder, so temporary files are on the same volume as their targets.
    /// </summary>
    public BatchBacktestResultSerializer(WelvoroConfiguration configuration)
        : this(Path.Combine(configuration.GetResultsFolder(), "batches"), Path.Combine(configuration.GetResultsFolder(), "batches", ".working"))
    {
    }

    /// <summary>
    /// Takes both roots directly; beforeWrite is optional and stored as given.
    /// </summary>
    internal BatchBacktestResultSerializer(string batchesRootPath, string workingRootPath, Action<BatchBacktestManifest>? beforeWrite = null)
    {
        this.batchesRootPath = batchesRootPath;
        this.workingRootPath = workingRootPath;
        this.beforeWrite = beforeWrite;
    }

    private string GetBatchFolder(string batchId)
    {
        // The id is validated before it is joined to the root, so an invalid id throws here rather
        // than producing a folder path.
        NameValidation.ValidateName(batchId, nameof(batchId));
        return Path.Combine(batchesRootPath, batchId);
    }

    /// <summary>The summary the history lists: the manifest's state and its item counters.</summary>
    private static BatchBacktestHistoryEntry BuildHistoryEntry(BatchBacktestManifest manifest) => new()
    {
        BatchId = manifest.BatchId,
        BatchName = manifest.BatchName,
        Status = manifest.Status,
        StartedAt = manifest.StartedAt,
        CompletedAt = manifest.CompletedAt,
        TotalBacktests = manifest.Items.Count,
        CompletedBacktests = manifest.Items.Count(item => IsFinished(item.Status)),
        SuccessfulBacktests = manifest.Items.Count(item => item.Status == nameof(BacktestJobStatus.Completed)),
        FailedBacktests = manifest.Items.Count(item => item.Status == nameof(BacktestJobStatus.Failed)),
        Error = manifest.Error
    };

    /// <summary>
    /// Completed, Failed and Stopped are finished, and any other status is not. Example: items
    /// Completed, Failed and Running give TotalBacktests 3, CompletedBacktests 2,
    /// SuccessfulBacktests 1 and FailedBacktests 1.
    /// </summary>
    private static bool IsFinished(string status) =>
        status is nameof(BacktestJobStatus.Completed) or nameof(BacktestJobStatus.Failed) or nameof(BacktestJobStatus.Stopped);

    private static byte[] SerializeHistoryEntry(BatchBacktestHistoryEntry entry)
    {
        // Validation runs before serialization, so an invalid entry throws before any bytes exist.
        ValidateHistoryEntry(entry, entry.BatchId);
        return WelvoroJsonSerializer.SerializeToUtf8Bytes(entry, WelvoroJsonOptions.Create(indented: true));
    }

    /// <summary>An item needs a valid backtest id, a known status and UTC times, the completion not before the start.</summary>
    private static void ValidateItem(string batchId, BatchBacktestManifestItem item)
    {
        NameValidation.ValidateName(item.LocalBacktestId, nameof(item.LocalBacktestId));
        // The match is case-sensitive: "completed" fails where "Completed" passes.
        if (!Enum.TryParse<BacktestJobStatus>(item.Status, ignoreCase: false, out _))
            throw new InvalidDataException($"Batch '{batchId}' item {item.Index} has invalid persisted Status '{item.Status}'.");
        // A null time passes; only a time that is set must be UTC.
        if (item.StartedAt is { Kind: not DateTimeKind.Utc } || item.CompletedAt is { Kind: not DateTimeKind.Utc })
            throw new InvalidDataException($"Batch '{batchId}' item {item.Index} has a non-UTC timestamp.");
        // The order is checked only when both times are set.
        if (item.StartedAt is { } started && item.CompletedAt is { } completed && completed < started)
            throw new InvalidDataException($"Batch '{batchId}' item {item.Index} has CompletedAt earlier than StartedAt.");
    }

    private void WriteAtomically(string path, byte[] content)
    {
        Directory.CreateDirectory(workingRootPath);
        // A fresh GUID in N format gives every write its own temporary name, so concurrent writes
        // never share one.
        var temporary = Path.Combine(workingRootPath, Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllBytes(temporary, content);
        // overwrite: true replaces an existing target, so saving the same file a second time does
        // not throw.
        File.Move(temporary, path, overwrite: true);
    }
}
