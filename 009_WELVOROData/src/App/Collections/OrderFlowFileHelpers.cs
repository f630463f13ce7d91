/*
 * Rebuilds tick and bar data files by merging a staged batch into the existing file: records keyed
 * below the window's start are copied, the staged records follow, existing records inside the
 * window are dropped, and the rest are copied. Each rebuild writes its header with a record count
 * of zero into a uniquely named temporary file beside the target. Once all records are written it
 * patches the real count at byte offset 6, flushes to disk and only then moves the temporary file
 * over the target. A failure or cancellation deletes the temporary file and leaves the target as
 * it was. Small structs passed by ref carry counters, divisors and streams through the read and
 * write helpers, and a nested reader parses and validates existing bar files.
 */
using System.Buffers.Binary;
using WELVORO.Core.Concurrency;
using System.IO;
using WELVORO.Data.Loading;
using WELVORO.Data.MarketDepth;
using WELVORO.Data.OrderFlow;
using WELVORO.Data.OrderFlow.Import;
using App.Text;
using System;
using System.Threading;
using System.Threading.Tasks;
using Messages = App.Text;

namespace App.Collections;

internal static class OrderFlowFileHelpers
{
    private const int tcTmpCopyBufferBytes = 8 * 1024;

    /// <summary>
    /// Concatenates the arguments around fixed separator texts, using the first argument twice.
    /// dataCutoff is trimmed and lower-cased first, so cutoffs that differ only in letter case or
    /// surrounding spaces give the same key.
    /// </summary>
    public static string BuildFileKey( string importFamilyFolderName , string targetTickUri , string dataCutoff )
    => $"{importFamilyFolderName}{Messages.StringTable.Literal240()}{importFamilyFolderName}{Messages.StringTable.Literal241()}{targetTickUri}{Messages.StringTable.Literal242()}{dataCutoff.Trim().ToLowerInvariant()}";

    /// <summary>
    /// Lock files sit under DataDependencyIdentity\TickImport in the tick root, and ticker, version
    /// and cutoff fill the three key slots in that order. Calls with the same three values, the
    /// cutoff compared after trimming and lower-casing, resolve to the same directory and key.
    /// </summary>
    public static ValueTask<CrossProcessFileLock> AcquireFileLockAsync(
    string tickDataRootFolder, string ticker, string version, string dataCutoff, CancellationToken cancellationToken)
    => CrossProcessFileLock.AcquireUntilAvailableAsync(Path.Combine(tickDataRootFolder, @"DataDependencyIdentity\TickImport"), BuildFileKey(ticker, version, dataCutoff), cancellationToken);

    /// <summary>
    /// The process id and a dash-less GUID keep temporary names distinct across processes and
    /// concurrent calls. Keeping the name in the target's folder lets the final File.Move replace
    /// the target within one directory.
    /// </summary>
    public static string CreateTempName(string finalPath) => $@"{finalPath}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";

    /// <summary>
    /// Only IO and access errors are swallowed; any other exception still propagates to the caller.
    /// </summary>
    public static void DeleteFileIfExists(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (System.IO.IOException) {} // intentional: cleanup is best-effort
        catch (System.UnauthorizedAccessException) {}
    }

