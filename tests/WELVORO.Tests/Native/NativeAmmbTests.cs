/*
 * Writes small AMMB files by hand and checks how the native engine probes, decodes, converts,
 * consolidates and chunks them. Each test instance gets its own temporary folder, which Dispose
 * deletes. WriteTradeBars lays out the 32-byte header, the timezone id and the bar records that
 * the decode tests read back. The tick test builds its header byte by byte so it can set the tick
 * record type, and it has no timezone id.
 */
using System.Buffers.Binary;
using System.Text;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using Xunit;

namespace WELVORO.Tests.Native;

public class NativeAmmbTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("welvoro-ammb-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// A trade-bar file in the layout AmmbTradeBarWriter writes: version 2, count, divisor,
    /// timezone-id length, record type (0 narrow, 6 wide), timeframe, 14 reserved bytes, the
    /// timezone id, then date, milliseconds of day and the five fields of each bar.
    /// </summary>
    private string WriteTradeBars(string timezone, uint divisor, bool wide, params (DateTime Time, long[] Fields)[] bars)
    {
        // A GUID name lets one test write several files in the same folder.
        var path = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".ammb");
        // BinaryWriter writes integers little-endian, which matches the header offsets used by the
        // tick test.
        using var writer = new BinaryWriter(File.Create(path), Encoding.UTF8);
        var zone = Encoding.UTF8.GetBytes(timezone);
        writer.Write("AMMB"u8.ToArray());
        writer.Write((ushort)2);
        writer.Write((uint)bars.Length);
        writer.Write(divisor);
        writer.Write((ushort)zone.Length);
        // The record type byte is 6 for wide 64-bit fields and 0 for narrow 32-bit ones. The
        // timeframe byte 0 is probed back as Minute.
        writer.Write(wide ? (byte)6 : (byte)0);
        writer.Write((byte)0);
        writer.Write(new byte[14]);
        writer.Write(zone);
        foreach (var (time, fields) in bars)
        {
            // The date is packed as one integer: 5 March 2024 is 20240305.
            writer.Write(time.Year * 10000 + time.Month * 100 + time.Day);
            writer.Write((int)(time.TimeOfDay.Ticks / TimeSpan.TicksPerMillisecond));
            foreach (var field in fields)
                if (wide) writer.Write(field); else writer.Write(checked((int)field));
        }
        return path;
    }

    [Fact]
    public void DecodesTradeBarsInTheRequestedUtcRange()
    {
        var day = new DateTime(2024, 3, 5, 0, 0, 0, DateTimeKind.Utc);
        // With divisor 100, the stored 10050 decodes as 100.50.
        var path = WriteTradeBars("UTC", 100, false,
            (day.AddMinutes(570), [10050, 10100, 10000, 10075, 300]),
            (day.AddMinutes(571), [10075, 10080, 10070, 10070, 200]),
            (day.AddMinutes(572), [10070, 10090, 10060, 10090, 100]));

        var metadata = NativeEngine.ProbeAmmbMetadata(path);
        Assert.True(metadata.IsValid);
        Assert.Equal((3u, 100u, NativeAmmbRecordType.TradeBar, NativeAmmbTimeframeType.Minute), (metadata.RecordCount, metadata.PriceDivisor, metadata.RecordType, metadata.TimeframeType));
        Assert.Equal((new DateOnly(2024, 3, 5), new DateOnly(2024, 3, 5)), (metadata.StartDate, metadata.EndDate));

        // The range from 571 to 572 minutes returns only the 571 bar, so the start is inclusive
        // and the end exclusive.
        var bars = NativeEngine.DecodeAmmbBars(path, day.AddMinutes(571), day.AddMinutes(572));
        var bar = Assert.Single(bars);
        Assert.Equal(new NativeAmmbBarRecord(day.AddMinutes(571), NativeAmmbTimeframeType.Minute, NativeAmmbBarSourceType.Trade,
            100.75m, 100.80m, 100.70m, 100.70m, 200), bar);
        // An all-zero file has no AMMB magic, so probing reports it as invalid.
        Assert.False(NativeEngine.ProbeAmmbMetadata(WriteGarbage()).IsValid);
    }

    [Fact]
    public void ConvertsWallClockRecordsOfTheFileTimezoneToUtc()
    {
        // The times are unspecified-kind wall clock in New York: 9:30 in January is UTC−5 and
        // gives 14:30, and in July it is UTC−4 and gives 13:30.
        var path = WriteTradeBars("America/New_York", 100, false,
            (new DateTime(2024, 1, 2, 9, 30, 0), [100, 100, 100, 100, 1]),
            (new DateTime(2024, 7, 2, 9, 30, 0), [200, 200, 200, 200, 1]));
        var bars = NativeEngine.DecodeAmmbBars(path, DateTime.MinValue, DateTime.MaxValue);
        Assert.Equal(new DateTime(2024, 1, 2, 14, 30, 0, DateTimeKind.Utc), bars[0].Timestamp);
        Assert.Equal(new DateTime(2024, 7, 2, 13, 30, 0, DateTimeKind.Utc), bars[1].Timestamp);
    }

    [Fact]
    public void ScaledWideBarsShedTrailingZerosToFitThirtyTwoBits()
    {
        var time = new DateTime(2024, 3, 5, 0, 0, 0, DateTimeKind.Utc);
        // At divisor 10^9 the open is 65000.12. Zeros are shed only until the values fit: dividing
        // by 10^4 leaves 6,500,012,000, which is above the int32 maximum, while 10^5 gives
        // 650,001,200 with divisor 10000.
        var path = WriteTradeBars("UTC", 1_000_000_000, true, (time, [65000_120000000, 65100_000000000, 64900_000000000, 65000_500000000, 7]));
        var record = Assert.Single(NativeEngine.DecodeAmmbScaledBars(path, time, time.AddDays(1)));
        Assert.Equal((650001200, 10000u), (record.Open, record.PriceDivisor));
        Assert.Equal(65000.12m, NativeEngine.DecodeAmmbBars(path, time, time.AddDays(1))[0].Open);

        // 65000.123456789 has no trailing zeros to shed and is above 32 bits even raw, so scaling
        // throws.
        var unfit = WriteTradeBars("UTC", 1_000_000_000, true, (time, [65000_123456789, 65000_123456789, 65000_123456789, 65000_123456789, 1]));
        Assert.Throws<OverflowException>(() => NativeEngine.DecodeAmmbScaledBars(unfit, time, time.AddDays(1)));
    }

    [Fact]
    public void ConsolidatesBarsIntoCompletedPeriods()
    {
        var start = new DateTime(2024, 3, 5, 9, 0, 0, DateTimeKind.Utc);
        NativeAmmbBarRecord Minute(int offset, decimal open, decimal high, decimal low, decimal close, long volume) =>
            new(start.AddMinutes(offset), NativeAmmbTimeframeType.Minute, NativeAmmbBarSourceType.Trade, open, high, low, close, volume);
        // The minutes at 0 and 7 fall in the 9:00 period, and the minute at 16 falls in the 9:15
        // period.
        NativeAmmbBarRecord[] minutes = [Minute(0, 10, 12, 9, 11, 5), Minute(7, 11, 15, 11, 14, 5), Minute(16, 14, 14, 13, 13, 1)];

        // At a cutoff of 9:20 only 9:00–9:15 is complete. It combines opens, highs, lows and
        // closes to 10, 15, 9, 14 with volume 5 + 5.
        var bars = NativeEngine.ConsolidateAmmbBars(minutes, Timeframe.TimeframeUnit.Minute, 15,
            NativeBarPeriodAlignmentMode.UtcMidnight, TimeSpan.Zero, start.AddMinutes(20));
        var bar = Assert.Single(bars);
        Assert.Equal(new NativeAmmbBarRecord(start, NativeAmmbTimeframeType.FifteenMinute, NativeAmmbBarSourceType.Trade,
            10m, 15m, 9m, 14m, 10), bar);
        // Moving the cutoff to 9:30 completes the 9:15 period too, so two bars come back.
        Assert.Equal(2, NativeEngine.ConsolidateAmmbBars(minutes, Timeframe.TimeframeUnit.Minute, 15,
            NativeBarPeriodAlignmentMode.UtcMidnight, TimeSpan.Zero, start.AddMinutes(30)).Length);
    }

    [Fact]
    public void ReadsTicksInChunks()
    {
        var path = Path.Combine(_folder, "ticks.ammb");
        // Offsets follow WriteTradeBars: magic, then version at 4, count at 6, divisor at 10, the
        // timezone length at 14 left at zero, record type at 16 and timeframe at 17.
        var header = new byte[32];
        "AMMB"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(6), 3);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(10), 100);
        header[16] = 3;
        header[17] = 2;
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            writer.Write(header);
            // Each tick is seven int32 fields. For i = 1, 10001 and 10003 over 100 give 100.01 and
            // 100.03, with 5 as the bid size.
            for (var i = 0; i < 3; i++)
                foreach (var field in new[] { 20240305, 1000 * i, 10000 + i, 10002 + i, 5, 6, 0 })
                    writer.Write(field);
        }
        // With room for two per chunk, three records come back as 2, then 1, then an empty chunk
        // once the file is used up.
        using var reader = NativeEngine.OpenAmmbTickReader(path, DateTime.MinValue, DateTime.MaxValue, chunkCapacity: 2);
        var first = reader.ReadNext();
        Assert.Equal(2, first.Length);
        Assert.Equal((NativeAmmbTickType.Quote, 100.01m, 100.03m, 5L), (first[1].TickType, first[1].Bid, first[1].Ask, first[1].BidSize));
        Assert.Single(reader.ReadNext());
        Assert.Empty(reader.ReadNext());
    }

    private string WriteGarbage()
    {
        var path = Path.Combine(_folder, "garbage.ammb");
        File.WriteAllBytes(path, new byte[64]);
        return path;
    }
}
