using WELVORO.Data.Loading;
using WELVORO.Massive.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private sealed partial class ArchiveLoadContext
    {
        internal async Task<bool> ReadRowsAsync(Stream stream, CancellationToken cancellationToken)
        {
            // Only an ArchiveReader is accepted, because the chunked stream below is built from
            // it. Any other stream throws before anything is read.
            if (!(stream is global::Archive.ArchiveReader archiveReader))
            {
                throw new InvalidOperationException(Resources.Messages.Rz());
            }

            using global::Archive.ChunkedStream chunkStream = new global::Archive.ChunkedStream(archiveReader);
            using StreamReader reader = new StreamReader(chunkStream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true), detectEncodingFromByteOrderMarks: true, 1048576, leaveOpen: true);

            string header = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false)
                ?? throw new InvalidDataException(Resources.Messages.rA());

            ColumnNames = SplitCsvFields(header).ToArray();
            Dictionary<string, int> columnIndex = BuildHeaderIndex(ColumnNames);
            bool isTradeDataset = Context.Archive3.Dataset == Resources.Messages.bk();
            TradeRecord schema = isTradeDataset ? BuildColumnLayout(header) : default;
            if (columnIndex.Count != ColumnNames.Length)
            {
                throw new InvalidDataException(Resources.Messages.ra());
            }

            int firstIndex = GetRequiredColumnIndex(columnIndex, Resources.Messages.Bw(), Resources.Messages.rB());
            int depth = GetRequiredColumnIndex(columnIndex, Resources.Messages.bx(), Resources.Messages.rB());
            string[] requiredColumns = isTradeDataset
                ? new string[] { Resources.Messages.CB(), Resources.Messages.CC() }
                : new string[] { Resources.Messages.dp(), Resources.Messages.dq(), Resources.Messages.dQ(), Resources.Messages.dR() };
            // The return value is discarded; the call stays for its check of each column before
            // any row is read.
            foreach (string column in requiredColumns)
            {
                GetRequiredColumnIndex(columnIndex, column, Resources.Messages.rB());
            }

            string continuation = null;
            // Both bounds are in Unix nanoseconds. The range is half-open, so a row at the end
            // value is rejected. Rows outside it throw rather than being skipped.
            long position = MassiveQuoteArchive.ToUnixNanoseconds(Range.Item1);
            long endTicks = MassiveQuoteArchive.ToUnixNanoseconds(Range.Item2);

            string line;
            while ((line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false)) != null)
            {
                if (line.Length == 0)
                {
                    continue;
                }

                (string currentSymbol, long timestamp) = MassiveDataService.ReadRowKey(line, ColumnNames.Length, firstIndex, depth, ref continuation);
                if (currentSymbol.Length == 0 || timestamp < position || timestamp >= endTicks)
                {
                    throw new InvalidDataException(Resources.Messages.rC());
                }

                // SourceCounts holds the last timestamp seen per symbol. Each symbol's rows must
                // not go back in time; equal timestamps pass.
                if (SourceCounts.TryGetValue(currentSymbol, out long previousTimestamp) && timestamp < previousTimestamp)
                {
                    throw new InvalidDataException(Resources.Messages.rb());
                }

                SourceCounts[currentSymbol] = timestamp;
                LoadedCounts[currentSymbol] = LoadedCounts.GetValueOrDefault(currentSymbol) + 1;
                if (!MinTicks.HasValue || timestamp < MinTicks.Value)
                {
                    MinTicks = timestamp;
                }

                if (!MaxTicks.HasValue || timestamp > MaxTicks.Value)
                {
                    MaxTicks = timestamp;
                }

                // Every non-blank row is counted, including rows dropped by the window check
                // below. So lineNumber is the zero-based position among all data rows.
                long lineNumber = TotalRows++;
                // The window filter runs after the checks and min/max updates, so those cover
                // every row, not only kept ones.
                if (!Slices.TryGetValue(currentSymbol, out ArchiveSlice[] scopes) || !IsTimestampInScopes(scopes, timestamp))
                {
                    continue;
                }

                List<string> currentFields = SplitCsvFields(line);
                Offsets[currentSymbol]++;
                if (Options != null)
                {
                    // Dividing by 100 turns nanoseconds into .NET ticks of 100 ns each; for
                    // example, 1,500 ns becomes 15 ticks.
                    MassiveQuoteTick tick = BuildQuoteTick(currentFields, columnIndex, ColumnNames, currentSymbol, DateTime.UnixEpoch.AddTicks(timestamp / 100L).Date, null);
                    await Options.AppendTickAsync(currentSymbol, tick, lineNumber, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    continue;
                }

                ParseTradeTick(currentFields, schema, currentSymbol, DateTime.UnixEpoch.AddTicks(timestamp / 100L));
                // Flushing on a symbol change keeps each batch to a single symbol.
                if (CurrentSymbol != currentSymbol)
                {
                    await FlushAsync().ConfigureAwait(continueOnCapturedContext: false);
                    CurrentSymbol = currentSymbol;
                }

                Rows.Add(new CompactTradeArchive.Row(lineNumber, currentFields.ToArray()));
                // Batches are capped at 50,000 rows.
                if (Rows.Count == 50000)
                {
                    await FlushAsync().ConfigureAwait(continueOnCapturedContext: false);
                }
            }

            await chunkStream.CompleteAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await FlushAsync().ConfigureAwait(continueOnCapturedContext: false);
            return true;
        }
    }

    private sealed partial class DayDownloadContext
    {
        public DateTime SelectedDay;
        public DownloadContext3 exportContext;
        public Func<MassiveArchiveSecurityWindow, bool> windowFilter;
    }

    private sealed class DownloadContext3
    {
        public DateTime anchorDate;
        public string fingerprint;
        public string sourceKey;
        public MassiveDataService owner;
        public object payload;
        public Func<MassiveQuoteArchive.SourceReceipt, bool> receiptFilter;

        internal DateTime GetDateAtOffset(int offset)
        {
            // The time of day on the anchor is dropped before the offset is added.
            return anchorDate.Date.AddDays(offset);
        }

        internal bool IsFingerprintChanged(MassiveQuoteArchive.SourceReceipt receipt)
        {
            return receipt.SelectionFingerprint != fingerprint;
        }

        internal Task SerializeToStreamAsync(Stream stream, CancellationToken cancellationToken)
        {
            return JsonSerializer.SerializeAsync(stream, payload, MassiveDataService.jsonOptions, cancellationToken);
        }
    }
}
