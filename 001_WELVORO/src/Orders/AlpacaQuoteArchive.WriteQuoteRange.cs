/*
 * Rewrites a quote file of 28-byte records by building a temporary copy. The header is copied with
 * a new checksum, the first keepCount records are kept, the given quotes are written after them,
 * and the original records from resumeIndex onward are appended. The finished temp file and the
 * original path then go to WriteTextAsync. On any exception the temp file is deleted and the
 * exception rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Orders;

internal sealed partial class AlpacaQuoteArchive
{
    private async Task WriteQuoteRangeAsync(
        string path,
        long headerLength,
        long keepCount,
        uint checksum,
        IReadOnlyList<Quote2> quotes,
        CancellationToken ct,
        long resumeIndex)
    {
        // The process id and a fresh GUID keep concurrent writers from sharing a temp name, and
        // CreateNew below fails rather than overwrite an existing file.
        var tempPath = $"{path}{Resources.Messages.By()}{Environment.ProcessId}{Resources.Messages.By()}{Guid.NewGuid().ToString(Resources.Messages.Ci())}{Resources.Messages.OD()}";
        try
        {
            ct.ThrowIfCancellationRequested();
            // A successful clone already holds the whole original file, so it is opened rather
            // than created, and the kept records need no copying.
            var cloned = allowQuoteArchiveCloning && TryCloneFile(path, tempPath);
            await using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                await using (var target = new FileStream(tempPath, cloned ? FileMode.Open : FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // The checked cast throws OverflowException if headerLength exceeds the int
                    // range.
                    var header = new byte[checked((int)headerLength)];
                    await source.ReadExactlyAsync(header, ct).ConfigureAwait(false);
                    // Overwrites the four bytes at offset 6 with the new checksum, so the header
                    // must be at least 10 bytes long.
                    BitConverter.GetBytes(checksum).CopyTo(header, 6);
                    await target.WriteAsync(header, ct).ConfigureAwait(false);

                    // For example, a keepCount of 100 keeps 2800 bytes after the header.
                    var bytesLeft = keepCount * 28L;
                    if (cloned)
                    {
                        target.Position = checked(headerLength + bytesLeft);
                    }
                    else
                    {
                        var buffer = new byte[1048576];
                        while (bytesLeft > 0)
                        {
                            ct.ThrowIfCancellationRequested();
                            var toRead = (int)Math.Min(buffer.Length, bytesLeft);
                            var read = await source.ReadAsync(buffer.AsMemory(0, toRead), ct).ConfigureAwait(false);
                            // A source shorter than the kept range ends the copy with an exception
                            // instead of looping.
                            if (read <= 0)
                                throw new EndOfStreamException(Resources.Messages.Od());
                            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                            bytesLeft -= read;
                        }
                    }

                    // leaveOpen is true, so disposing the writer leaves target open for the copy
                    // and truncation below.
                    using (var writer = new BinaryWriter(target, Encoding.UTF8, true))
                    {
                        foreach (var quote in quotes)
                        {
                            ct.ThrowIfCancellationRequested();
                            WriteTick(writer, quote);
                        }
                        writer.Flush();

                        // For example, a 64-byte header and a resumeIndex of 5 start the copy at
                        // byte 204.
                        source.Position = headerLength + resumeIndex * 28L;
                        await source.CopyToAsync(target, ct).ConfigureAwait(false);
                        // On the cloned path the file can extend past what was written here, so it
                        // is cut to the current position.
                        target.SetLength(target.Position);
                    }
                }
            }

            await WriteTextAsync(tempPath, path, ct).ConfigureAwait(false);
        }
        catch
        {
            // Errors during cleanup are swallowed so that the original exception is the one
            // rethrown.
            try
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch
            {
            }
            throw;
        }
    }
}
