/*
 * Stores trade ticks in a binary file made of a header followed by fixed 112-byte records, and
 * reads back just enough of such files to find records and check them. A new file is written whole
 * through WriteTradeTickBatchAsync, while WriteTicksAsync overwrites records in place from a given
 * index and then rewrites the record count at header offset 6. Each record begins with a yyyyMMdd
 * date and the milliseconds since midnight. ToTimeKey, ReadRecordKey and FindRecordIndex all fold
 * these into the same sortable long key, so FindRecordIndex only works when the records are stored
 * in key order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;
using Resources;

namespace WELVORO.Massive;

public sealed partial class MassiveDataWriter
{
    private static async Task WriteTicksAsync(string path, long dataOffset, long startIndex, IReadOnlyList<MassiveTradeTick> ticks, long quantityScale, PriceScale priceScale, CancellationToken cancellationToken)
    {
        // The ticks go in place from record startIndex on; the record count in the header, after
        // the four signature bytes and the version, is then raised to match.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        // Records are 112 bytes each, so record i sits at dataOffset + i * 112; dataOffset must
        // point past the header and its metadata.
        stream.Position = dataOffset + startIndex * 112L;
        foreach (var tick in ticks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            WriteTick(writer, tick, quantityScale, priceScale, null);
        }
        writer.Seek(6, SeekOrigin.Begin);
        // checked turns a count above uint.MaxValue into an OverflowException instead of a wrapped
        // value; the count becomes startIndex plus the batch size, whatever it held before.
        writer.Write(checked((uint)(startIndex + ticks.Count)));
        writer.Flush();
    }

    private static partial Task WriteTradeTickBatchAsync(string path, IReadOnlyList<MassiveTradeTick> ticks, long key, PriceScale scale, CancellationToken cancellationToken) =>
        // A new file: the header with the size scale, then every tick in order.
        AmmbAtomicFileWriter.WriteAsync(path, (output, token) =>
        {
            using var writer = new BinaryWriter(output, System.Text.Encoding.UTF8, leaveOpen: true);
            // The key argument is passed as the quantity scale, both here and for every record;
            // the metadata is the three bytes of the string UTC.
            WriteHeader(writer, checked((uint)ticks.Count), "UTC"u8.ToArray(), key, scale);
            foreach (var tick in ticks)
            {
                token.ThrowIfCancellationRequested();
                WriteTick(writer, tick, key, scale, null);
            }
            return Task.CompletedTask;
        }, cancellationToken);

    private static void WriteHeader(BinaryWriter writer, uint recordCount, byte[] metadata, long quantityScale, PriceScale priceScale)
    {
        WriteHeaderWithVersion(writer, recordCount, metadata, quantityScale, priceScale, 1);
    }

    /// <summary>
    /// Lays out the header in this order: four signature bytes, version 3 as a ushort at offset 4,
    /// the record count as a uint at offset 6, the price divisor, the metadata length as a ushort,
    /// a price width byte (10 for wide prices, 5 otherwise), a fixed byte 2, the record size 112,
    /// the format revision, 11 bytes for the quantity scale and then the metadata itself.
    /// </summary>
    private static void WriteHeaderWithVersion(BinaryWriter writer, uint recordCount, byte[] metadata, long quantityScale, PriceScale priceScale, byte formatRevision)
    {
        writer.Write((byte)65);
        writer.Write((byte)77);
        writer.Write((byte)77);
        writer.Write((byte)66);
        writer.Write((ushort)3);
        writer.Write(recordCount);
        writer.Write(priceScale.Divisor);
        writer.Write((ushort)metadata.Length);
        writer.Write(priceScale.Wide ? ((byte)10) : ((byte)5));
        writer.Write((byte)2);
        writer.Write((ushort)112);
        writer.Write(formatRevision);
        // A scale of 1 leaves all 11 scale bytes zero; any other scale is encoded into them by
        // AmmbQuantityEncoding.
        if (quantityScale == 1L)
        {
            writer.Write(new byte[11]);
        }
        else
        {
            AmmbQuantityEncoding.WriteMassiveScale(writer, quantityScale, 11);
        }
        writer.Write(metadata);
    }

    /// <summary>
    /// The fields must add up to the 112 bytes that every seek in this class uses as the record
    /// stride; changing the type of one field shifts every later field and record.
    /// </summary>
    private static void WriteTick(BinaryWriter writer, MassiveTradeTick tick, long quantityScale, PriceScale priceScale, int? flagsOverride = null)
    {
        IReadOnlyList<int> conditions = NormalizeConditions(tick.Conditions);
        ConditionMask masks = BuildConditionMasks(conditions);
        DateTime timestampUtc = tick.TimestampUtc;
        // For a time of 13:30:00.250, msFromMidnight is 48,600,250; the int cast drops any
        // fraction of a millisecond.
        int date = timestampUtc.Year * 10000 + timestampUtc.Month * 100 + timestampUtc.Day;
        int msFromMidnight = (int)timestampUtc.TimeOfDay.TotalMilliseconds;
        long price = priceScale.ToScaledInt64(tick.Price);
        writer.Write(date);
        writer.Write(msFromMidnight);
        // A wide price keeps its low 32 bits here and its high 32 bits in the last field; a narrow
        // price must fit an int, or the checked cast throws OverflowException.
        writer.Write(priceScale.Wide ? ((int)price) : checked((int)price));
        writer.Write(AmmbQuantityEncoding.Encode(tick.Size, quantityScale));
        writer.Write(masks.Mask0);
        writer.Write(masks.Mask1);
        writer.Write(masks.Mask2);
        writer.Write(masks.Mask3);
        // An absent correction or exchange becomes int.MinValue and an absent sequence number
        // becomes long.MinValue, while absent timestamps are written as 0.
        writer.Write(tick.Correction.GetValueOrDefault(int.MinValue));
        writer.Write(tick.Exchange.GetValueOrDefault(int.MinValue));
        writer.Write(tick.SequenceNumber.GetValueOrDefault(long.MinValue));
        writer.Write(tick.SipTimestampNanoseconds.GetValueOrDefault());
        writer.Write(tick.ParticipantTimestampNanoseconds.GetValueOrDefault());
        writer.Write(tick.TrfTimestampNanoseconds.GetValueOrDefault());
        writer.Write(-1L);
        writer.Write(0);
        // An explicit flag value wins; otherwise the flags come from the normalized conditions and
        // the correction. Every caller here passes null.
        writer.Write(flagsOverride ?? MassiveTradeUpdateRules.ToFlags(MassiveTradeUpdateRules.Resolve(conditions, tick.Correction)));
        writer.Write(priceScale.Wide ? ((int)(price >> 32)) : 0);
    }

    /// <summary>
    /// Sets the reason and returns null, so a reader can fail with a single return statement.
    /// </summary>
    private static (long Start, long End, long Ticks, PriceScale Encoding)? FailRead(string reason, out string failureReason)
    {
        failureReason = reason;
        return default((long, long, long, PriceScale)?);
    }

    private string BuildFilePath(string ticker, AssetClass assetClass)
    {
        // The ticker is lowercased, so tickers that differ only in case share one file.
        return Path.Combine(dataFolder, GetAssetClassFolder(assetClass), ArchiveLayout.bg(), ArchiveLayout.DU(), ticker.ToLowerInvariant() + ArchiveLayout.bS());
    }

    public bool TickFileNeedsRebuild(string ticker, AssetClass assetClass)
    {
        string path = this.BuildFilePath(ticker, assetClass);
        // A missing file needs no rebuild; an existing one needs it when its header cannot be
        // read, and the failure reason is discarded.
        if (!File.Exists(path))
        {
            return false;
        }
        (long, long, long, PriceScale)? header = ReadTickFileHeader(path, out _);
        return !header.HasValue;
    }

    private static long ReadRecordKey(string path, long dataOffset, long index)
    {
        using FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using BinaryReader binaryReader = new BinaryReader(fileStream);
        fileStream.Seek(dataOffset + index * 112L, SeekOrigin.Begin);
        int date = binaryReader.ReadInt32();
        int msFromMidnight = binaryReader.ReadInt32();
        // Uses the same key formula as ComposeKey; because milliseconds stay below 100,000,000,
        // key order matches timestamp order.
        return date * 100000000L + msFromMidnight;
    }

    /// <summary>
    /// A lower-bound binary search: returns the first record whose key is at least key, recordCount
    /// if every key is smaller, and 0 for an empty file. For keys 10, 20, 20, 30 and key 20, middle
    /// goes 2, 1, 0 and the result is 1.
    /// </summary>
    private static long FindRecordIndex(string path, long dataOffset, long recordCount, long key)
    {
        if (recordCount <= 0L)
        {
            return 0L;
        }
        using FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using BinaryReader binaryReader = new BinaryReader(fileStream);
        long low = 0L;
        long high = recordCount;
        while (low < high)
        {
            long middle = low + (high - low) / 2L;
            fileStream.Seek(dataOffset + middle * 112L, SeekOrigin.Begin);
            int date = binaryReader.ReadInt32();
            int msFromMidnight = binaryReader.ReadInt32();
            if (date * 100000000L + msFromMidnight < key)
            {
                low = middle + 1L;
            }
            else
            {
                high = middle;
            }
        }
        return low;
    }

    private static IReadOnlyList<int> NormalizeConditions(IReadOnlyList<int> conditions)
    {
        if (conditions == null)
        {
            return null;
        }
        // For conditions 12, 0, 37, 12 the result is 12, 37: codes of zero or below are dropped,
        // duplicates are removed and the rest are sorted. An empty result becomes null, so having
        // no conditions has only one form.
        int[] normalized = conditions.Where(code => code > 0).Distinct().Order()
            .ToArray();
        return normalized.Length > 0 ? normalized : null;
    }

    /// <summary>
    /// Treats the four ulongs as one 256-bit set: code c sets bit c % 64 of mask c / 64, so code
    /// 130 sets bit 2 of Mask2.
    /// </summary>
    private static ConditionMask BuildConditionMasks(IReadOnlyList<int> conditions)
    {
        ulong mask0 = 0uL;
        ulong mask1 = 0uL;
        ulong mask2 = 0uL;
        ulong mask3 = 0uL;
        if (conditions == null)
        {
            return new ConditionMask(mask0, mask1, mask2, mask3);
        }
        foreach (int code in conditions)
        {
            // A code above 255 has no bit, and the exception aborts the whole record.
            if (code < 0 || code > 255)
            {
                throw new InvalidOperationException($"{ArchiveLayout.Ft()}{code}{ArchiveLayout.FU()}");
            }
            int bit = code % 64;
            switch (code / 64)
            {
                case 0:
                    mask0 |= 1uL << bit;
                    break;
                case 1:
                    mask1 |= 1uL << bit;
                    break;
                case 2:
                    mask2 |= 1uL << bit;
                    break;
                case 3:
                    mask3 |= 1uL << bit;
                    break;
            }
        }
        return new ConditionMask(mask0, mask1, mask2, mask3);
    }

    private static bool HasValidSignature(string path)
    {
        // Any failure, including a file too short to hold these fields or one held open with
        // FileShare.None by WriteTicksAsync, yields false.
        try
        {
            using FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using BinaryReader binaryReader = new BinaryReader(input);
            byte[] array = binaryReader.ReadBytes(4);
            if (array.Length < 4 || array[0] != 65 || array[1] != 77 || array[2] != 77 || array[3] != 66)
            {
                return false;
            }
            ushort num = binaryReader.ReadUInt16();
            // Skips the record count, the next four bytes and a ushort to reach the price width
            // byte; only version 3 with width 5, the narrow price layout, is accepted.
            binaryReader.ReadUInt32();
            binaryReader.ReadUInt32();
            binaryReader.ReadUInt16();
            byte result = binaryReader.ReadByte();
            return num == 3 && result == 5;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Must build the same key as ReadRecordKey and FindRecordIndex, so that a timestamp can be
    /// searched for with FindRecordIndex.
    /// </summary>
    private static long ToTimeKey(DateTime timestamp)
    {
        int date = timestamp.Year * 10000 + timestamp.Month * 100 + timestamp.Day;
        int num = (int)timestamp.TimeOfDay.TotalMilliseconds;
        return ComposeKey(date, num);
    }

    private static long ComposeKey(int date, int msFromMidnight)
    {
        return date * 100000000L + msFromMidnight;
    }
}
