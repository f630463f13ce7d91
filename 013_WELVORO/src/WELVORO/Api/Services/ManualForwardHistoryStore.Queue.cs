/*
 * Stores one JSON record per replay session, each in its own folder named by the session id.
 * Writes go through a per-session slot. The queued record sits in the slot, and DrainQueueAsync
 * takes it, writes it through a temporary file and completes every waiter its version covers.
 * Loads read the folder directly. An id listed in deletedIds is treated as gone: loads return
 * null, and drains skip its write.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// One folder a replay under the data folder's replays folder, holding its record. Writes of one
/// session are queued: only the newest pending record is written, and every waiter completes once
/// a record at least as new as its own is on disk.
/// </summary>
public sealed partial class ManualForwardHistoryStore
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. The same options
    /// serve both writing and loading, so a record reads back as it was written.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Ordinal keys: ids that differ only in case get separate slots.
    /// </summary>
    private readonly ConcurrentDictionary<string, SessionSlot> writeQueues = new(StringComparer.Ordinal);
    /// <summary>
    /// Used as a set. Only the presence of a key matters; the byte value is never read.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> deletedIds = new(StringComparer.Ordinal);

    public ManualForwardHistoryStore(WelvoroConfiguration configuration, ILogger<ManualForwardHistoryStore> logger)
    {
        rootFolder = configuration.ResolvePath(FolderName);
        this.logger = logger;
    }

    public bool IsDeleted(string sessionId) => deletedIds.ContainsKey(sessionId);

    /// <summary>A live session's history may be deleted before its first record is written.</summary>
    public Task<bool> DeleteAsync(string sessionId, bool active, CancellationToken cancellationToken) =>
        TryDeleteBundleAsync(sessionId, active, cancellationToken);

    /// <summary>
    /// Returns null for an invalid id, a deleted id or a missing record file. The id is validated
    /// first, so a value holding a path separator or '.' never reaches Path.Combine. A malformed
    /// file surfaces as the serializer's JsonException.
    /// </summary>
    public async Task<ManualForwardHistoryRecord?> LoadAsync(string sessionId, CancellationToken cancellationToken)
    {
        if (!IsValidId(sessionId) || IsDeleted(sessionId))
            return null;
        var path = Path.Combine(rootFolder, sessionId, RecordFileName);
        if (!File.Exists(path))
            return null;
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<ManualForwardHistoryRecord>(stream, jsonOptions, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Ids are folder names: letters, digits, '_' and '-', at most 64 of them.</summary>
    private static bool IsValidId(string? id) =>
        !string.IsNullOrEmpty(id) && id.Length <= 64 && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-');

    /// <summary>
    /// For example, "a/b" or a 65-character id throws ArgumentException.
    /// </summary>
    private static void EnsureValidSessionId(string sessionId)
    {
        if (!IsValidId(sessionId))
            throw new ArgumentException($"'{sessionId}' is not a replay session id.", nameof(sessionId));
    }

    /// <summary>
    /// Runs one record at a time until the slot is empty. Running is cleared under the same lock
    /// that finds Pending null, so a record put on the slot while Running is still true is taken by
    /// a later pass of this loop.
    /// </summary>
    private async Task DrainQueueAsync(string sessionId, SessionSlot slot)
    {
        while (true)
        {
            ManualForwardHistoryRecord record;
            long version;
            lock (slot)
            {
                if (slot.Pending is null)
                {
                    slot.Running = false;
                    return;
                }
                // The record and its version are taken together and Pending is cleared. A newer
                // record queued during the write becomes Pending again and is written on the next
                // pass.
                record = slot.Pending;
                version = slot.PendingVersion;
                slot.Pending = null;
            }

            Exception? failure = null;
            try
            {
                // A session deleted since its record was queued is not rewritten. Its waiters
                // still complete as if the write succeeded.
                if (!IsDeleted(sessionId))
                    await WriteRecordAsync(sessionId, record).ConfigureAwait(false);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException or JsonException)
            {
                failure = error;
                logger.LogWarning(error, "manual_forward_history_write_failed {Id}", sessionId);
            }

            List<TaskCompletionSource> done;
            lock (slot)
            {
                // Only waiters at or below the written version complete. For example, with waiters
                // at versions 3 and 5, a write of version 4 completes 3 and leaves 5 for a later
                // pass.
                done = slot.Waiters.Where(waiter => waiter.Version <= version).Select(waiter => waiter.Completion).ToList();
                slot.Waiters.RemoveAll(waiter => waiter.Version <= version);
            }
            foreach (var completion in done)
            {
                // Completions run outside the lock, so a continuation that runs inline does not
                // hold the slot.
                if (failure is null) completion.TrySetResult();
                else completion.TrySetException(failure);
            }
        }
    }

    /// <summary>The record goes to a temporary file first, so a reader finds the old record or the new one whole.</summary>
    private async Task WriteRecordAsync(string sessionId, ManualForwardHistoryRecord record)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(record, jsonOptions);
        // An oversized record raises InvalidDataException, which the drain's filter catches and
        // passes to the waiters.
        if (bytes.LongLength > MaximumBundleBytes)
            throw new InvalidDataException($"Replay record {sessionId} is {bytes.LongLength} bytes, over the {MaximumBundleBytes}-byte bound.");
        var folder = Path.Combine(rootFolder, sessionId);
        // Creating an existing folder does nothing, so the first write and later writes take the
        // same path.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, RecordFileName);
        var temporary = path + ".tmp";
        // A .tmp file left behind by a failed write is overwritten here on the next attempt.
        await File.WriteAllBytesAsync(temporary, bytes).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>Waits for the writes queued so far; their failures are the writers' to report.</summary>
    private static async Task WaitForPendingWritesAsync(SessionSlot slot, CancellationToken cancellationToken)
    {
        Task[] pending;
        lock (slot)
            pending = slot.Waiters.Select(waiter => (Task)waiter.Completion.Task).ToArray();
        try
        {
            // Cancellation of the wait still throws. Every other exception is dropped here.
            await Task.WhenAll(pending).WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Every field is read and changed under a lock on the slot itself.
    /// </summary>
    private sealed class SessionSlot
    {
        public ManualForwardHistoryRecord? Pending;
        /// <summary>
        /// The version of the record in Pending. Waiters compare against it once that record is
        /// written.
        /// </summary>
        public long PendingVersion;
        public bool Running;
        public readonly List<(long Version, TaskCompletionSource Completion)> Waiters = [];
        public readonly SemaphoreSlim ArchiveGate = new(1, 1);
    }
}