    /// <summary>
    /// Replaces the records of [fromKey, toKey) in the tick file with the staged records (raw
    /// 112-byte records at the given divisor), keeping the existing records on either side, and
    /// hands every written record to onRecord in file order. The file is rebuilt beside the target
    /// and moved over it; returns the number of records written.
    /// </summary>
    public static long WriteTickFile(string path, string stagingPath, uint divisor, long fromKey, long toKey,
        Action<ReadOnlySpan<byte>>? onRecord, CancellationToken cancellationToken)
    {
        // The folder must exist before the temporary file is created in it with CreateNew.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = CreateTempName(path);
        var read = new ReadContext { Divisor = divisor, OnRecord = onRecord, Token = cancellationToken };
        var existing = new FileContext();
        var staged = new FileContext();
        try
        {
            // With no existing file, existing.Stream stays null, so TryReadNextTick reports no
            // records and the output holds only staged records.
            if (File.Exists(path))
            {
                existing.Header = RichTradeTickFile.ReadHeader(path);
                existing.Stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                existing.Stream.Position = existing.Header.DataOffset;
            }

            staged.Stream = new FileStream(stagingPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The staging file has no header. Its count is its length divided by the record size,
            // so a trailing partial record is ignored. Its price divisor is set to the target
            // divisor, so staged prices are passed matching source and target divisors.
            staged.Header = new RichTradeTickFileHeader(staged.Stream.Length / RichTradeTickFile.RecordSize, 0, divisor, 1, true);
            // CreateNew throws if the temporary name already exists, rather than overwriting
            // another writer's file.
            var output = new StreamState { Stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None) };
            using (output.Stream)
            {
                RichTradeTickFile.WriteHeader(output.Stream, 0, divisor);
                // Existing and staged records need separate buffers: the pending existing record,
                // read before the staged loop, must survive while staged records are read and
                // written.
                var existingRecord = new ReadState { Buffer = new byte[RichTradeTickFile.RecordSize] };
                var stagedRecord = new ReadState { Buffer = new byte[RichTradeTickFile.RecordSize] };
                var hasExisting = TryReadNextTick(ref read, ref existing, ref existingRecord);
                // This loop relies on the existing file being in key order. Example: existing keys
                // 1..5, window [2,4) and staged keys 2 and 3. This copies 1, the staged loop
                // writes the new 2 and 3, the skip loop drops the old 2 and 3, and the tail copies
                // 4 and 5, so 5 is returned.
                while (hasExisting && RichTradeTickFile.RecordKey(existingRecord.Buffer) < fromKey)
                {
                    WriteRecordBytes(existingRecord.Buffer, ref read, ref output);
                    hasExisting = TryReadNextTick(ref read, ref existing, ref existingRecord);
                }

                // Staged records are written in file order without any key check. The output stays
                // in key order only if the staged file is sorted and its keys fall inside
                // [fromKey, toKey).
                while (TryReadNextTick(ref read, ref staged, ref stagedRecord))
                    WriteRecordBytes(stagedRecord.Buffer, ref read, ref output);

                // Existing records inside the window are the ones the import replaces.
                while (hasExisting && RichTradeTickFile.RecordKey(existingRecord.Buffer) < toKey)
                    hasExisting = TryReadNextTick(ref read, ref existing, ref existingRecord);
                // Whatever remains, keyed at toKey or above, is copied to the end.
                while (hasExisting)
                {
                    WriteRecordBytes(existingRecord.Buffer, ref read, ref output);
                    hasExisting = TryReadNextTick(ref read, ref existing, ref existingRecord);
                }

                Span<byte> count = stackalloc byte[4];
                // checked makes a total beyond uint.MaxValue throw OverflowException, which the
                // catch below handles by deleting the temporary file.
                BinaryPrimitives.WriteUInt32LittleEndian(count, checked((uint)read.Position));
                // The record count is a 32-bit little-endian field at offset 6 of the header
                // written above.
                output.Stream.Position = 6;
                output.Stream.Write(count);
                // Flush(true) asks the OS to write the data through to disk before the file is
                // moved into place.
                output.Stream.Flush(true);
            }
        }
        catch
        {
            // Any failure, cancellation included, removes the partial temporary file and rethrows,
            // leaving the target untouched.
            DeleteFileIfExists(temp);
            throw;
        }
        finally
        {
            // Inputs are closed before the move, so the target is no longer held open when it is
            // replaced.
            existing.Stream?.Dispose();
            staged.Stream?.Dispose();
        }

        File.Move(temp, path, true);
        // Counts every record passed to WriteRecordBytes, existing and staged together.
        return read.Position;
    }

