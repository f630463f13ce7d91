/*
 * Helpers for the writer: they build sortable time keys from quote timestamps, gather values into
 * key-ordered lists without duplicates, convert fixed-point prices from one power-of-ten divisor
 * to another, and write quote records to a binary stream. Each rescaling overload rebuilds every
 * record through RescalePrice. That method turns the source divisor into a digit count, decodes
 * the price through the native engine, then re-encodes it with the target divisor's digits. The
 * error helpers take their message text from the string table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine.Native;
using Localization;

namespace WELVORO.CTrader.Writers;

public sealed partial class WelvoroDataWriter
{
    /// <summary>
    /// Starts from zero, so an empty sequence returns 0.
    /// </summary>
    private static decimal MaxAbsDailyPrice(IEnumerable<RawTick> ticks)
    {
        var max = 0m;
        foreach (var tick in ticks) max = Math.Max(max, Math.Abs(tick.Price));
        return max;
    }

    /// <summary>
    /// Packs the date as YYYYMMDD followed by eight digits of milliseconds, so keys sort by time.
    /// For example, a date part D at 01:00:00.250 gives D * 100000000 + 3600250. A day holds at
    /// most 86,399,999 ms, which fits in eight digits.
    /// </summary>
    private static long ComputeTimeKey(QuoteTick tick)
    {
        var date = tick.Timestamp.Year * 10000 + tick.Timestamp.Month * 100 + tick.Timestamp.Day;
        var ms = (int)tick.Timestamp.TimeOfDay.TotalMilliseconds;
        // The long literal promotes the int date before multiplying, so the product does not
        // overflow int.
        return date * 100000000L + ms;
    }

    private static void AddIfAbsent<T>(SortedDictionary<long, List<T>> target, long key, T value)
    {
        // Creates the list the first time a key is seen.
        if (!target.TryGetValue(key, out var values)) target[key] = values = [];
        // Contains uses T's equality, so an equal value under the same key is dropped. The check
        // is a linear scan of that key's list.
        if (!values.Contains(value)) values.Add(value);
    }

    /// <summary>
    /// Sums in a long, then uses a checked cast, which throws OverflowException if the total
    /// exceeds uint.MaxValue.
    /// </summary>
    private static uint CountAll<T>(SortedDictionary<long, List<T>> values) { long count = 0; foreach (var list in values.Values) count += list.Count; return checked((uint)count); }

    private static InvalidDataException BuildInvalidDataError(string subject, string detail)
    {
        var message = $"{StringTable.StringEntry42()}{subject}{StringTable.StringEntry43()}{detail}{StringTable.StringEntry44()}";
        return new InvalidDataException(message + StringTable.StringEntry45());
    }

    private void ThrowIfDisabled(string context, uint expected, uint actual)
    {
        // Throws only when isEnabled is false. The message carries the context and the expected
        // and actual counts.
        if (isEnabled) return;
        var message = $"{StringTable.StringEntry46()}{context}{StringTable.StringEntry47()}{expected}{StringTable.StringEntry48()}{actual}{StringTable.StringEntry49()}";
        throw new InvalidOperationException(message + StringTable.StringEntry50());
    }

    /// <summary>
    /// ToList takes a snapshot because assigning rows[key] while enumerating the dictionary itself
    /// would break the enumeration. Volumes are copied unchanged.
    /// </summary>
    private static void RescaleDailyBars(SortedDictionary<int, DailyBar2> rows, uint source, uint target) { foreach (var pair in rows.ToList()) rows[pair.Key] = new DailyBar2(pair.Value.DateYYYYMMDD,RescalePrice(pair.Value.Open,source,target),RescalePrice(pair.Value.High,source,target),RescalePrice(pair.Value.Low,source,target),RescalePrice(pair.Value.Close,source,target),pair.Value.Volume); }
    private static void RescaleDailyBars(SortedDictionary<long, QuoteBarRecord> rows, uint source, uint target) { foreach (var pair in rows.ToList()) rows[pair.Key] = new QuoteBarRecord(pair.Value.DateYYYYMMDD,pair.Value.MsFromMidnight,RescalePrice(pair.Value.BidOpen,source,target),RescalePrice(pair.Value.BidHigh,source,target),RescalePrice(pair.Value.BidLow,source,target),RescalePrice(pair.Value.BidClose,source,target),pair.Value.BidVolume,RescalePrice(pair.Value.AskOpen,source,target),RescalePrice(pair.Value.AskHigh,source,target),RescalePrice(pair.Value.AskLow,source,target),RescalePrice(pair.Value.AskClose,source,target),pair.Value.AskVolume); }
    /// <summary>
    /// The list overloads replace elements in place. This is allowed because only the lists change,
    /// not the dictionary. Sizes are left as they are.
    /// </summary>
    private static void RescaleDailyBars(SortedDictionary<long, List<QuoteRecord>> rows, uint source, uint target) { foreach (var values in rows.Values) for(var i=0;i<values.Count;i++){var value=values[i]; values[i] = new QuoteRecord(value.DateYYYYMMDD,value.MsFromMidnight,RescalePrice(value.Bid,source,target),RescalePrice(value.Ask,source,target),value.BidSize,value.AskSize); } }
    private static void RescaleDailyBars(SortedDictionary<long, List<TickRecord>> rows, uint source, uint target) { foreach (var values in rows.Values) for(var i=0;i<values.Count;i++){var value=values[i]; values[i] = new TickRecord(value.DateYYYYMMDD,value.MsFromMidnight,RescalePrice(value.Price,source,target),value.Size); } }

    private static int RescalePrice(int value, uint source, uint target)
    {
        // Equal divisors skip the native conversion.
        if (source == target) return value;
        var digits = AmmbPriceEncoding.RequirePowerOfTenDigits(source, StringTable.StringEntry51());
        return ToScaledInt32(NativeEngine.ConvertProviderPrice((long)value, digits), target);
    }

    private static int ToScaledInt32(decimal value, uint divisor){var digits=AmmbPriceEncoding.RequirePowerOfTenDigits(divisor,StringTable.StringEntry51());return AmmbPriceEncoding.EncodeExactInt32(value,digits,StringTable.StringEntry51());}

    private static int ToSafeInt32(long value)
    {
        // Rejects negatives as well as values above int.MaxValue.
        if(value<0||value>int.MaxValue)throw new InvalidDataException(StringTable.StringEntry52()+value.ToString(CultureInfo.InvariantCulture)+StringTable.StringEntry53());
        return checked((int)value);
    }

    private static int GetSignificantScale(decimal value)
    {
        // Bits 16 to 23 of bits[3] hold the decimal scale. The three lower ints form the 96-bit
        // mantissa.
        var bits=decimal.GetBits(value);var scale=(bits[3]>>16)&0x7F;var mantissa=(BigInteger)(uint)bits[2]<<64|(BigInteger)(uint)bits[1]<<32|(uint)bits[0];
        // Strips trailing zeros. For example, 1.2500 (mantissa 12500, scale 4) ends at scale 2.
        // Zero always ends at scale 0.
        while(scale>0&&mantissa%10==0){scale--;mantissa/= 10;}
        return scale;
    }

    private static string AssetClassName(AssetClass assetClass) =>
        assetClass switch { AssetClass.Forex=>StringTable.StringEntry54(),AssetClass.Crypto=>StringTable.StringEntry58(),AssetClass.Equity=>StringTable.StringEntry59(),_=>StringTable.StringEntry60()};

    private static void WriteQuoteRecord(QuoteRecord record, ref CacheFileHandles handles)
    {
        handles.Writer.Write(record.DateYYYYMMDD);
        handles.Writer.Write(record.MsFromMidnight);
        handles.Writer.Write(record.Bid);
        handles.Writer.Write(record.Ask);
        handles.Writer.Write(record.BidSize);
        handles.Writer.Write(record.AskSize);
        // Ends each record with a zero int after the six fields.
        handles.Writer.Write(0);
    }

    private readonly partial record struct FileHeader(uint RecordCount, uint PriceDivisor, byte BarType, int RecordSize, long DataOffset, long LastRecordKey, byte[] TimezoneBytes);
}
