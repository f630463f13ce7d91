/*
 * Shares one temporary file per key among concurrent callers. The first caller for a key starts
 * the producer on the thread pool, and every caller, including the first, waits for it and then
 * runs its consumer on the file's path. A shared lock guards the entry map, each entry's user
 * count and a use counter. When a lease ends, failed entries are dropped so the next caller
 * retries, and idle entries beyond the keep limit are deleted.
 */
using System.Buffers;
using System.Buffers.Text;
using System.IO.Compression;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace WELVORO.Massive {
    public sealed partial class MassiveDataService : IDisposable {
        /// <summary>
        /// Groups thirteen int values under the names below, ending with ExpectedColumnCount.
        /// </summary>
        private readonly record struct TradeRecord(
            int Symbol,
            int Price,
            int Size,
            int Conditions,
            int Correction,
            int Exchange,
            int TradeId,
            int Sequence,
            int Sip,
            int Participant,
            int Trf,
            int TrfId,
            int ExpectedColumnCount);

        /// <summary>
        /// Caches temporary files by key and hands them out as leases.
        /// Files that are no longer leased and fall outside the idle limit are deleted.
        /// </summary>
        private sealed partial class FileCache : IAsyncDisposable {
            /// <summary>
            /// Both delegates get the same file path; consume runs only after produce has finished
            /// successfully.
            /// </summary>
            public async Task WithLeaseAsync(
                string key,
                Func<string, CancellationToken, Task> produce,
                Func<string, Task> consume,
                CancellationToken cancellationToken) {
                CacheEntry entry;
                lock (syncRoot) {
                    ObjectDisposedException.ThrowIf(sweepStarted, this);
                    if (!entries.TryGetValue(key, out entry)) {
                        Directory.CreateDirectory(directory);
                        // Each new key gets a fresh GUID-based file name, so a new entry for a key
                        // never reuses the file of an older entry that is still waiting to be
                        // deleted.
                        string path = Path.Combine(directory, string.Concat(Guid.NewGuid().ToString(Resources.Messages.gw()), Resources.Messages.lm()));
                        entry = new CacheEntry {
                            Path = path,
                            Ready = Task.Run(() => produce(path, CancellationToken.None), CancellationToken.None)
                        };
                        entries[key] = entry;
                    }
                    entry.Users++;
                    // The counter orders entries by most recent use for the idle eviction below.
                    entry.LastUse = ++lastPruneTicks;
                }

                try {
                    // The caller's token only ends this caller's wait; production keeps running.
                    await entry.Ready.WaitAsync(cancellationToken).ConfigureAwait(false);
                    await consume(entry.Path).ConfigureAwait(false);
                }
                finally {
                    List<CacheEntry> toDelete;
                    lock (syncRoot) {
                        entry.Users--;
                        // The ReferenceEquals check stops a faulted entry from removing a newer
                        // entry that another caller has since stored under the same key.
                        if ((entry.Ready.IsFaulted || entry.Ready.IsCanceled)
                            && ReferenceEquals(entries.GetValueOrDefault(key), entry)) {
                            entries.Remove(key);
                        }

                        // Keeps the keepIdle most recently used idle entries. For example, with
                        // keepIdle 2 and idle entries at LastUse 9, 7 and 4, only the entry at 4
                        // is evicted.
                        List<KeyValuePair<string, CacheEntry>> evicted = entries
                            .Where(pair => pair.Value.Users == 0)
                            .OrderByDescending(pair => pair.Value.LastUse)
                            .Skip(keepIdle)
                            .ToList();
                        foreach (KeyValuePair<string, CacheEntry> pair in evicted) {
                            entries.Remove(pair.Key);
                        }

                        toDelete = evicted.Select(pair => pair.Value).ToList();
                        // Catches this entry once it has left the map, after a fault or eviction,
                        // and its last user has finished.
                        if (entry.Users == 0 && !entries.ContainsValue(entry)) {
                            toDelete.Add(entry);
                        }
                    }

                    // Distinct prevents a double delete when this entry was also in the evicted
                    // list, and the deletes run outside the lock.
                    foreach (CacheEntry stale in toDelete.Distinct()) {
                        await DeleteFileAsync(stale).ConfigureAwait(false);
                    }
                }
            }
        }
    }
}