    /// <summary>
    /// Replaces the bars of [fromKey, toKey) in the bar file with the staged bars (raw 56-byte
    /// BarRecord rows), keeping the existing bars on either side. Prices are carried at the finer
    /// of the two divisors, and a wide file stays wide. Returns the number of bars written.
    /// </summary>
    public static long WriteBarFile(string path, string stagingPath, ImportBarFileKind kind, uint divisor, bool wide,
        string? dataBasisId, long fromKey, long toKey, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = CreateTempName(path);
        // A missing target means no existing bars. An existing one is validated by
        // BarFileReader.Open, which throws on a bad header, layout, divisor or length.
        using var existing = File.Exists(path) ? BarFileReader.Open(path, kind, dataBasisId ?? string.Empty) : null;
        // Bars are written at the larger divisor so no price loses precision. Example: existing at
        // 100 and staged at 10000 gives 10000, and every existing price is multiplied by 100.
        var target = Math.Max(divisor, existing?.Divisor ?? divisor);
        var context = new WriteContext { Kind = kind, DataBasisId = dataBasisId ?? string.Empty, Token = cancellationToken };
        // Wide output is decided once, before the header is written: if requested or if the
        // existing file is already wide. A wide file therefore never returns to 32-bit prices.
        var state = new WriteState { Divisor = target, Wide = wide || existing?.Wide == true };
        // Row sizes: second bars take 40 bytes (8-byte key, four 32-bit prices, 64-bit volume,
        // 32-bit tick count, 4 padding bytes). Wide bars take 48 (key and five 64-bit values) and
        // narrow bars 28 (key and five 32-bit values).
        var buffer = new RecordBuffer { Bytes = new byte[kind == ImportBarFileKind.Second ? 40 : state.Wide ? 48 : 28] };
        try
        {
            var output = new StreamHolder { Stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None) };
            using (output.Stream)
            {
                WriteHeader(output.Stream, kind, state.Wide, target, context.DataBasisId);
                BarRecord bar = default;
                var hasExisting = existing is not null && existing.ReadRecord(out bar);
                while (hasExisting && bar.BarKey < fromKey)
                {
                    // Existing bars are rescaled from the existing file's divisor; staged bars
                    // from the divisor argument.
                    WriteBar(bar, existing!.Divisor, ref context, ref state, ref output, ref buffer);
                    hasExisting = existing.ReadRecord(out bar);
                }

                using (var staged = new FileStream(stagingPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var row = new byte[BarRecord.RecordSize];
                    // Staged rows of BarRecord.RecordSize bytes are read until ReadExactly returns
                    // false. As with ticks, their keys are not checked against the window.
                    while (MarketDepthRecordingFormat.ReadExactly(staged, row))
                        WriteBar(BarRecord.ReadFrom(row), divisor, ref context, ref state, ref output, ref buffer);
                }

                while (hasExisting && bar.BarKey < toKey)
                    hasExisting = existing!.ReadRecord(out bar);
                while (hasExisting)
                {
                    WriteBar(bar, existing!.Divisor, ref context, ref state, ref output, ref buffer);
                    hasExisting = existing.ReadRecord(out bar);
                }

                Span<byte> count = stackalloc byte[4];
                // RecordIndex holds the number of bars written; checked throws if it exceeds
                // uint.MaxValue.
                BinaryPrimitives.WriteUInt32LittleEndian(count, checked((uint)state.RecordIndex));
                output.Stream.Position = 6;
                output.Stream.Write(count);
                output.Stream.Flush(true);
            }
        }
        catch
        {
            // The temporary file is removed here, and existing is still disposed by its using
            // declaration.
            DeleteFileIfExists(temp);
            throw;
        }

        // The using declaration would only close the reader when the method returns, after the
        // move must already replace the file, so it is disposed here first.
        existing?.Dispose();
        File.Move(temp, path, true);
        return state.RecordIndex;
    }

    // Rescales the bar's prices from the source divisor to the target divisor, in place.
    private static void RescaleTickFilePrices( ref BarRecord source , uint sourceValueDivisor , uint targetValueDivisor )
    {
        // Callers pass a target that is the larger of the two divisors, so the factor is at least
        // 1. Power-of-ten divisors divide exactly: 100 to 10000 gives 100, so 12345 becomes
        // 1234500. Volume is not scaled, and an overflowing product throws OverflowException.
        if( sourceValueDivisor == targetValueDivisor ) return;
        var factor = (long)( targetValueDivisor / sourceValueDivisor );
        source.Open = checked( source.Open * factor ); source.High = checked( source.High * factor );
        source.Low = checked( source.Low * factor ); source.Close = checked( source.Close * factor );
    }

