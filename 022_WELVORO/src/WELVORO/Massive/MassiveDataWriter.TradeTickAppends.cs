using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using WELVORO.Core.Models;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

public sealed partial class MassiveDataWriter
{
    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>
    /// Writes a batch of ticks for a single instrument + asset class.
    /// </summary>
    public async partial Task AppendTradeTicksAsync(
        string instrument,
        AssetClass assetClass,
        IReadOnlyList<MassiveTradeTick> ticks,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ticks, nameof(ticks));

        var path = BuildFilePath(instrument, assetClass);
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await WriteTradeTickFileAsync(path, instrument, ticks, cancellationToken).ConfigureAwait(false);
    }

    // ── Segment writer ────────────────────────────────────────────────────────

    private sealed partial class SegmentWriter
    {
        /// <summary>
        /// Writes the header, the leading records copied from the source file,
        /// the new ticks, and then the trailing records copied from the source file.
        /// Copied records are rescaled when the target scales differ from the stored ones.
        /// </summary>
        public async Task WriteTicksAsync(Stream output, CancellationToken cancellationToken)
        {
            const int chunkRecords = 4096;
            const int recordSize = 112;

            using var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true);
            WriteHeader(writer, RecordCount, "UTC"u8.ToArray(), TargetQuantityScale, BasePriceScale);

            await using var source = new FileStream(SourceName, FileMode.Open, FileAccess.Read, FileShare.Read);
            // One 458,752-byte buffer is reused for every chunk.
            var buffer = new byte[chunkRecords * recordSize];

            // Records before the new ticks
            source.Position = RangeStart;
            await CopyAsync(RangeEnd).ConfigureAwait(false);

            foreach (var tick in Ticks)
            {
                cancellationToken.ThrowIfCancellationRequested();
                WriteTick(writer, tick, TargetQuantityScale, BasePriceScale, null);
            }

            // Pushes the ticks written through the writer to the output before the trailing
            // records go straight to the stream.
            writer.Flush();

            // Records after the new ticks
            source.Position = RangeStart + RangeMin * recordSize;
            await CopyAsync(RangeMax).ConfigureAwait(false);

            // totalLength counts records, not bytes. Zero copies nothing.
            async Task CopyAsync(long totalLength)
            {
                long offset = 0L;
                while (offset < totalLength)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The last chunk may be partial: 10000 records copy as 4096, 4096 and 1808.
                    int chunkCount = (int)Math.Min(chunkRecords, totalLength - offset);
                    int byteCount = chunkCount * recordSize;

                    // Throws if the source file ends before the requested records.
                    await source.ReadExactlyAsync(buffer.AsMemory(0, byteCount), cancellationToken).ConfigureAwait(false);

                    // Records are rescaled in place only when either scale differs, so matching
                    // files are copied byte for byte.
                    if (TotalVolume != TargetQuantityScale || CurrentScale != BasePriceScale)
                    {
                        for (int i = 0; i < chunkCount; i++)
                            FormatHeader(buffer.AsSpan(i * recordSize, recordSize));
                    }

                    await output.WriteAsync(buffer.AsMemory(0, byteCount), cancellationToken).ConfigureAwait(false);
                    offset += chunkCount;
                }
            }
        }
    }
}
