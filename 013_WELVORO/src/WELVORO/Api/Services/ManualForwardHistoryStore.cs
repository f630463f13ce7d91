/*
 * Queues replay-record writes per session and deletes a session's folder under the root folder.
 * All calls for an id share one slot. Each write replaces the slot's pending record, bumps its
 * version and registers a waiter. A background drain starts only when none is already running.
 * Deletion holds the slot's archive gate, marks the id deleted and waits for pending writes before
 * removing the folder, and writes check IsDeleted before queuing.
 */
using System.Text.Json;
using WELVORO.Api.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>Persists bounded manual-forward replay records.</summary>
public sealed partial class ManualForwardHistoryStore
{
    public const string FolderName = "replays";
    public const string RecordFileName = "replay.json";
    public const string SummaryFileName = "replay-summary.json";
    private const long MaximumBundleBytes = 256L * 1024 * 1024;

    private readonly string rootFolder;
    private readonly ILogger<ManualForwardHistoryStore> logger;

    public Task QueueWriteAsync(ManualForwardHistoryRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        EnsureValidSessionId(record.SessionId);

        // Continuations of callers awaiting this task will not run inline on whichever thread
        // completes it.
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var queue = writeQueues.GetOrAdd(
            record.SessionId,
            static _ => new SessionSlot());

        lock (queue)
        {
            if (IsDeleted(record.SessionId))
            {
                // A write for a deleted session returns a completed task without queuing anything.
                return Task.CompletedTask;
            }

            // Only the latest record is kept as Pending, so earlier unsaved records are
            // superseded. Each waiter is tagged with its version: three quick calls leave the
            // third record pending and PendingVersion raised by 3.
            queue.Pending = record;
            queue.PendingVersion++;
            queue.Waiters.Add((queue.PendingVersion, completion));
            if (!queue.Running)
            {
                queue.Running = true;
                _ = Task.Run(() => DrainQueueAsync(record.SessionId, queue));
            }
        }

        return completion.Task;
    }

    public async Task<bool> TryDeleteBundleAsync(
        string id,
        bool force = false,
        CancellationToken cancellationToken = default)
    {
        if (!IsValidId(id))
        {
            return false;
        }

        var slot = writeQueues.GetOrAdd(id, static _ => new SessionSlot());
        await slot.ArchiveGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var newlyDeleted = deletedIds.TryAdd(id, 0);
            await WaitForPendingWritesAsync(slot, cancellationToken).ConfigureAwait(false);
            var folder = Path.Combine(rootFolder, id);
            if (!Directory.Exists(folder))
            {
                // A missing folder yields true only when this call first marked the id deleted and
                // force was set, so a second forced delete returns false.
                return newlyDeleted && force;
            }

            Directory.Delete(folder, true);
            logger.LogInformation("manual_forward_history_bundle_deleted {Id}", id);
            return true;
        }
        finally
        {
            slot.ArchiveGate.Release();
        }
    }

    private async Task<ManualForwardHistorySummary?> ReadSummaryAsync(
        string summaryPath,
        CancellationToken cancellationToken = default)
    {
        var json = await File.ReadAllTextAsync(summaryPath, cancellationToken)
            .ConfigureAwait(false);
        return JsonSerializer.Deserialize<ManualForwardHistorySummary>(json, jsonOptions);
    }
}
