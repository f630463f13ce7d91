/*
 * Rebuilds a quote file into an output stream by writing a fresh header, then merging the quotes
 * already on disk with the pending in-memory quotes in time order, and finally patching the real
 * record count into the header. The merge reads existing records and writes merged ones through a
 * single CacheFileHandles value passed by ref, so ReadNextQuote and WriteQuoteRecord share its
 * reader, writer and offset. PayloadWriter and AsyncFlushHost bundle the arguments and delegates
 * for a later write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.CTrader.Writers;

public sealed partial class WelvoroDataWriter
{
    private sealed partial class ArchiveJob
    {
        // Merges the quotes already stored in the file with the new quotes, both ordered by time,
        // dropping duplicates that share a timestamp, and patches the record count into the header.
        internal async Task ReadQuotesAsync(Stream output, CancellationToken cancellation)
        {
            // The file is opened read-only, and FileShare.Read | FileShare.Delete still lets other
            // handles read or delete it during the merge.
            await using (var fileStream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete))
            {
                var handles = default(CacheFileHandles);
                // leaveOpen keeps fileStream, and below the caller's output stream, open when
                // these readers and writers are disposed.
                using (handles.Reader = new BinaryReader(fileStream, Encoding.UTF8, leaveOpen: true))
                {
                    // Existing records start at header.DataOffset, so the old header is skipped
                    // rather than copied.
                    fileStream.Seek(header.DataOffset, SeekOrigin.Begin);
                    await using (handles.Writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true))
                    {
                        handles.Writer.Write((byte)'A');
                        handles.Writer.Write((byte)'M');
                        handles.Writer.Write((byte)'M');
                        handles.Writer.Write((byte)'B');
                        handles.Writer.Write((ushort)2);
                        // Record count placeholder at byte offset 6 (4 magic bytes plus the 2-byte
                        // version), overwritten once the merge knows the total.
                        handles.Writer.Write(0u);
                        handles.Writer.Write(position);
                        // checked makes a timezone block longer than 65535 bytes throw
                        // OverflowException instead of writing a truncated length.
                        handles.Writer.Write(checked((ushort)header.TimezoneBytes.Length));
                        handles.Writer.Write((byte)3);
                        handles.Writer.Write((byte)2);
                        handles.Writer.Write(new byte[14]);
                        handles.Writer.Write(header.TimezoneBytes);

                        handles.Offset = 0u;
                        var existing = ReadNextQuote(ref handles);
                        var index = 0;
                        // Holds the records of the current timestamp group only; it is cleared per
                        // group, so memory stays bounded by the largest group.
                        var seen = new HashSet<QuoteRecord>();
                        uint written = 0u;

                        while (existing.HasValue || index < quotes.Count)
                        {
                            // An exhausted source reports long.MaxValue, so the other source
                            // always wins the comparison.
                            var existingTime = existing.HasValue ? QuoteSortKey(existing.Value) : long.MaxValue;
                            var incomingTime = index < quotes.Count ? QuoteSortKey(quotes[index]) : long.MaxValue;

                            if (existingTime < incomingTime)
                            {
                                WriteQuoteRecord(existing.Value, ref handles);
                                written = checked(written + 1u);
                                existing = ReadNextQuote(ref handles);
                            }
                            else if (incomingTime >= existingTime)
                            {
                                // When both keys are equal, all existing then all incoming records
                                // with that key are written, and a record equal to one already
                                // written in the group is skipped.
                                var time = existingTime;
                                seen.Clear();
                                while (existing.HasValue && QuoteSortKey(existing.Value) == time)
                                {
                                    if (seen.Add(existing.Value))
                                    {
                                        WriteQuoteRecord(existing.Value, ref handles);
                                        written = checked(written + 1u);
                                    }
                                    existing = ReadNextQuote(ref handles);
                                }

                                while (index < quotes.Count && QuoteSortKey(quotes[index]) == time)
                                {
                                    var quote = quotes[index++];
                                    if (seen.Add(quote))
                                    {
                                        WriteQuoteRecord(quote, ref handles);
                                        written = checked(written + 1u);
                                    }
                                }
                            }
                            else
                            {
                                WriteQuoteRecord(quotes[index++], ref handles);
                                written = checked(written + 1u);
                            }

                            // Cancellation is polled only when written is a multiple of 65536,
                            // such as 0, 65536 or 131072, to keep the check off the per-record
                            // path.
                            if ((written & 65535u) == 0u)
                                cancellation.ThrowIfCancellationRequested();
                        }

                        handles.Writer.Flush();
                        // Rewinding to offset 6 replaces the placeholder count, so output must be
                        // seekable; the flush before it pushes buffered bytes out first.
                        output.Seek(6L, SeekOrigin.Begin);
                        handles.Writer.Write(written);
                        handles.Writer.Flush();
                        await output.FlushAsync(cancellation).ConfigureAwait(false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Carries a label, index data and token so PatchFile can later be run against whichever
    /// BinaryWriter WriteTo receives.
    /// </summary>
    private sealed class PayloadWriter
    {
        public string Label;
        public IndexData Data;
        public CancellationToken Token;

        internal void WriteTo(BinaryWriter writer)
        {
            PatchFile(Label, Data, writer, Token);
        }
    }

    private sealed partial class AsyncFlushHost
    {
        public Action<BinaryWriter> WriteAction;
        public Func<Stream, CancellationToken, Task> AsyncWriter;
    }
}
