using System.IO;
using System.Text;

namespace WELVORO.Core.IO;

/// <summary>
/// Replaces a file in one step: the content is written and flushed to disk beside the target,
/// then moved over it, so a reader sees the old file or the new one and never a partial write.
/// </summary>
public static class DurableAtomicFile
{
    public static Task WriteAllTextAsync(string path, string content, CancellationToken cancellationToken = default) =>
        WriteAllBytesAsync(path, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(content ?? throw new ArgumentNullException(nameof(content))), cancellationToken);

    public static async Task WriteAllBytesAsync(string path, byte[] content, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        string fullPath = TargetPath(path);
        // Kept in the target's directory so the move is a rename on one volume.
        string tempPath = Path.Combine(Path.GetDirectoryName(fullPath)!, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
            {
                await stream.WriteAsync(content, cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }

            File.Move(tempPath, fullPath, overwrite: true);
        }
        catch
        {
            try { File.Delete(tempPath); } catch (IOException) { }
            throw;
        }
    }

    /// <summary>Flushes a fully written staged file to disk and moves it over <paramref name="path"/>.</summary>
    public static void CommitExistingFile(string stagedPath, string path)
    {
        string fullPath = TargetPath(path);
        using (var stream = new FileStream(stagedPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            stream.Flush(flushToDisk: true);
        }

        File.Move(stagedPath, fullPath, overwrite: true);
    }

    private static string TargetPath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        return fullPath;
    }
}
