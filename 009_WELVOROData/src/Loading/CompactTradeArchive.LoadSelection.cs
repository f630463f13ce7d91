/*
 * Loads compact archive data and checks it against committed metadata. Selection windows are
 * returned from the manifest, and certification runs over the hash of the manifest file when the
 * manifest holds none. The current selection is read from a pointer file. Each block is
 * size-checked before reading and digest-checked before decoding. It is then scanned row by row,
 * so its order, edges, row count and administrative count must match the Block record, or
 * InvalidDataException is thrown.
 */
using System.Globalization;

namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    private static async Task<IReadOnlyList<SelectionWindow>> ReadSelectionWindowsAsync(
        Manifest manifest, string manifestPath, CancellationToken cancellationToken)
    {
        // Certification runs only when no windows are held yet, and its hash is taken over the
        // manifest file's bytes as read here.
        if (manifest.UnverifiedSelectionWindows is null)
        {
            var bytes = await ReadAllBytesAsync(manifestPath, cancellationToken).ConfigureAwait(false);
            await ReadCertificationFilesAsync(manifestPath, Hash(bytes), manifest, cancellationToken).ConfigureAwait(false);
        }
        return GetUnverifiedWindows(manifest);
    }

    public static async Task<CurrentSelection> LoadCurrentSelectionAsync(
        string pointerPath, CancellationToken cancellationToken)
    {
        var bytes = await ReadAllBytesAsync(pointerPath, cancellationToken).ConfigureAwait(false);
        return await ReadCurrentPartitionsAsync(pointerPath, bytes, cancellationToken).ConfigureAwait(false);
    }

    public static async Task<ExactColumnBlock.Decoded> ReadBlockAsync(
        string packageRoot, Block block, CancellationToken cancellationToken)
    {
        var path = Path.Combine(packageRoot, block.Path);
        // The length is checked on disk before reading, so a file outside 1 to 134,217,728 bytes
        // (128 MiB), or one that differs from the commitment, is never loaded into memory.
        if (block.Bytes is <= 0 or > 134_217_728 || new FileInfo(path).Length != block.Bytes)
            throw new InvalidDataException("compact block byte length is not the committed value");
        var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        if (Hash(bytes) != block.Sha256) throw new InvalidDataException("compact block digest is not the committed value");
        var decoded = ExactColumnBlock.Decode(bytes, block.BodyBytes);
        var time0 = Array.IndexOf(decoded.Columns, "trade_time_ns");
        // Column 0 must be the source ordinal, because the loop and edge checks read item[0] as
        // that value.
        if (decoded.Rows.Length != block.Records || time0 < 0 || decoded.Columns[0] != "source_record_ordinal")
            throw new InvalidDataException("compact row count is not the committed value");
        long lastTime = long.MinValue, lastSource = -1;
        var columns = decoded.Columns.Select((name, ordinal) => (name, ordinal)).ToDictionary(pair => pair.name, pair => pair.ordinal, StringComparer.Ordinal);
        long administrative = 0;
        var rows = decoded.Rows;
        for (var row = 0; row < rows.Length; row++)
        {
            var item = rows[row];
            // A row is counted as administrative when Item5 of its parsed fields is true.
            if (ParseRecordFields("compact reconstruction lacks the exact contract key", columns, item).Item5) administrative++;
            var time = long.Parse(item[time0], CultureInfo.InvariantCulture);
            var source = long.Parse(item[0], CultureInfo.InvariantCulture);
            // Times may repeat but source ordinals must strictly rise: times 5, 5, 7 pass, while
            // ordinals 1, 2, 2 throw.
            if (time < lastTime || source <= lastSource) throw new InvalidDataException("compact product order is unsound");
            lastTime = time;
            lastSource = source;
        }
        // An empty block is rejected, because it has no first row whose edges could match the
        // committed values.
        if (rows.Length == 0
            || long.Parse(rows[0][time0], CultureInfo.InvariantCulture) != block.FirstNs
            || lastTime != block.LastNs
            || long.Parse(rows[0][0], CultureInfo.InvariantCulture) != block.FirstSourceOrdinal
            || lastSource != block.LastSourceOrdinal)
            throw new InvalidDataException("compact product-time lower edge is not the committed value");
        if (administrative != block.AdministrativeZeroSizeRecords) throw new InvalidDataException("compact administrative records are not the committed value");
        return decoded;
    }
}
