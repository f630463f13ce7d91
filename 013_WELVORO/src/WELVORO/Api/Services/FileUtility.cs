namespace WalkForwardAudit;

/// <summary>File helpers of the run stores: a stem without its last extension, and a bounded read.</summary>
public static class FileUtility
{
    /// <summary>The file name without its last extension: "a.risk-run.json" gives "a.risk-run".</summary>
    public static string GetFileStem(string path) => Path.GetFileNameWithoutExtension(path);

    /// <summary>Reads a whole file, refusing one longer than <paramref name="maxBytes"/>.</summary>
    public static async Task<byte[]> ReadAllBytesAsync(string path, long maxBytes, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true);
        if (stream.Length > maxBytes)
            throw new InvalidDataException("File exceeds the maximum readable size.");
        var buffer = new byte[stream.Length];
        await stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
        return buffer;
    }
}
