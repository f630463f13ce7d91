/*
 * Reads optional typed values from JSON elements, treating a missing or null property as absent
 * and throwing InvalidDataException when a present value cannot be read as the wanted type.
 * Numeric values may arrive either as JSON numbers or as strings parsed with the invariant
 * culture. GetOptionalInt reuses GetOptionalLong and then checks the int range. The rest of the
 * service covers one-time disposal under syncRoot, the compression level for filtered archives,
 * and recognising filtered archive receipts.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using Archive;
namespace WELVORO.Massive;
public sealed partial class MassiveDataService : IDisposable
{
    private static decimal? GetOptionalDecimal(JsonElement element, string propertyName)
    {
        decimal? result = null;
        // A missing or null property yields null without error; any other value kind that cannot
        // be read falls through to the throw at the end.
        if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return result;
        }
        JsonValueKind kind = value.ValueKind;
        if (kind == JsonValueKind.Number)
        {
            // TryGetDecimal fails for numbers beyond decimal's range, such as 1e300, which then
            // throw.
            if (value.TryGetDecimal(out var number))
            {
                result = number;
            }
        }
        else if (kind == JsonValueKind.String && decimal.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            result = parsed;
        }
        // NumberStyles.Float accepts "1.5e3" as 1500 but not thousands separators, so "1,000"
        // throws, as do booleans, arrays and objects.
        if (result.HasValue)
        {
            return result.Value;
        }
        throw new InvalidDataException(Resources.Messages.DC() + propertyName + Resources.Messages.Dc());
    }
    private static long? GetOptionalLong(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (value.ValueKind == JsonValueKind.Number)
        {
            if (value.TryGetInt64(out var result))
            {
                return result;
            }
            // A whole number written as 5.0 or 1e3 fails TryGetInt64 but is accepted here as 5 or
            // 1000, while 5.5 throws.
            if (value.TryGetDecimal(out var number) && number == decimal.Truncate(number) && number >= long.MinValue && number <= long.MaxValue)
            {
                return decimal.ToInt64(number);
            }
        }
        else if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }
        throw new InvalidDataException(Resources.Messages.DD() + propertyName + Resources.Messages.Dd());
    }
    private static int? GetOptionalInt(JsonElement element, string propertyName)
    {
        long number;
        long? value = GetOptionalLong(element, propertyName);
        if (!value.HasValue)
        {
            return null;
        }
        number = value.GetValueOrDefault();
        // For example, 3000000000 is a valid long but exceeds int.MaxValue (2147483647), so it
        // throws instead of wrapping.
        if (number < int.MinValue || number > int.MaxValue)
        {
            throw new InvalidDataException(Resources.Messages.DD() + propertyName + Resources.Messages.DE());
        }
        return (int)value.Value;
    }
    private static string? GetOptionalString(JsonElement element, string propertyName)
    {
        string? text;
        if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (value.ValueKind == JsonValueKind.String)
        {
            // The value is trimmed, and empty or whitespace-only strings count as absent.
            text = value.GetString()?.Trim();
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
            return null;
        }
        // Non-string kinds, including numbers, are errors rather than being converted to text.
        throw new InvalidDataException(Resources.Messages.De() + propertyName + Resources.Messages.DF());
    }
    private static IReadOnlyList<int>? GetOptionalIntList(JsonElement element, string propertyName)
    {
        List<int> values;
        if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (value.ValueKind != JsonValueKind.Array)
        {
            if (value.ValueKind == JsonValueKind.String)
            {
                // A lone string is wrapped as a one-item list and handed to ParseIntArray, so its
                // format rules apply.
                return ParseIntArray(new SingleItemList<string>(value.GetString() ?? string.Empty), 0);
            }
            throw new InvalidDataException(Resources.Messages.Df() + propertyName + Resources.Messages.Dg());
        }
        values = new List<int>();
        foreach (JsonElement item in value.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Number)
            {
                // Fractional or out-of-int-range numbers fail TryGetInt32 and reach the throw
                // below.
                if (item.TryGetInt32(out var number))
                {
                    values.Add(number);
                    continue;
                }
            }
            else if (item.ValueKind == JsonValueKind.String)
            {
                if (int.TryParse(item.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                {
                    values.Add(parsed);
                    continue;
                }
            }
            throw new InvalidDataException(Resources.Messages.Df() + propertyName + Resources.Messages.DG());
        }
        // An empty array is reported as absent, so this path never returns an empty list.
        if (values.Count == 0)
        {
            return null;
        }
        return values;
    }
    public void Dispose()
    {
        lock (syncRoot)
        {
            // The flag checked under the lock makes repeated or concurrent calls dispose the
            // resources only once.
            if (disposed)
            {
                return;
            }
            disposed = true;
            ProgressGate?.Dispose();
            flatFileClient?.Dispose();
        }
    }
    private CompressionLevel FilteredArchiveCompression
    {
        get
        {
            // The flag trades size for speed: when it is off, SmallestSize is used; when it is on,
            // Optimal is used.
            if (!configuration.FilteredArchiveFastCompression)
            {
                return CompressionLevel.SmallestSize;
            }
            return CompressionLevel.Optimal;
        }
    }
    private static bool IsFilteredReceipt(MassiveMarketArchiveReceipt receipt)
    {
        // Both the transport and the key prefix are compared ordinally, so the matches are
        // case-sensitive.
        if (receipt.Transport == Resources.Messages.bK())
        {
            return receipt.ObjectKey.StartsWith(Resources.Messages.DH(), StringComparison.Ordinal);
        }
        return false;
    }
}
