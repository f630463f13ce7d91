/*
 * Holds three helpers for the massive data service. DownloadItem is an immutable value pairing a
 * symbol and a date range with the migration session it belongs to. MigrationSession wraps an
 * archive file session plus a growing list of query ranges, and disposing it disposes the archive.
 * FileCache indexes cached files by path key and, on disposal, waits for each file's readiness
 * task, deletes the file and then runs an optional callback.
 */
using System.IO;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable {
    /// <summary>
    /// Equality compares all four fields with default comparers. MigrationSession shows no Equals
    /// override, so items that differ only in which session instance they hold are unequal.
    /// </summary>
    private readonly struct DownloadItem : IEquatable<DownloadItem> {
        private readonly Symbol symbol;
        private readonly DateTime from;
        private readonly DateTime to;
        private readonly MassiveDataService.MigrationSession migration;
        public DownloadItem(Symbol Symbol, DateTime From, DateTime To, MassiveDataService.MigrationSession Migration) {
            symbol = Symbol;
            from = From;
            to = To;
            migration = Migration;
        }
        public Symbol Symbol { get => symbol; init => symbol = value; }
        public DateTime From { get => from; init => from = value; }
        public DateTime To { get => to; init => to = value; }
        public MassiveDataService.MigrationSession Migration { get => migration; init => migration = value; }
        /// <summary>
        /// The text pieces come from resource messages. AppendFields always returns true, so a
        /// space is always written before the closing brace.
        /// </summary>
        public override string ToString() {
            var sb = new System.Text.StringBuilder();
            sb.Append(global::Resources.Messages.jj());
            sb.Append(global::Resources.Messages.av());
            if (AppendFields(sb)) sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }
        private bool AppendFields(System.Text.StringBuilder sb) {
            sb.Append(global::Resources.Messages.Eo());
            sb.Append(Symbol);
            sb.Append(global::Resources.Messages.jK());
            sb.Append(From.ToString());
            sb.Append(global::Resources.Messages.jk());
            sb.Append(To.ToString());
            sb.Append(global::Resources.Messages.jL());
            sb.Append(Migration);
            return true;
        }
        public static bool operator !=(DownloadItem left, DownloadItem right) => !(left == right);
        public static bool operator ==(DownloadItem left, DownloadItem right) => left.Equals(right);
        /// <summary>
        /// Each step multiplies the running hash by -1521134295 and adds the next field's hash, in
        /// the same field order Equals uses.
        /// </summary>
        public override int GetHashCode() => ((EqualityComparer<Symbol>.Default.GetHashCode(symbol) * -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode(from)) * -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode(to)) * -1521134295 + EqualityComparer<MassiveDataService.MigrationSession>.Default.GetHashCode(migration);
        public override bool Equals(object obj) {
            switch (obj) {
            // Null, or any object that is not a DownloadItem, falls through to false.
            case DownloadItem other when Equals(other): return true;
            default: return false;
            }
        }
        public bool Equals(DownloadItem other) => EqualityComparer<Symbol>.Default.Equals(symbol, other.symbol) && EqualityComparer<DateTime>.Default.Equals(from, other.from) && EqualityComparer<DateTime>.Default.Equals(to, other.to) && EqualityComparer<MassiveDataService.MigrationSession>.Default.Equals(migration, other.migration);
        public void Deconstruct(out Symbol Symbol, out DateTime From, out DateTime To, out MassiveDataService.MigrationSession Migration) {
            Symbol = this.Symbol;
            From = this.From;
            To = this.To;
            Migration = this.Migration;
        }
    }
    private sealed class MigrationSession : IDisposable {
        private readonly MassiveDataWriter.MassiveFileSession archive;
        /// <summary>
        /// Each tuple records a From and an End date and a long Start value; the list starts empty
        /// and is handed out by reference through Queries.
        /// </summary>
        private readonly System.Collections.Generic.List<(DateTime From, DateTime End, long Start)> queries = [];
        public MigrationSession(MassiveDataWriter.MassiveFileSession archive) {
            this.archive = archive;
        }
        public MassiveDataWriter.MassiveFileSession Archive => archive;
        public System.Collections.Generic.List<(DateTime From, DateTime End, long Start)> Queries => queries;
        public void Dispose() => Archive.Dispose();
    }
    private sealed partial class FileCache : IAsyncDisposable {
        private string directory;
        private int keepIdle;
        private ILogger logger;
        private Action onDispose;
        private readonly object syncRoot = new();
        /// <summary>
        /// Ordinal comparison makes keys case-sensitive, so keys that differ only in letter case
        /// are separate entries.
        /// </summary>
        private readonly Dictionary<string, CacheEntry> entries = new(StringComparer.Ordinal);
        private long lastPruneTicks;
        private bool sweepStarted;
        public FileCache(string directory, int keepIdle, ILogger logger, Action onDispose = null) {
            this.directory = directory;
            this.keepIdle = keepIdle;
            this.logger = logger;
            this.onDispose = onDispose;
        }
        /// <summary>
        /// Awaiting Ready first keeps a file in place until the task that produces it has finished.
        /// A faulted or cancelled task is swallowed so the delete is still attempted.
        /// </summary>
        private async Task DeleteFileAsync(CacheEntry entry) {
            try {
                await entry.Ready.ConfigureAwait(false);
            } catch {
            }
            try {
                if (File.Exists(entry.Path)) File.Delete(entry.Path);
            } catch (IOException ex) {
                // IO and access errors are only logged, so one locked file does not stop the
                // sweep; any other exception propagates to the caller.
                logger?.LogWarning(ex, global::Resources.Messages.RV(), entry.Path);
            } catch (UnauthorizedAccessException ex) {
                logger?.LogWarning(ex, global::Resources.Messages.RV(), entry.Path);
            }
        }
        /// <summary>
        /// The sweepStarted flag is checked and set under the lock, so a repeated call returns at
        /// once and onDispose runs at most once.
        /// </summary>
        public async ValueTask DisposeAsync() {
            List<CacheEntry> pending;
            lock (syncRoot) {
                if (sweepStarted) return;
                sweepStarted = true;
                // The entries are copied and cleared inside the lock, and the awaits run outside
                // it, because C# does not allow await inside a lock block.
                pending = entries.Values.ToList();
                entries.Clear();
            }
            // Files are deleted one at a time. If a delete throws an exception that is not caught
            // there, the loop ends early and onDispose is not invoked.
            foreach (var entry in pending) {
                await DeleteFileAsync(entry).ConfigureAwait(false);
            }
            onDispose?.Invoke();
        }
        /// <summary>
        /// Path and Ready must be set when an entry is created. Users and LastUse are mutable
        /// counters that start at zero.
        /// </summary>
        private sealed class CacheEntry {
            public required string Path { get; init; }
            public required Task Ready { get; init; }
            public int Users { get; set; }
            public long LastUse { get; set; }
        }
    }
}