    /// <summary>
    /// The key is split into high and low 32-bit halves, the inverse of BarFileReader.ReadRecord.
    /// Narrow and second rows go through ToInt32Checked, so a rescaled price past the 32-bit range
    /// aborts the write: 30000000 at divisor 100 moved to 10000 becomes 3000000000.
    /// </summary>
    private static void WriteRecord(System.Span<byte> r, BarRecord bar, ImportBarFileKind fileKind, bool wide, string path)
    {
        BinaryPrimitives.WriteInt32LittleEndian(r, (int)(bar.BarKey >> 32));
        BinaryPrimitives.WriteInt32LittleEndian(r[4..], (int)(bar.BarKey & 0xFFFFFFFFL));
        if (fileKind == ImportBarFileKind.Second)
        {
            BinaryPrimitives.WriteInt32LittleEndian(r[8..], ToInt32Checked(bar.Open, path));
            BinaryPrimitives.WriteInt32LittleEndian(r[12..], ToInt32Checked(bar.High, path));
            BinaryPrimitives.WriteInt32LittleEndian(r[16..], ToInt32Checked(bar.Low, path));
            BinaryPrimitives.WriteInt32LittleEndian(r[20..], ToInt32Checked(bar.Close, path));
            BinaryPrimitives.WriteInt64LittleEndian(r[24..], bar.Volume);
            BinaryPrimitives.WriteInt32LittleEndian(r[32..], bar.TickCount);
            // The last 4 bytes of a second row are zero padding.
            BinaryPrimitives.WriteInt32LittleEndian(r[36..], 0);
            return;
        }
        if (wide)
        {
            BinaryPrimitives.WriteInt64LittleEndian(r[8..], bar.Open);
            BinaryPrimitives.WriteInt64LittleEndian(r[16..], bar.High);
            BinaryPrimitives.WriteInt64LittleEndian(r[24..], bar.Low);
            BinaryPrimitives.WriteInt64LittleEndian(r[32..], bar.Close);
            BinaryPrimitives.WriteInt64LittleEndian(r[40..], bar.Volume);
            return;
        }

        BinaryPrimitives.WriteInt32LittleEndian(r[8..], ToInt32Checked(bar.Open, path));
        BinaryPrimitives.WriteInt32LittleEndian(r[12..], ToInt32Checked(bar.High, path));
        BinaryPrimitives.WriteInt32LittleEndian(r[16..], ToInt32Checked(bar.Low, path));
        BinaryPrimitives.WriteInt32LittleEndian(r[20..], ToInt32Checked(bar.Close, path));
        BinaryPrimitives.WriteInt32LittleEndian(r[24..], ToInt32Checked(bar.Volume, path));
    }

    /// <summary>
    /// Throws InvalidDataException, naming the file name of the given path and the value, when the
    /// value falls outside Int32; otherwise casts it unchanged.
    /// </summary>
    private static int ToInt32Checked(long value, string path)
    {
        if ((value < int.MinValue) || (value > int.MaxValue)) throw new InvalidDataException($"{Messages.StringTable.Literal246()}{Path.GetFileName(path)}{Messages.StringTable.Literal247()}{value}{Messages.StringTable.Literal77()}"); return (int)value;
    }

    /// <summary>
    /// Writes 32 fixed bytes plus 3 extra bytes, so data starts at offset 35. The fields are:
    /// magic, version 2, count placeholder at 6, divisor at 10, extra-byte count 3 at 14, layout
    /// code at 16 (4 second, 6 wide, 0 narrow), compression at 17 (3 for second, else 0), then 14
    /// reserved bytes.
    /// </summary>
    private static void WriteHeader(System.IO.Stream o, ImportBarFileKind kind, bool wide, uint divisor, string dataBasisId)
    {
      // leaveOpen keeps the output stream usable for the records after this writer is disposed.
      using var w = new BinaryWriter( o , System.Text.Encoding.UTF8 , leaveOpen : true );
      w.Write("AMMB"u8);
        w.Write((ushort)2);
        w.Write(0u);
        w.Write(divisor);
        w.Write((ushort)3);
        w.Write((byte)(kind == ImportBarFileKind.Second ? 4 : (wide ? 6 : 0)));
        w.Write((byte)(kind == ImportBarFileKind.Second ? 3 : 0));
        // Only minute files with a non-blank data basis id embed it in the 14 reserved bytes;
        // every other file gets zeros there.
        if( kind == ImportBarFileKind.Minute && !string.IsNullOrWhiteSpace( dataBasisId ) ) AmmbEmbeddedDataBasis.Write( w , dataBasisId , 14 );
        else w.Write( new byte[14] );
        // These are the 3 extra header bytes announced by the count at offset 14.
        w.Write("UTC"u8);
        w.Flush();
    }

