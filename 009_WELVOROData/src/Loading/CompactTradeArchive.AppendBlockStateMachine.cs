/*
 * Appends one block of rows to a compact trade archive through a hand-written async state machine.
 * AppendBlockAsync stores its inputs on the struct and starts it. MoveNext encodes the rows with
 * the source ordinal in front, works out the time range and the administrative-row count, and
 * writes the block file atomically. It then reads the file back, checks each row, and only after
 * that adds the block and its counts to the manifest. State -1 is the first run, 0 and 1 resume
 * after the write and read-back awaits, and -2 marks completion.
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using App.Text;

namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    /// <summary>
    /// Encodes the rows as the manifest's next block, writes it atomically beside the manifest,
    /// reads it back and, only when every row matches, adds the block to the manifest.
    /// </summary>
    public static Task AppendBlockAsync(
        string directory,
        Manifest manifest,
        string[] columns,
        IReadOnlyList<Row> rows,
        CompressionLevel compression,
        CancellationToken ct)
    {
        // Every input is set before Start, because Start runs MoveNext synchronously up to the
        // first await that is not already complete.
        AppendBlockStateMachine stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Rows = rows;
        stateMachine.Columns = columns;
        stateMachine.Manifest = manifest;
        stateMachine.Compression = compression;
        stateMachine.OutputDirectory = directory;
        stateMachine.Cancellation = ct;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    private partial struct AppendBlockStateMachine
    {
        public void MoveNext()
        {
            try
            {
                if (State == -1)
                {
                    // A block holds at least one row, so an empty batch appends nothing.
                    if (Rows.Count == 0)
                    {
                        State = -2;
                        Builder.SetResult();
                        return;
                    }

                    // Cancellation is checked once before any encoding or file work; after that
                    // the token goes to the writer and the reader.
                    Cancellation.ThrowIfCancellationRequested();
                    // The source ordinal is stored as the first column, ahead of the row values.
                    columnNames = ["source_record_ordinal", .. Columns];
                    Payload = new BlockPayload
                    {
                        rowValues = Rows
                            .Select(row => (string[])[row.SourceOrdinal.ToString(CultureInfo.InvariantCulture), .. row.Values])
                            .ToArray()
                    };
                    Payload.encodedBlock = ExactColumnBlock.EncodeCore(columnNames, Payload.rowValues, Compression);
                    var columnIndexes = columnNames
                        .Select((name, index) => (name, index))
                        .ToDictionary(pair => pair.name, pair => pair.index, StringComparer.Ordinal);
                    // The indexer throws when there is no trade_time_ns column, which fails the
                    // append before any file is written.
                    int timeColumn = columnIndexes["trade_time_ns"];
                    // First and last times are taken from the first and last rows as given, so the
                    // range follows the order of the input rows.
                    firstNs = long.Parse(Payload.rowValues[0][timeColumn], CultureInfo.InvariantCulture);
                    long lastNs = long.Parse(Payload.rowValues[^1][timeColumn], CultureInfo.InvariantCulture);
                    var symbol = Manifest.Symbol;
                    // Counts the rows whose fifth parsed record field is true; the total becomes
                    // the block's administrative count.
                    long administrative = Payload.rowValues
                        .LongCount(values => ParseRecordFields(symbol, columnIndexes, values).Item5);
                    // Block paths follow the list position under the block generation, the form
                    // ValidateManifest expects.
                    var generation = Manifest.BlockGeneration ?? Manifest.Generation;
                    var path = $"{generation}{StringTable.Literal241()}" +
                        $"{Manifest.Blocks.Count.ToString(StringTable.GetCachedString629())}{StringTable.GetCachedString630()}";
                    // Byte length and hash are computed over the full encoded bytes, and the
                    // ordinal range comes from the first and last input rows.
                    block = new Block(path, Rows.Count, Payload.encodedBlock.BodyBytes, Payload.encodedBlock.Bytes.LongLength,
                        Hash(Payload.encodedBlock.Bytes), firstNs, lastNs, Rows[0].SourceOrdinal, Rows[^1].SourceOrdinal, administrative);
                    // Creates the output directory when it doesn't exist yet, for example for a
                    // first block.
                    Directory.CreateDirectory(OutputDirectory);
                    configuredAwaiter = AmmbAtomicFileWriter
                        .WriteAsync(Path.Combine(OutputDirectory, path), Payload.WriteEncodedBytesAsync, Cancellation)
                        .ConfigureAwait(false).GetAwaiter();
                    // When the write finishes synchronously, execution falls straight through to
                    // the read-back without leaving MoveNext.
                    if (!configuredAwaiter.IsCompleted)
                    {
                        State = 0;
                        Builder.AwaitUnsafeOnCompleted(ref configuredAwaiter, ref this);
                        return;
                    }
                }

                // Entered on the first run and on resume from state 0; resuming from state 1 skips
                // to the read-back result.
                if (State <= 0)
                {
                    // GetResult rethrows any write failure, and the catch turns it into a faulted
                    // task.
                    configuredAwaiter.GetResult();
                    decodedAwaiter = ReadBlockAsync(OutputDirectory, block, Cancellation).ConfigureAwait(false).GetAwaiter();
                    if (!decodedAwaiter.IsCompleted)
                    {
                        State = 1;
                        Builder.AwaitUnsafeOnCompleted(ref decodedAwaiter, ref this);
                        return;
                    }
                }

                var decoded = decodedAwaiter.GetResult();
                for (int index = 0; index < decoded.Rows.Length; index++)
                {
                    if (Payload.RowEqualsAt(decoded.Rows[index], index))
                        throw new InvalidDataException("compact block does not read back as written");
                }

                // The manifest changes only after the read-back loop, so a failed write, read or
                // row check leaves it untouched.
                Manifest.Blocks.Add(block);
                Manifest.Records += block.Records;
                Manifest.AdministrativeZeroSizeRecords += block.AdministrativeZeroSizeRecords;
            }
            catch (Exception exception)
            {
                // Setting -2 ends the machine. The exception goes to the returned task instead of
                // escaping from MoveNext.
                State = -2;
                Builder.SetException(exception);
                return;
            }

            State = -2;
            Builder.SetResult();
        }

        public void SetStateMachine(IAsyncStateMachine stateMachine) => Builder.SetStateMachine(stateMachine);
    }
}
