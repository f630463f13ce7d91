using App.Text;

namespace WELVORO.Data.Loading;

/// <summary>
/// Durable, crash-safe binary file writes for AMMB containers and raw engine matrix sibling files.
/// </summary>
public static class AmmbAtomicFileWriter
{
    /// <summary>
    /// Paths with an in-progress mutable write (atomic replace or <see cref="TrackInPlaceWrite"/> block).
    /// <see cref="AmmbContainer"/> skips writing <c>.meta</c> while its binary is in this set so a completed
    /// <c>.meta</c> is never published before an atomic <c>.aurora-pdb</c> rename finishes (Windows / crash-window).
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> InFlightWrites =
        new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the normalized binary path is currently inside an atomic write, replace recovery, or mutable-file session.
    /// </summary>
    public static bool IsWriteInFlight(
        string binaryPath)
    {
        // Null or blank input reports false rather than throwing.
        if (string.IsNullOrWhiteSpace(binaryPath))
        {
            return false;
        }

        return InFlightWrites.ContainsKey(
            Normalize(
                binaryPath));
    }

    /// <summary>
    /// Marks <paramref name="binaryPath"/> as under in-place mutation so AMMB skips <c>.meta</c> writes until disposal.
    /// Ref-counted per normalized path. Dispose before rewriting sidecars (metadata, merge watermarks).
    /// </summary>
    public static IDisposable TrackInPlaceWrite(string binaryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(binaryPath);

        var normalized = Normalize(binaryPath);
        // Ref-counted so overlapping writers or scopes on one path keep it tracked until the last
        // one releases. Overflow throws instead of wrapping.
        InFlightWrites.AddOrUpdate(
            normalized,
            1,
            static (_, count) => checked(count + 1));

        return new InPlaceWriteScope(normalized);
    }

    private sealed class InPlaceWriteScope : IDisposable
    {
        private string normalizedPath;
        private int disposed;

        public InPlaceWriteScope(
            string normalizedPath)
        {
            this.normalizedPath = normalizedPath!;
        }

        public void Dispose()
        {
            // Only the first Dispose releases the path, so disposing twice never decrements
            // another writer's count.
            if (Interlocked.Exchange(ref this.disposed, 1) == 0)
            {
                ReleaseTrackedPath(
                    this.normalizedPath);
            }
        }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file beside <paramref name="destinationPath"/>, then
    /// <c>File.Move(..., destinationPath, overwrite: true)</c> on success, with the stream flushed before the move.
    /// <para/>
    /// <paramref name="writeBodyAsync"/> receives the open temp stream positioned at the start of the file; it must
    /// write the complete payload (AMMB: header + MessagePack; engine sidecar: raw matrix bytes).
    /// </summary>
    public static Task WriteAsync(string destinationPath,
        Func<Stream, CancellationToken, Task> writeBodyAsync,
        CancellationToken cancellationToken = default) =>
        WriteAsync(destinationPath, writeBodyAsync, null, cancellationToken);

    /// <summary>
    /// Atomic write that awaits <paramref name="beforeReplaceAsync"/> with the temporary path after the payload is
    /// written and before the final rename, while still holding the in-flight path token — sidecar <c>.meta</c>
    /// writes must use this to avoid overlapping the final rename.
    /// </summary>
    public static async Task WriteAsync(string destinationPath,
        Func<Stream, CancellationToken, Task> writeBodyAsync,
        Func<string, CancellationToken, Task>? beforeReplaceAsync,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        ArgumentNullException.ThrowIfNull(writeBodyAsync);

        var normalizedDestination = Normalize(destinationPath);
        // Tracked before the try so the outer finally always releases exactly what was added.
        InFlightWrites.AddOrUpdate(
            normalizedDestination,
            1,
            static (_, count) => checked(count + 1));

        try
        {
            var parent = Path.GetDirectoryName(destinationPath)
                ?? throw new InvalidOperationException("Destination has no parent directory: " + destinationPath);
            Directory.CreateDirectory(parent);

            // The temporary file sits in the destination's own directory, so the final move stays
            // on the same volume.
            var temporaryPath = Path.Combine(
                parent,
                StringTable.Literal84() + Path.GetFileName(destinationPath) + StringTable.Literal84()
                + Guid.NewGuid().ToString(StringTable.Literal244()) + StringTable.LoadText937());

            try
            {
                await using (var stream = new FileStream(
                    temporaryPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.Read))
                {
                    await writeBodyAsync(stream, cancellationToken).ConfigureAwait(false);
                    // Flushed before the stream closes and before the rename, so the destination
                    // never names a partly written payload.
                    await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                }

                // Runs while the destination is still tracked, so sidecar writes finish before the
                // rename publishes the binary.
                if (beforeReplaceAsync is not null)
                {
                    await beforeReplaceAsync(
                        temporaryPath,
                        cancellationToken).ConfigureAwait(false);
                }

                MoveReplaceDurable(
                    temporaryPath,
                    destinationPath,
                    cancellationToken);
            }
            finally
            {
                // After a successful move the temporary file is gone and this does nothing. On
                // failure it removes the leftover.
                DeleteIgnoreMissing(temporaryPath);
            }
        }
        finally
        {
            ReleaseTrackedPath(
                normalizedDestination);
        }
    }

    private static void MoveReplaceDurable(string temporaryPath,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        // Up to 300 attempts with a 100 ms pause between them, so about 30 seconds of retries. The
        // last attempt's exception propagates to the caller.
        const int MaximumAttempts = 300;
        for (var attempt = 1; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                if (File.Exists(destinationPath))
                {
                    File.Move(temporaryPath, destinationPath, overwrite: true);
                }
                else
                {
                    File.Move(temporaryPath, destinationPath);
                }

                return;
            }
            catch (Exception ex) when (attempt < MaximumAttempts && (
                ex is IOException ||
                (OperatingSystem.IsWindows() && ex is UnauthorizedAccessException)))
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Compare-and-remove deletes the entry only if its count is still 1, so a concurrent increment
    /// is never lost; on a lost race the loop rereads. A missing key makes this a no-op.
    /// </summary>
    private static void ReleaseTrackedPath(string normalizedPath)
    {
        while (InFlightWrites.TryGetValue(
            normalizedPath,
            out var referenceCount))
        {
            if (referenceCount == 1)
            {
                if (InFlightWrites.TryRemove(
                    new KeyValuePair<string, int>(
                        normalizedPath,
                        referenceCount)))
                {
                    return;
                }

                continue;
            }

            // Decrements only if no other thread changed the count since it was read; otherwise
            // the loop retries.
            if (InFlightWrites.TryUpdate(
                normalizedPath,
                referenceCount - 1,
                referenceCount))
            {
                return;
            }
        }
    }

    private static void DeleteIgnoreMissing(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // Temporary cleanup is best-effort once the atomic operation has already succeeded or failed.
        }
    }

    /// <summary>
    /// GetFullPath maps relative and absolute spellings of one file to the same key. The dictionary
    /// also ignores case.
    /// </summary>
    private static string Normalize(
        string path)
    {
        return Path.GetFullPath(
            path);
    }
}
