using System.Buffers.Binary;
using WELVORO.Data.OrderFlow;

namespace App.Collections;

/// <summary>
/// One row of a bar file: fifty-six little-endian bytes holding the bar
/// key, open, high, low and close as divisor-scaled prices, the volume,
/// the tick count and four bytes of padding.
/// </summary>
internal struct BarRecord
{
    public long BarKey;
    public long Open;
    public long High;
    public long Low;
    public long Close;
    public long Volume;
    public int TickCount;

    /// <summary>
    /// Six longs (48 bytes), the int tick count (4) and 4 bytes of padding make 56.
    /// </summary>
    public const int RecordSize = 56;

    public readonly void WriteTo(Span<byte> destination)
    {
        BinaryPrimitives.WriteInt64LittleEndian(destination, BarKey);
        BinaryPrimitives.WriteInt64LittleEndian(destination[8..], Open);
        BinaryPrimitives.WriteInt64LittleEndian(destination[16..], High);
        BinaryPrimitives.WriteInt64LittleEndian(destination[24..], Low);
        BinaryPrimitives.WriteInt64LittleEndian(destination[32..], Close);
        BinaryPrimitives.WriteInt64LittleEndian(destination[40..], Volume);
        BinaryPrimitives.WriteInt32LittleEndian(destination[48..], TickCount);
        // Padding is always written as zero, and ReadFrom ignores it.
        BinaryPrimitives.WriteInt32LittleEndian(destination[52..], 0);
    }

    public static BarRecord ReadFrom(ReadOnlySpan<byte> source) => new()
    {
        BarKey = BinaryPrimitives.ReadInt64LittleEndian(source),
        Open = BinaryPrimitives.ReadInt64LittleEndian(source[8..]),
        High = BinaryPrimitives.ReadInt64LittleEndian(source[16..]),
        Low = BinaryPrimitives.ReadInt64LittleEndian(source[24..]),
        Close = BinaryPrimitives.ReadInt64LittleEndian(source[32..]),
        Volume = BinaryPrimitives.ReadInt64LittleEndian(source[40..]),
        TickCount = BinaryPrimitives.ReadInt32LittleEndian(source[48..]),
    };
}

/// <summary>
/// Bar file builder. A bar's bucket is its period-grid start; ticks arrive
/// in file order so the current bar is written on the first tick of the
/// next bucket, never on a timer. Periods without ticks produce no row.
/// </summary>
internal sealed class BarFileWriter : IDisposable
{
    private readonly FileStream stream;
    private readonly long periodMs;
    private readonly long fromMs;
    private readonly long toMs;
    private readonly long divisor; // BDIV / TDIV
    private readonly byte[] scratch = new byte[BarRecord.RecordSize];

    private BarRecord current;
    private long count;
    private bool needsWide;
    /// <summary>
    /// long.MinValue marks that no bar is open.
    /// </summary>
    private long currentKey = long.MinValue;

    /// <param name="periodMs">period-grid bucket width</param>
    /// <param name="fromMs">inclusive; ticks earlier than this are dropped</param>
    /// <param name="toMs">exclusive; ticks at or after this are dropped</param>
    /// <param name="tickDivisor">TDIV</param>
    /// <param name="barDivisor">BDIV</param>
    public BarFileWriter(string path, long periodMs, long fromMs, long toMs,
                         uint tickDivisor, uint barDivisor)
    {
        stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 64 * 1024);
        this.periodMs = periodMs;
        // Integer division: barDivisor 100 and tickDivisor 4 give 25. A barDivisor smaller than
        // tickDivisor gives 0.
        divisor = barDivisor / tickDivisor;
        this.fromMs = fromMs;
        this.toMs = toMs;
    }

    public long Count => count;
    public bool NeedsWide => needsWide;

    public void AddTick(long tsMs, int slab, long size)
    {
        if (tsMs < fromMs || tsMs >= toMs)
        {
            return;
        }
        // The result floors toward negative infinity: with periodMs 1000, 2500 maps to 2000 and -1
        // maps to -1000.
        long barTime = tsMs - (tsMs % periodMs + periodMs) % periodMs; // euclidean floor
        long price = slab * divisor;
        // Ticks that return to an earlier bucket start a second row with the same key.
        if (barTime != currentKey)
        {
            FlushBar();
            currentKey = barTime;
            // Close, Volume and TickCount start at zero and are set below.
            current = new BarRecord
            {
                BarKey = RichTradeTickFile.Key(barTime),
                Open = price,
                High = price,
                Low = price,
            };
        }
        else
        {
            current.High = Math.Max(current.High, price);
            current.Low = Math.Min(current.Low, price);
        }
        current.Close = price;
        current.Volume += size;
        current.TickCount++;
    }

    /// <summary>
    /// Dispose does not write the open bar, so call this first.
    /// </summary>
    public void Flush()
    {
        FlushBar();
        stream.Flush();
    }

    public void Dispose() => stream.Dispose();

    private void FlushBar()
    {
        if (currentKey == long.MinValue)
        {
            return;
        }
        // Once set, the flag stays set. Records are still written as 64-bit values.
        if (current.High > int.MaxValue || current.Low < int.MinValue || current.Volume > int.MaxValue)
        {
            needsWide = true;
        }
        current.WriteTo(scratch);
        stream.Write(scratch);
        count++;
        // Clearing the key makes a second Flush write nothing.
        currentKey = long.MinValue;
    }
}
