/*
 * Runs actions for a key no more often than the send interval allows and not before any recorded
 * cooldown ends, with the rule shared across processes. Each key is hashed to a file name, and a
 * cross-process file lock guards a 24-byte record holding the last send time and the cooldown
 * deadline. RunThrottledAsync takes the lock and works out when the key is next ready. If it is
 * ready now, the action runs while the lock is still held; otherwise the lock is released and the
 * method sleeps before trying again. RecordCooldownAsync moves the cooldown deadline later under
 * the same lock.
 */
using WELVORO.Core.Concurrency;
using Localization;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace App.Trading;

internal sealed partial class CooldownStore
{
    private readonly string _directory;

    public CooldownStore(string directory) { _directory = directory; }

    public async Task RunThrottledAsync(string key, Func<Task> action, CancellationToken cancelToken)
    {
        var stateKey = HashKey(key);
        var stopwatch = Stopwatch.StartNew();
        while (true)
        {
            cancelToken.ThrowIfCancellationRequested();
            if (stopwatch.Elapsed > MaxWait) throw new TimeoutException(StringTable.CachedString874());
            TimeSpan wait;
            using (var fileLock = await AcquireLockAsync(stateKey, cancelToken).ConfigureAwait(false))
            {
                cancelToken.ThrowIfCancellationRequested();
                var state = ReadState(stateKey);
                // The key is ready at the later of last send plus 210 ms and the cooldown
                // deadline. For example, with a last send at T and no cooldown, it is ready at
                // T+210 ms.
                var readyTicks = Math.Max(state.LastSendUtcTicks + SendInterval.Ticks, state.CooldownUtcTicks);
                var nowTicks = DateTime.UtcNow.Ticks;
                wait = TimeSpan.FromTicks(Math.Max(0L, readyTicks - nowTicks));
                // A wait longer than the whole budget could never end in a send, so the method
                // fails at once instead of sleeping.
                if (wait > MaxWait) throw new InvalidOperationException(StringTable.CachedString875());
                if (wait == TimeSpan.Zero)
                {
                    // The send is recorded before the action runs, so a crash during the action
                    // still counts as a send. The finally block then restarts the interval from
                    // the time the action finished, and Math.Max keeps the time from going
                    // backwards.
                    WriteState(stateKey, state with { LastSendUtcTicks = nowTicks });
                    try { await action().ConfigureAwait(false); }
                    finally { WriteState(stateKey, state with { LastSendUtcTicks = Math.Max(nowTicks, DateTime.UtcNow.Ticks) }); }
                    return;
                }
            }
            // The sleep is capped by what is left of the budget. After waking, the loop reads the
            // record again, because another process may have sent in the meantime.
            var remaining = MaxWait - stopwatch.Elapsed;
            if (remaining <= TimeSpan.Zero) throw new TimeoutException(StringTable.CachedString874());
            await Task.Delay(wait < remaining ? wait : remaining, cancelToken).ConfigureAwait(false);
        }
    }

    public async Task RecordCooldownAsync(string key, int cooldown, CancellationToken cancelToken)
    {
        // Only cooldowns of 1 to 3600 seconds are accepted.
        if (cooldown <= 0 || cooldown > MaxCooldownSeconds) throw new ArgumentOutOfRangeException(StringTable.CachedString873());
        var requested = DateTime.UtcNow.AddSeconds(cooldown).Ticks;
        var stateKey = HashKey(key);
        using var fileLock = await AcquireLockAsync(stateKey, cancelToken).ConfigureAwait(false);
        var state = ReadState(stateKey);
        // Math.Max lets a longer cooldown that is already recorded stand.
        WriteState(stateKey, state with { CooldownUtcTicks = Math.Max(state.CooldownUtcTicks, requested) });
    }

    /// <summary>
    /// Hashing gives every key a fixed-length hex file name, whatever characters the key contains.
    /// </summary>
    private static string HashKey(string key) { ArgumentException.ThrowIfNullOrWhiteSpace(key, StringTable.LoadString422()); return StringTable.LoadString423() + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))); }

    /// <summary>
    /// A missing file, or one that is not a whole record of this format version, reads as no
    /// recorded send and no cooldown.
    /// </summary>
    private CooldownState ReadState(string key)
    {
        var path = Path.Combine(_directory, key + StringTable.LoadString424());
        if (!File.Exists(path)) return default;
        var bytes = File.ReadAllBytes(path);
        // The record layout is the version at offset 0, the last send at offset 8 and the cooldown
        // at offset 16.
        if (bytes.Length != RecordSize || BinaryPrimitives.ReadInt64LittleEndian(bytes) != FormatVersion) return default;
        return new CooldownState(BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(8)), BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(16)));
    }

    private void WriteState(string key, CooldownState state)
    {
        Span<byte> bytes = stackalloc byte[RecordSize];
        BinaryPrimitives.WriteInt64LittleEndian(bytes, FormatVersion);
        BinaryPrimitives.WriteInt64LittleEndian(bytes[8..], state.LastSendUtcTicks);
        BinaryPrimitives.WriteInt64LittleEndian(bytes[16..], state.CooldownUtcTicks);
        var destination = Path.Combine(_directory, key + StringTable.LoadString424());
        var temporary = destination + StringTable.StringEntry230();
        try
        {
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
            }
            // The record is written to a temporary file and then moved over the old one, so
            // readers see either the old record or the new one in full.
            File.Move(temporary, destination, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new InvalidOperationException(StringTable.LoadString429(), ex); }
    }

    private async ValueTask<CrossProcessFileLock> AcquireLockAsync(string key, CancellationToken cancelToken)
    {
        try
        {
            return await CrossProcessFileLock.AcquireAsync(_directory, key, cancelToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new InvalidOperationException(StringTable.CachedString872(), ex); }
    }

    internal static readonly TimeSpan SendInterval = TimeSpan.FromMilliseconds(210);
    internal const int MaxCooldownSeconds = 3600;
    /// <summary>
    /// This is 20 seconds more than MaxCooldownSeconds, so even the longest allowed cooldown fits
    /// within the wait budget.
    /// </summary>
    private static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(3620);
    private const int RecordSize = 24;
    private const long FormatVersion = 1L;

    /// <summary>
    /// The default value (0, 0) counts as ready at once.
    /// </summary>
    private readonly record struct CooldownState(long LastSendUtcTicks, long CooldownUtcTicks);
}
