namespace WELVORO.Data.Loading;

public static partial class MarketDataCoverage
{
    private static async global::System.Threading.Tasks.Task WriteArchiveAsync(string coveragePath, global::System.Collections.Generic.IReadOnlyList<FingerprintedCoverageEntry> entries, global::System.Collections.Generic.IReadOnlyList<ProvisionalRecord> provisional, global::System.Threading.CancellationToken cancellationToken)
    {
        // Empty provisional ranges are written as null, not as an empty array, and the format version is fixed
        // at 1.
        byte[] content = global::System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new ArchiveFile(1, coveragePath, entries, provisional.Count == 0 ? null : provisional), jsonOptions);
        // The content is serialized before writing, so the delegate only copies bytes.
        await AmmbAtomicFileWriter.WriteAsync(
            coveragePath + global::App.Text.StringTable.LoadText773(),
            (stream, token) => stream.WriteAsync(content, 0, content.Length, token),
            cancellationToken).ConfigureAwait(false);
    }
}
