/*
 * Static helpers that pull strings, string lists, longs and decimals out of a JSON object by
 * trying candidate property names in order and taking the first usable value. They differ in how
 * strict they are. The optional readers pass over values of the wrong kind. ReadOptionalLong,
 * ReadRequiredDecimal and ParseSignedDecimal skip only absent or null properties and throw
 * InvalidDataException on any other value they cannot read. When no name matches, or the element
 * is not an object, each reader returns null, or an empty list for ReadStringList.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Globalization;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using WELVORO.Core.LiveBroker;
using WELVORO.Engine.Native;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using OpenAPI.Net.Helpers;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient,
    ILiveBrokerAccountValuesSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerEquityHistorySource, IDisposable
{
    /// <summary>
    /// Takes the first candidate that holds an array and keeps its non-blank items, trimmed, so
    /// ["a", " b ", ""] gives ["a", "b"]. An item that is neither a string nor null makes GetString
    /// throw InvalidOperationException, not InvalidDataException.
    /// </summary>
    private static IReadOnlyList<string> ReadStringList(JsonElement element, params string[] propertyNames)
    {
        // A property that exists but is not an array is passed over, and the next name is tried.
        for (var index = 0; index < propertyNames.Length; index++)
            if (element.ValueKind == JsonValueKind.Object &&
                element.TryGetProperty(propertyNames[index], out var property) &&
                property.ValueKind == JsonValueKind.Array)
                return property.EnumerateArray().Select(static item => item.GetString()).Where(static item => !string.IsNullOrWhiteSpace(item)).Select(static item => item!.Trim())
                    .ToArray();
        return Array.Empty<string>();
    }

    /// <summary>
    /// Takes only one name and has no fallback. A missing property, a non-array value, or any blank
    /// or non-string item throws. An empty array is accepted and gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> ReadRequiredStringList(JsonElement element, string propertyName, string section)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(propertyName, out var property))
            throw new InvalidDataException($"Live-broker account state is missing {section}.{propertyName}.");
        var values = new List<string>();
        if (property.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException($"Live-broker account state is missing {section}.{propertyName}.");
        var items = property.EnumerateArray();
        using var enumerator = items.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var item = enumerator.Current;
            // ValueKind is tested before GetString, so a number or object item gets the
            // InvalidDataException here instead of an exception from GetString.
            if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()))
                throw new InvalidDataException($"Live-broker account state contains an invalid {section}.{propertyName} status.");

            values.Add(item.GetString()!.Trim());
        }

        return values;
    }

    /// <summary>
    /// Numbers and booleans come back as their raw JSON text, so 12.50 gives "12.50" and true gives
    /// "true". Null, object and array values are skipped for the next name.
    /// </summary>
    private static string? ReadOptionalString(JsonElement element, params string[] propertyNames)
    {
        for (var index = 0; index < propertyNames.Length; index++)
        {
            if (element.ValueKind != JsonValueKind.Object ||
                !element.TryGetProperty(propertyNames[index], out var property))
                continue;

            if (property.ValueKind == JsonValueKind.String)
                return property.GetString();

            if (property.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
                return property.ToString();
        }

        return null;
    }

    /// <summary>
    /// Accepts a JSON integer or an integer string such as "42". A present value that is neither,
    /// such as 1.5, "abc" or a number outside the long range, falls through to the throw instead of
    /// trying later names.
    /// </summary>
    private static long? ReadOptionalLong(JsonElement element, params string[] propertyNames)
    {
        for (var index = 0; index < propertyNames.Length; index++)
        {
            var propertyName = propertyNames[index];
            if (element.ValueKind != JsonValueKind.Object ||
                !element.TryGetProperty(propertyName, out var property))
                continue;

            if (property.ValueKind == JsonValueKind.Number &&
                property.TryGetInt64(out var value))
                return value;

            if (property.ValueKind == JsonValueKind.String &&
                long.TryParse(property.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out
                    value))
                return value;

            if (property.ValueKind == JsonValueKind.Null)
                continue;

            // The message says "missing" even when the property exists but holds an unreadable
            // value.
            throw new InvalidDataException($"Live-broker account state is missing {propertyName}.");
        }

        return null;
    }

    /// <summary>
    /// Never throws. Unreadable values are skipped, and null is returned if no name yields a
    /// decimal.
    /// </summary>
    private static decimal? ReadOptionalDecimal(JsonElement element, params string[] propertyNames)
    {
        for (var index = 0; index < propertyNames.Length; index++)
        {
            if (element.ValueKind != JsonValueKind.Object ||
                !element.TryGetProperty(propertyNames[index], out var property))
                continue;

            if (property.ValueKind == JsonValueKind.Number &&
                property.TryGetDecimal(out var value))
                return value;

            if (property.ValueKind != JsonValueKind.String)
                continue;

            var text = property.GetString();
            // With these styles and the invariant culture, " -1,234.5e2 " parses to -123450: the
            // comma is taken as a thousands separator and the exponent is applied.
            if (!string.IsNullOrWhiteSpace(text) &&
                decimal.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                                     NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                                     NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.InvariantCulture,
                    out value))
                return value;
        }

        return null;
    }

    /// <summary>
    /// Despite the name, this returns null when no candidate is present. It throws only when a
    /// present, non-null value cannot be parsed.
    /// </summary>
    private static decimal? ReadRequiredDecimal(JsonElement element, params string[] propertyNames)
    {
        for (var index = 0; index < propertyNames.Length; index++)
        {
            var propertyName = propertyNames[index];
            if (element.ValueKind != JsonValueKind.Object ||
                !element.TryGetProperty(propertyName, out var property))
                continue;

            if (property.ValueKind == JsonValueKind.Number &&
                property.TryGetDecimal(out var value))
                return value;

            if (property.ValueKind == JsonValueKind.String)
            {
                var text = property.GetString();
                // A blank string skips the parse and then reaches the throw, because its kind is
                // String and not Null.
                if (!string.IsNullOrWhiteSpace(text) &&
                    decimal.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                                         NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                                         NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out value))
                    return value;
            }

            // Only JSON null moves on to the next name. Booleans, objects, arrays and unparsable
            // strings all throw.
            if (property.ValueKind == JsonValueKind.Null)
                continue;

            throw new InvalidDataException($"Live-broker account state is missing {propertyName}.");
        }

        return null;
    }

    /// <summary>
    /// Works like ReadRequiredDecimal, with two differences: a blank string is skipped rather than
    /// rejected, and a single leading letter is stripped before parsing.
    /// </summary>
    private static decimal? ParseSignedDecimal(JsonElement element, params string[] propertyNames)
    {
        for (var index = 0; index < propertyNames.Length; index++)
        {
            var propertyName = propertyNames[index];
            if (element.ValueKind != JsonValueKind.Object ||
                !element.TryGetProperty(propertyName, out var property))
                continue;

            if (property.ValueKind == JsonValueKind.Number &&
                property.TryGetDecimal(out var value))
                return value;

            if (property.ValueKind == JsonValueKind.String)
            {
                var text = property.GetString();
                if (string.IsNullOrWhiteSpace(text))
                    continue;

                // The letter is stripped only when a digit, sign or point follows it, so "C1.25"
                // gives 1.25 and "D-3" gives -3. "AB1" or a lone "C" keeps its letter, fails to
                // parse and throws.
                var hasLetterPrefix = text.Length > 1 && char.IsLetter(text[0]) &&
                                      (char.IsDigit(text[1]) || text[1] is '+' or '-' or '.');
                if (hasLetterPrefix)
                    text = text.Substring(1);

                if (decimal.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                                         NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                                         NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out value))
                    return value;
            }

            if (property.ValueKind == JsonValueKind.Null)
                continue;

            // This is also reached by a JSON number that TryGetDecimal cannot hold, since the
            // number branch falls through when the conversion fails.
            throw new InvalidDataException($"Live-broker account state is missing {propertyName}.");
        }

        return null;
    }
}
