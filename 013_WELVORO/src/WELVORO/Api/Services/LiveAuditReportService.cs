using WELVORO.Api.Models;
using System.Globalization;
using System.Text.Json;

namespace WELVORO.Api.Services;

public static class LiveAuditReportService
{
    /// <summary>
    /// Returns null for blank or malformed metadata, a non-object root, a missing property, or a
    /// value that is neither a number nor an integer string.
    /// </summary>
    private static long? GetLongMetadata(LiveTradeAuditEventDto eventDto, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(eventDto.MetadataJson))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(eventDto.MetadataJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty(propertyName, out var value))
            {
                return null;
            }

            if (value.ValueKind == JsonValueKind.Number)
            {
                // The value goes through decimal, so fractions are truncated toward zero: 12.9
                // gives 12 and -3.7 gives -3. Numbers beyond decimal range give null.
                return value.TryGetDecimal(out var number) &&
                       number >= long.MinValue &&
                       number <= long.MaxValue
                    ? (long)number
                    : null;
            }

            // Strings may carry a sign and surrounding whitespace, but "12.5" or "1e3" give null.
            return value.ValueKind == JsonValueKind.String &&
                   long.TryParse(value.GetString()?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static decimal? GetDecimalMetadata(LiveTradeAuditEventDto eventDto, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(eventDto.MetadataJson))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(eventDto.MetadataJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty(propertyName, out var value))
            {
                return null;
            }

            // Non-string values are parsed from their raw text. Exponents work ("1.5e3" gives
            // 1500), but "1,000", true, null and objects give null.
            var raw = value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : value.GetRawText();
            return decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
