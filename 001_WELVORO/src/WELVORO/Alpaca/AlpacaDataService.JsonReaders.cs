/*
 * Reads typed values out of System.Text.Json elements, turning missing, mistyped or out-of-range
 * fields into InvalidDataException with text built from the label and key. The small getters hold
 * the per-type rules (trimmed strings, strict booleans, decimals, 64-bit integers, UTC
 * timestamps), and stricter variants wrap looser ones, such as GetPositiveInt64 over GetInt64.
 * ParseOptionalRecord combines them to build a Quote2 from one asset object, or null when that
 * object does not match or cannot be used.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Orders;
using Messages = Resources.Messages;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaDataService : IDisposable
{
    private static string ReadSingleCharCode(JsonElement element)
    {
        // A missing or blank field comes back null, so it fails the check below like any bad
        // value; " B " trims to "B" and passes, while "b" or "AB" throw.
        var d = GetTrimmedString(element, Messages.FJ(), Messages.Fj());
        var ok = d is { Length: 1 } && d[0] is >= 'A' and <= 'Z';
        if (!ok)
            throw new InvalidDataException(Messages.FK());

        return d;
    }

    private static string GetTrimmedString(JsonElement element, string key, string label)
    {
        // Not an object, no such key, JSON null or a blank string all give null; only a present
        // value of some other kind, such as a number, throws.
        if (element.ValueKind == JsonValueKind.Object)
            if (element.TryGetProperty(key, out var p))
                if (p.ValueKind == JsonValueKind.String)
                {
                    var t = p.GetString();
                    if (!string.IsNullOrWhiteSpace(t))
                        return t.Trim();
                }
                else if (p.ValueKind != JsonValueKind.Null)
                {
                    throw new InvalidDataException($"{Messages.aa()}{label}{Messages.dQ()}{key}{Messages.Fk()}");
                }

        return null;
    }

    /// <summary>
    /// Only JSON true or false are accepted; the string "true" throws the type error, and a missing
    /// key throws the missing-field error.
    /// </summary>
    private static bool GetRequiredBoolean(JsonElement element, string key, string label)
    {
        if (element.ValueKind == JsonValueKind.Object)
            if (element.TryGetProperty(key, out var p))
                return p.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => throw new InvalidDataException($"{Messages.aa()}{label}{Messages.dQ()}{key}{Messages.Fl()}")
                };

        throw new InvalidDataException($"{Messages.aa()}{label}{Messages.dQ()}{key}{Messages.FL()}");
    }

    private static decimal GetPositiveDecimal(JsonElement element, string key, string label)
    {
        // Zero, negative, missing and unparseable values all throw the same message; a string
        // "1.5e2" parses to 150 because NumberStyles.Float allows exponents.
        var n = TryGetDecimalValue(element, key, out var v);
        if (!n || v <= 0)
            throw new InvalidDataException($"{Messages.aa()}{label}{Messages.dQ()}{key}{Messages.FM()}");
        return v;
    }

    private static decimal GetDecimal(JsonElement element, string key, string label)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(key, out var p))
            throw new InvalidDataException($"{Messages.aa()}{label}{Messages.dQ()}{key}{Messages.FL()}");

        // Unlike TryGetDecimalValue, a numeric string is rejected here.
        if (p.ValueKind == JsonValueKind.Number && p.TryGetDecimal(out var d))
            return d;

        throw new InvalidDataException($"{Messages.aa()}{label}{Messages.dQ()}{key}{Messages.Fm()}");
    }

    private static bool TryGetDecimalValue(JsonElement element, string key, out decimal value)
    {
        value = 0;
        if (element.ValueKind == JsonValueKind.Object)
            if (element.TryGetProperty(key, out var p))
            {
                // Strings and numbers are both accepted; any other kind gives false with value
                // left at 0.
                if (p.ValueKind == JsonValueKind.String)
                    return decimal.TryParse(p.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                if (p.ValueKind == JsonValueKind.Number)
                    return p.TryGetDecimal(out value);
            }

        return false;
    }

    private static long GetPositiveInt64(JsonElement element, string key, string label)
    {
        var b = GetInt64(element, key, label);
        if (b <= 0)
            throw new InvalidDataException($"{Messages.aa()}{label}{Messages.dQ()}{key}{Messages.dr()}");

        return b;
    }

    private static long GetNonNegativeInt64(JsonElement element, string key, string label)
    {
        var b = GetInt64(element, key, label);
        if (b < 0)
            throw new InvalidDataException($"{Messages.aa()}{label}{Messages.dQ()}{key}{Messages.eX()}");

        return b;
    }

    private static long GetInt64(JsonElement element, string key, string label)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException($"{Messages.aa()}{label}{Messages.dQ()}{key}{Messages.FL()}");

        if (!element.TryGetProperty(key, out var p))
            throw new InvalidDataException($"{Messages.aa()}{label}{Messages.dQ()}{key}{Messages.FL()}");

        long n;
        // A JSON number with a fraction, such as 12.5, fails TryGetInt64 and falls through to the
        // throw, since it is not a string either.
        if (p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out n))
            return n;
        // NumberStyles.Integer lets the string carry surrounding whitespace and a leading sign, so
        // " -3" parses to -3.
        if (p.ValueKind == JsonValueKind.String && long.TryParse(p.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            return n;

        throw new InvalidDataException($"{Messages.aa()}{label}{Messages.dQ()}{key}{Messages.FN()}");
    }

    private static DateTime GetUtcDateTime(JsonElement row, string key, string label)
    {
        // AssumeUniversal makes a timestamp without an offset count as UTC, and the epoch check
        // also rejects any time at or before 1970-01-01.
        if (!DateTimeOffset.TryParse(
                ReadRequiredProperty(row, key, label),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var dt)
            || dt <= DateTimeOffset.UnixEpoch)
            throw new InvalidDataException($"{Messages.aa()}{label}{Messages.dQ()}{key}{Messages.Fn()}");

        return dt.UtcDateTime;
    }

    private static TimeZoneInfo FindEasternTimeZone()
    {
        // When the first id is not found, the second lookup throws if that id is missing too.
        if (TimeZoneInfo.TryFindSystemTimeZoneById(Messages.Er(), out var z))
            return z;

        return TimeZoneInfo.FindSystemTimeZoneById(Messages.ES());
    }

    /// <summary>
    /// Math.DivRem splits the count into whole seconds and the remainder; 1_500_000_000 gives 1
    /// second and 500_000_000 nanoseconds, which are formatted separately and joined.
    /// </summary>
    internal static string FormatUnixNanoseconds(long nanoseconds)
        => DateTimeOffset.FromUnixTimeSeconds(Math.DivRem(nanoseconds, 1000_000_000, out var nanos))
               .ToString(Messages.FO(), CultureInfo.InvariantCulture) + Messages.By() +
           nanos.ToString(Messages.Fo(), CultureInfo.InvariantCulture) + Messages.FP();

    internal static Quote2? ParseOptionalRecord(JsonElement asset, string symbol)
    {
        if (asset.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException(Messages.FR());

        if (!asset.TryGetProperty(Messages.D(), out var status))
            throw new InvalidDataException(Messages.FQ());

        if (status.ValueKind != JsonValueKind.String)
            throw new InvalidDataException(Messages.Fp());

        // A different symbol is not an error; the caller just gets null for this asset.
        if (!string.Equals(status.GetString(), symbol, StringComparison.OrdinalIgnoreCase))
            return null;

        // Without the nested object there is nothing to read, so the result is null rather than an
        // exception.
        if (!asset.TryGetProperty(Messages.Fq(), out var change)
            || change.ValueKind != JsonValueKind.Object)
            return null;

        var practicalDiscount = GetDecimal(change, Messages.Dv(), Messages.Fr());
        var paperQuotedBid = GetDecimal(change, Messages.DW(), Messages.Fr());
        // Both values must be positive and paperQuotedBid may not be below practicalDiscount; for
        // example 10 and 9 give null, while 10 and 10 build a Quote2.
        return practicalDiscount <= 0 || paperQuotedBid <= 0 || paperQuotedBid < practicalDiscount
            ? null
            : new Quote2(
                GetUtcDateTime(change, Messages.BD(), Messages.Fr()),
                practicalDiscount,
                paperQuotedBid,
                GetNonNegativeInt64(change, Messages.FF(), Messages.Fr()),
                GetNonNegativeInt64(change, Messages.FE(), Messages.Fr()));
    }
}