    /// <summary>
    /// Reads one record into the source's buffer and rescales its price to the output divisor. The
    /// while acts as an if: it returns false when there is no stream or once the header's count is
    /// reached. A file shorter than its count makes ReadExactly throw.
    /// </summary>
    private static bool TryReadNextTick( ref ReadContext t , ref FileContext e , ref ReadState c )
    {
        if( e.Stream == null ) return false;
        while( c.Position < e.Header.Count )
        {
            e.Stream.ReadExactly( c.Buffer );
            RichTradeTickFile.RescalePrice( c.Buffer , e.Header.PriceDivisor , t.Divisor );
            ++c.Position;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The span passed to onRecord is the reused read buffer, which the next read overwrites, so a
    /// callback must copy any bytes it keeps. Cancellation is checked once per 65536 records, when
    /// the low 16 bits of the count are zero.
    /// </summary>
    private static void WriteRecordBytes( ReadOnlySpan<byte> recs , ref ReadContext t , ref StreamState e )
    {
        e.Stream.Write( recs ); t.OnRecord?.Invoke( recs ); ++t.Position;
        if( ( t.Position & 0xFFFF ) == 0 ) t.Token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// p is a copy, so rescaling does not touch the caller's bar. The shared row buffer is
    /// overwritten for each bar, and counting and cancellation work as in WriteRecordBytes.
    /// </summary>
    private static void WriteBar( BarRecord p , uint divisor , ref WriteContext c , ref WriteState t , ref StreamHolder d , ref RecordBuffer s )
    {
        RescaleTickFilePrices(ref p, divisor, t.Divisor);
        WriteRecord( s.Bytes , p , c.Kind , t.Wide , c.DataBasisId );
        d.Stream.Write( s.Bytes );
        ++t.RecordIndex;if((t.RecordIndex & 0xFFFF) == 0) c.Token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Streams bars one row at a time once Open has validated the header. Divisor and Wide tell
    /// WriteBarFile how to rescale and lay out the merged file.
    /// </summary>
    private sealed class BarFileReader : IDisposable
    {
        private readonly FileStream _stream;
        private readonly ImportBarFileKind _kind;
        private readonly byte[] _record;
        private readonly long _count;
        private long _position;

        public uint Divisor { get; }

        public bool Wide { get; }

        private BarFileReader(FileStream s, ImportBarFileKind k, uint divisor, bool wide, long count)
        {
            _stream = s;
            _kind = k;
            Divisor = divisor;
            Wide = wide;
            _count = count;
            _record = new byte[k == ImportBarFileKind.Second ? 40 : wide ? 48 : 28];
        }

        public static BarFileReader Open(string path, ImportBarFileKind kind, string dataBasisId)
        {
            // A 1 MiB buffer and the sequential-scan hint suit a single front-to-back pass.
            FileStream s = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
            try
            {
                Span<byte> h = stackalloc byte[32];
                s.ReadExactly(h);
                var n = System.IO.Path.GetFileName(path);
                if (!System.MemoryExtensions.SequenceEqual((ReadOnlySpan<byte>)h[..4], "AMMB"u8) || BinaryPrimitives.ReadUInt16LittleEndian(h[4..]) != 2)
                    throw new InvalidDataException(Messages.StringTable.Literal72() + n + Messages.StringTable.LoadText926());
                // All header fields are little-endian: count at 6, divisor at 10, extra header
                // bytes at 14, layout code at 16, compression at 17.
                var count = BinaryPrimitives.ReadUInt32LittleEndian(h[6..]);
                var divisor = BinaryPrimitives.ReadUInt32LittleEndian(h[10..]);
                var headerExtra = BinaryPrimitives.ReadUInt16LittleEndian(h[14..]);
                var d = h[16]; var compression = h[17];
                bool wide;
                // Second files must use layout 4 with compression 3. Other files accept layout 0
                // (narrow) or 6 (wide) with compression 0, matching what WriteHeader emits.
                if (kind == ImportBarFileKind.Second)
                {
                    if (d != 4 || compression != 3)
                        throw new InvalidDataException($"{Messages.StringTable.Literal72()}{n}{Messages.StringTable.LoadText927()}{d}{Messages.StringTable.LoadText928()}");
                    wide = false;
                }
                else
                {
                    if ((d != 0 && d != 6) || compression != 0)
                        throw new InvalidDataException($"{Messages.StringTable.Literal72()}{n}{Messages.StringTable.LoadText929()}{d}{Messages.StringTable.LoadText928()}");
                    wide = d == 6;
                    if (!string.IsNullOrWhiteSpace(dataBasisId)) AmmbEmbeddedDataBasis.Require(path, dataBasisId);
                }
                // A zero divisor is rejected before the power-of-ten check runs.
                if (divisor == 0 || AmmbPriceEncoding.RequirePowerOfTenDigits(divisor, Messages.StringTable.LoadText930()) < 0)
                    throw new InvalidDataException(Messages.StringTable.Literal72() + n + Messages.StringTable.LoadText931());
                var stride = kind == ImportBarFileKind.Second ? 40 : wide ? 48 : 28;
                var dataOffset = 32 + headerExtra;
                // The long cast keeps count times stride from overflowing. For example, 1000
                // narrow rows with 3 extra header bytes need at least 35 + 28000 = 28035 bytes;
                // trailing bytes beyond that are allowed.
                if (s.Length < dataOffset + (long)count * stride)
                    throw new InvalidDataException(Messages.StringTable.Literal72() + n + Messages.StringTable.LoadText932());
                s.Seek(dataOffset, SeekOrigin.Begin);
                return new BarFileReader(s, kind, divisor, wide, count);
            }
            catch
            {
                // No reader owns the stream yet, so it must be closed here before rethrowing.
                s.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns false after _count rows without touching the stream. TickCount is filled only
        /// for second files and stays 0 otherwise.
        /// </summary>
        public bool ReadRecord(out BarRecord e)
        {
            e = default;
            if (_position >= _count) return false;
            _stream.ReadExactly(_record);
            ++_position;
            ReadOnlySpan<byte> p = _record;
            // The low half is cast to uint so it is not sign-extended: high 1 and low 0xFFFFFFFF
            // give 0x1FFFFFFFF, whereas a signed low half would set every upper bit.
            e.BarKey = (long)BinaryPrimitives.ReadInt32LittleEndian(p) << 32 | (uint)BinaryPrimitives.ReadInt32LittleEndian(p[4..]);
            if (_kind == ImportBarFileKind.Second)
            {
                e.Open = BinaryPrimitives.ReadInt32LittleEndian(p[8..]);
                e.High = BinaryPrimitives.ReadInt32LittleEndian(p[12..]);
                e.Low = BinaryPrimitives.ReadInt32LittleEndian(p[16..]);
                e.Close = BinaryPrimitives.ReadInt32LittleEndian(p[20..]);
                e.Volume = BinaryPrimitives.ReadInt64LittleEndian(p[24..]);
                e.TickCount = BinaryPrimitives.ReadInt32LittleEndian(p[32..]);
            }
            else if (Wide)
            {
                e.Open = BinaryPrimitives.ReadInt64LittleEndian(p[8..]);
                e.High = BinaryPrimitives.ReadInt64LittleEndian(p[16..]);
                e.Low = BinaryPrimitives.ReadInt64LittleEndian(p[24..]);
                e.Close = BinaryPrimitives.ReadInt64LittleEndian(p[32..]);
                e.Volume = BinaryPrimitives.ReadInt64LittleEndian(p[40..]);
            }
            else
            {
                e.Open = BinaryPrimitives.ReadInt32LittleEndian(p[8..]);
                e.High = BinaryPrimitives.ReadInt32LittleEndian(p[12..]);
                e.Low = BinaryPrimitives.ReadInt32LittleEndian(p[16..]);
                e.Close = BinaryPrimitives.ReadInt32LittleEndian(p[20..]);
                e.Volume = BinaryPrimitives.ReadInt32LittleEndian(p[24..]);
            }
            return true;
        }

        public void Dispose() => _stream.Dispose();
    }

    private struct StreamState
    {
        public FileStream Stream;
    }

    /// <summary>
    /// Position counts records read from one source and is compared with that source's header
    /// count.
    /// </summary>
    private struct ReadState
    {
        public long Position;

        public byte[] Buffer;
    }

    /// <summary>
    /// Passed by ref, so RecordIndex keeps growing across WriteBar calls; a copy would lose each
    /// increment.
    /// </summary>
    private struct WriteState
    {
        public uint Divisor;

        public bool Wide;

        public long RecordIndex;
    }

    private struct RecordBuffer
    {
        public byte[] Bytes;
    }

    /// <summary>
    /// Position counts records written to the output, unlike ReadState.Position; it becomes the
    /// header count and the return value.
    /// </summary>
    private struct ReadContext
    {
        public uint Divisor;

        public Action<ReadOnlySpan<byte>>? OnRecord;

        public long Position;

        public CancellationToken Token;
    }

    /// <summary>
    /// Stream stays null when there is no existing tick file, which TryReadNextTick treats as an
    /// empty source.
    /// </summary>
    private struct FileContext
    {
        public FileStream? Stream;

        public RichTradeTickFileHeader Header;
    }

    private struct WriteContext
    {
        public ImportBarFileKind Kind;

        public string DataBasisId;

        public CancellationToken Token;
    }

    private struct StreamHolder
    {
        public FileStream Stream;
    }
}
