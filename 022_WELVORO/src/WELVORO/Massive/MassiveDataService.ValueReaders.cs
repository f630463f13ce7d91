/*
 * Static helpers for this partial service that read and check single values from JSON rows,
 * normalize UTC time ranges, compare trade ticks field by field, and format CSV output fields.
 * Optional readers return null when a property is absent or JSON null. Any other bad value throws
 * InvalidDataException with the ticker, data kind or label in the message, so a malformed row
 * stops processing instead of turning into a default value.
 */
#pragma warning disable CS1591
using global::System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// Returns null when the property is missing, JSON null, or a blank string. Throws if the value
    /// is not a string, does not parse, or falls on a UTC date other than utcDate.
    /// </summary>
    private static DateTime? ReadUtcDateMatching(
        JsonElement element,
        string propertyName,
        string label,
        DateOnly utcDate)
    {
        if (!element.TryGetProperty(propertyName, out var value))
            return null;

        if (value.ValueKind is JsonValueKind.Null)
            return null;

        if (value.ValueKind is not JsonValueKind.String)
            throw new InvalidDataException(
                $"{label} on {utcDate:yyyy-MM-dd}: property '{propertyName}' must be an ISO-8601 string.");

        var raw = value.GetString();

        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // The first pattern allows up to seven optional fractional-second digits and the second
        // allows none; K accepts "Z", a numeric offset, or no zone at all.
        string[] formats =
        [
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK",
            "yyyy-MM-dd'T'HH:mm:ssK"
        ];

        // AssumeUniversal reads a timestamp without a zone as UTC, and AdjustToUniversal converts
        // offsets, so 21:30 at -05:00 becomes 02:30 UTC on the following day.
        if (!DateTimeOffset.TryParseExact(
                raw,
                formats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var dto))
        {
            throw new InvalidDataException(
                $"{label} on {utcDate:yyyy-MM-dd}: property '{propertyName}' has invalid ISO timestamp '{raw}'.");
        }

        // The check uses the UTC date, so the offset example above fails when utcDate is the local
        // calendar day.
        if (DateOnly.FromDateTime(dto.UtcDateTime) != utcDate)
        {
            throw new InvalidDataException(
                $"{label} on {utcDate:yyyy-MM-dd}: property '{propertyName}' is not on the requested trade date.");
        }

        return dto.UtcDateTime;
    }

    private static (DateTime Start, DateTime End) NormalizeUtcRange(
        DateTime startTimeUtc,
        DateTime endTimeUtc,
        string dataKind)
    {
        // ToUniversalTime treats Local and Unspecified kinds as local time and leaves Utc values
        // unchanged; SpecifyKind then stamps the result as Utc.
        var start = DateTime.SpecifyKind(startTimeUtc.ToUniversalTime(), DateTimeKind.Utc);
        var end = DateTime.SpecifyKind(endTimeUtc.ToUniversalTime(), DateTimeKind.Utc);

        // Equal start and end are accepted, so a zero-length range is valid here.
        if (end < start)
            throw new ArgumentOutOfRangeException(
                nameof(endTimeUtc),
                $"{dataKind} requests require '{nameof(endTimeUtc)}' to be greater than or equal to '{nameof(startTimeUtc)}'.");

        return (start, end);
    }

    /// <summary>
    /// Conditions compare by element and in order, and a null array counts as empty, so null and an
    /// empty array are equal.
    /// </summary>
    private static bool AreTradesEqual(MassiveTradeTick x, MassiveTradeTick y)
    {
        return x.Ticker == y.Ticker
               && x.TimestampUtc == y.TimestampUtc
               && x.Price == y.Price
               && x.Size == y.Size
               && x.Exchange == y.Exchange
               && x.TradeId == y.TradeId
               && x.SequenceNumber == y.SequenceNumber
               && x.Correction == y.Correction
               && x.TrfId == y.TrfId
               && x.TrfTimestampNanoseconds == y.TrfTimestampNanoseconds
               && x.ParticipantTimestampNanoseconds == y.ParticipantTimestampNanoseconds
               && x.SipTimestampNanoseconds == y.SipTimestampNanoseconds
               && (x.Conditions ?? Array.Empty<int>()).SequenceEqual(y.Conditions ?? Array.Empty<int>());
    }

    /// <summary>
    /// Null or empty input gives an empty field. Embedded quotes are doubled, and the field is
    /// quoted if it holds a comma, quote, CR or LF, so a"b becomes "a""b".
    /// </summary>
    private static string EscapeCsvField(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        if (value.Contains('"'))
            value = value.Replace("\"", "\"\"");

        if (value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
            return $"\"{value}\"";

        return value;
    }

    private static string FormatTimestamp(DateTime value, string mode)
    {
        var utc = value.ToUniversalTime();

        // The mode match ignores case; any other mode, including null, falls through to the ISO
        // format below.
        if (string.Equals(mode, MassiveConstants.CsvOutputModeTicks, StringComparison.OrdinalIgnoreCase))
        {
            // utc already has Kind Utc, so the offset is zero; ToUnixTimeMilliseconds drops
            // sub-millisecond precision.
            var unixMilliseconds = new DateTimeOffset(utc).ToUnixTimeMilliseconds();
            return unixMilliseconds.ToString(CultureInfo.InvariantCulture);
        }

        return utc.ToString(MassiveConstants.Iso8601Format, CultureInfo.InvariantCulture);
    }

    private static void EnsureMatchingProperty(
        JsonElement element,
        string expectedTicker,
        string dataKind)
    {
        // The label passed in becomes the context for errors raised while reading the ticker.
        var actualTicker = ReadTrimmedString(element, "ticker", expectedTicker + " " + dataKind);

        // The comparison ignores case, so "aapl" matches "AAPL".
        if (!string.Equals(actualTicker, expectedTicker, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"Data returned for ticker '{expectedTicker}' contained ticker '{actualTicker}' for {dataKind} row.");
        }
    }

    private static DateOnly ReadDateOnly(
        JsonElement element,
        string propertyName,
        string ticker,
        string dataKind)
    {
        // Missing, non-string and blank values all raise the same "missing" message, so the
        // message does not tell these cases apart.
        if (!element.TryGetProperty(propertyName, out var value))
        {
            throw new InvalidDataException(
                $"{dataKind} row for ticker '{ticker}' is missing required date property '{propertyName}'.");
        }

        if (value.ValueKind is not JsonValueKind.String)
        {
            throw new InvalidDataException(
                $"{dataKind} row for ticker '{ticker}' is missing required date property '{propertyName}'.");
        }

        var raw = value.GetString();

        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new InvalidDataException(
                $"{dataKind} row for ticker '{ticker}' is missing required date property '{propertyName}'.");
        }

        try
        {
            return global::Archive.DateParser.ParseDate(raw);
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException(
                $"{dataKind} row for ticker '{ticker}' had invalid date property '{propertyName}'.",
                ex);
        }
    }

    private static DateOnly? ReadNullableDateOnly(
        JsonElement element,
        string propertyName,
        string ticker,
        string dataKind)
    {
        if (!element.TryGetProperty(propertyName, out var value))
            return null;

        if (value.ValueKind is JsonValueKind.Null)
            return null;

        // Unlike ReadUtcDateMatching, an empty or whitespace string is not treated as null; it
        // fails the exact parse against MassiveConstants.DateFormat and throws.
        if (value.ValueKind is not JsonValueKind.String
            || !DateOnly.TryParseExact(
                value.GetString(),
                MassiveConstants.DateFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsed))
        {
            throw new InvalidDataException(
                $"{dataKind} row for ticker '{ticker}' had invalid optional date property '{propertyName}'.");
        }

        return parsed;
    }

    private static decimal ReadDecimal(
        JsonElement element,
        string propertyName,
        string ticker,
        string label)
    {
        // Zero, negative values, and numbers too large for decimal are all rejected, so a result
        // from this method is always strictly positive.
        if (!element.TryGetProperty(propertyName, out var value)
            || value.ValueKind is not JsonValueKind.Number
            || !value.TryGetDecimal(out var parsed)
            || parsed <= 0m)
        {
            throw new InvalidDataException(
                $"Daily aggregate {label} for ticker '{ticker}' requires property '{propertyName}' to be numeric and greater than zero.");
        }

        return parsed;
    }

    private static decimal? ReadNullableDecimal(
        JsonElement element,
        string propertyName,
        string ticker,
        string label)
    {
        if (!element.TryGetProperty(propertyName, out var value))
            return null;

        if (value.ValueKind is JsonValueKind.Null)
            return null;

        // A present value follows the same rule as ReadDecimal: it must be a number, fit in
        // decimal, and be greater than zero; only absence or JSON null yields null.
        if (value.ValueKind is not JsonValueKind.Number
            || !value.TryGetDecimal(out var parsed)
            || parsed <= 0m)
        {
            throw new InvalidDataException(
                $"Daily aggregate {label} for ticker '{ticker}' requires property '{propertyName}' to be numeric and greater than zero when present.");
        }

        return parsed;
    }
}
