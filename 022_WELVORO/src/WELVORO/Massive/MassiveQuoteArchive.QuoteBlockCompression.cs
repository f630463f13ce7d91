/*
 * Checks a batch of quote ticks against an archive manifest, encodes them column by column into an
 * in-memory body, and writes that body Brotli-compressed to a new block file through an atomic
 * writer. It then records the file's size and SHA-256, reads the block back and compares every
 * tick before returning the block description. The manifest's last block supplies the lower time
 * bound and its record count supplies the ordinals, so blocks must be appended in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;
using Messages = Resources.Messages;

namespace WELVORO.Massive;

public static partial class MassiveQuoteArchive
{
    internal static async Task<ArchiveBlock> CompressQuoteBlockAsync(string directory, ArchiveManifest manifest, IReadOnlyList<MassiveQuoteTick> ticks, CancellationToken cancellationToken, CompressionLevel compressionLevel)
    {
        // Requests are rejected when the manifest's policy differs or when there are more than
        // 50000 ticks.
        if (manifest.EligibilityPolicy != Messages.EligibilityPolicy() || ticks.Count > 50000)
        {
            throw new InvalidDataException(Messages.InvalidBlockRequest());
        }

        using MemoryStream output = new MemoryStream();
        using (BinaryWriter writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(1364020545);
            writer.Write(3);
            writer.Write(ticks.Count);
            writer.Write(Messages.FormatTag());
            writer.Write(Messages.EligibilityPolicy());

            // The lower bound continues from the previous block's last timestamp, or from the
            // manifest start for the first block.
            long? previous = manifest.Blocks.LastOrDefault()?.LastNs;
            // One buffer is reused for every numeric column, and each fill overwrites all of its
            // entries.
            Int128[] column = new Int128[ticks.Count];
            for (int i = 0; i < ticks.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                MassiveQuoteTick tick = ticks[i];
                long? sip = tick.SipTimestampNanoseconds;
                // Timestamps may repeat but not go backwards: with previous at 1000 ns, 1000
                // passes and 999 fails. TimestampUtc must equal the SIP nanoseconds truncated to
                // 100 ns ticks, so 1,234,567,899 ns must read as 12,345,678 ticks.
                if (tick.Ticker != manifest.Symbol
                    || tick.TimestampUtc.Kind != DateTimeKind.Utc
                    || !sip.HasValue
                    || (previous.HasValue ? sip < previous : sip < ToUnixNanoseconds(manifest.StartUtc))
                    || sip >= ToUnixNanoseconds(manifest.EndUtc)
                    || tick.TimestampUtc != DateTime.UnixEpoch.AddTicks(sip.Value / 100L)
                    || tick.BidPrice < 0m
                    || tick.AskPrice < 0m
                    || tick.BidSize < 0L
                    || tick.AskSize < 0L)
                {
                    throw new InvalidDataException(Messages.InvalidQuote());
                }
                column[i] = sip.Value;
                previous = sip;
            }
            WriteIntList(writer, column);
            WriteTickColumns(writer, ticks, true);
            WriteTickColumns(writer, ticks, false);

            for (int i = 0; i < ticks.Count; i++)
            {
                column[i] = ticks[i].BidSize;
            }
            WriteIntList(writer, column);

            for (int i = 0; i < ticks.Count; i++)
            {
                column[i] = ticks[i].AskSize;
            }
            WriteIntList(writer, column);

            // The conditions and indicators lists go through the list overload of WriteIntList, so
            // each tick's list length is kept.
            WriteIntList(writer, ticks.Select<MassiveQuoteTick, IReadOnlyList<int>>(static tick => tick.Conditions).ToArray());
            WriteIntList(writer, ticks.Select<MassiveQuoteTick, IReadOnlyList<int>>(static tick => tick.Indicators).ToArray());

            for (int i = 0; i < ticks.Count; i++)
            {
                // An issue missing from ArchiveBlockNames is stored as -1.
                column[i] = Array.IndexOf(ArchiveBlockNames, GetQuoteIssue(ticks[i]));
            }
            WriteIntList(writer, column);
            writer.Flush();
        }

        // The limit of 33554432 bytes applies to the uncompressed body.
        if (output.Length > 33554432L)
        {
            throw new InvalidDataException(Messages.BlockTooLarge());
        }

        // With 100 existing records and 50 ticks, the ordinals run from 100 to 149. An empty batch
        // gives 99 and null timestamps.
        long firstOrdinal = manifest.Records;
        ArchiveBlock block = new ArchiveBlock
        {
            Path = manifest.Generation + Messages.BlockPathSeparator() + manifest.Blocks.Count.ToString(Messages.BlockIndexFormat()) + Messages.BlockFileExtension(),
            Codec = Messages.BlockCodec(),
            BodyBytes = output.Length,
            Records = ticks.Count,
            FirstNs = ticks.FirstOrDefault()?.SipTimestampNanoseconds,
            LastNs = ticks.LastOrDefault()?.SipTimestampNanoseconds,
            FirstRecordOrdinal = firstOrdinal,
            LastRecordOrdinal = checked(firstOrdinal + ticks.Count - 1L)
        };

        string path = System.IO.Path.Combine(directory, block.Path);
        // The stream is rewound after writing, so the copy below starts from the first byte.
        output.Position = 0L;
        await AmmbAtomicFileWriter.WriteAsync(path, async (stream, token) =>
        {
            // The Brotli stream is disposed inside the callback, so its final bytes are written
            // before the atomic write completes.
            await using BrotliStream brotli = new BrotliStream(stream, compressionLevel, leaveOpen: true);
            await output.CopyToAsync(brotli, token).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);

        // Bytes and Sha256 describe the compressed file, while BodyBytes holds the uncompressed
        // length.
        byte[] bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        block.Bytes = bytes.Length;
        block.Sha256 = ComputeSha256Hex(bytes);

        // The block is returned only after each tick read back from disk equals its input.
        List<MassiveQuoteTick> stored = await ReadTicksAsync(directory, block, manifest.Symbol, cancellationToken).ConfigureAwait(false);
        for (int i = 0; i < ticks.Count; i++)
        {
            if (!AreTicksEqual(ticks[i], stored[i]))
            {
                throw new InvalidDataException(Messages.VerificationFailed());
            }
        }
        return block;
    }
}
