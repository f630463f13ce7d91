namespace WELVORO.Data.Loading;

public static partial class MarketDataCoverage
{
    private static async global::System.Threading.Tasks.Task LoadRecordsAsync(string scopeRoot, global::System.Collections.Generic.IReadOnlyList<CoverageEntry2> rows, global::System.Collections.Generic.IReadOnlyList<ProvisionalRecord> gaps, global::System.Threading.CancellationToken cancellationToken)
    {
        // Empty gaps are written as null, not as an empty array, and the format version is fixed
        // at 1.
        byte[] content = global::System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new ArchiveFile(1, scopeRoot, rows, gaps.Count == 0 ? null : gaps), jsonOptions);
        // The content is serialized before writing, so the delegate only copies bytes.
        await AmmbAtomicFileWriter.WriteAsync(
            scopeRoot + global::App.Text.StringTable.LoadText773(),
            (stream, token) => stream.WriteAsync(content, 0, content.Length, token),
            cancellationToken).ConfigureAwait(false);
    }
}
