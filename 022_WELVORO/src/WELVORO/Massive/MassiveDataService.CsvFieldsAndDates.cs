/*
 * Static helpers for the service: they turn a CSV line into raw fields, parse those fields into
 * checked numbers, integer lists and day-bounded timestamps, and normalize download ranges to UTC.
 * SplitCsvFields comes first, and its output list feeds the index-based parsers. The remaining
 * helpers build dated request keys and hand text or ticker details to AmmbAtomicFileWriter through
 * a writer callback.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// A null from ParseOptionalInt64 is returned unchanged. Only a present value of zero or less
    /// throws.
    /// </summary>
    private static Nullable<long> ParseRequiredPositiveLong(IReadOnlyList<string> fields, int index, string fieldName) { Nullable<long> value = ParseOptionalInt64(fields, index); if (value.HasValue && value.GetValueOrDefault() <= 0) { throw new InvalidDataException(Resources.Messages.CS() + fieldName + Resources.Messages.Cs()); } return value; }
    /// <summary>
    /// Zero is accepted and only negative values throw. A missing value still comes back as null.
    /// </summary>
    private static Nullable<long> ParseRequiredNonNegativeLong(IReadOnlyList<string> fields, int index, string fieldName) { Nullable<long> value = ParseOptionalInt64(fields, index); if (value.HasValue && value.GetValueOrDefault() < 0) { throw new InvalidDataException(Resources.Messages.CS() + fieldName + Resources.Messages.CT()); } return value; }
    /// <summary>
    /// An index outside the list and a blank or whitespace-only field both yield null. Any other
    /// field comes back trimmed.
    /// </summary>
    private static string? GetTrimmedValueAt(IReadOnlyList<string> fields, int index) { return index < 0 || index >= fields.Count ? null : (string.IsNullOrWhiteSpace(fields[index].Trim()) ? null : fields[index].Trim()); }

    private static IReadOnlyList<int>? ParseIntArray(IReadOnlyList<string> fields, int index)
    {
        if (index < 0 || index >= fields.Count)
        {
            return null;
        }

        string text = fields[index].Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Brackets must appear on both ends or on neither, so "[1,2" and "1,2]" both throw.
        if (text.StartsWith('[') != text.EndsWith(']'))
        {
            throw new InvalidDataException(Resources.Messages.Ct());
        }

        if (text.StartsWith('['))
        {
            string bracketed = text;
            // Drops the first and last characters, so "[ 4, 5 ]" becomes "4, 5".
            text = bracketed.Substring(1, bracketed.Length - 1 - 1).Trim();
        }

        if (text.Length == 0)
        {
            return null;
        }

        // Commas, semicolons, pipes and spaces all separate values, and empty entries are dropped.
        // For example, "1,,2 | 3" gives 1, 2, 3.
        string[] parts = text.Split(new char[] { ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        int[] values = new int[parts.Length];
        for (int partIndex = 0; partIndex < parts.Length; partIndex++)
        {
            if (!int.TryParse(parts[partIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out values[partIndex]))
            {
                throw new InvalidDataException(Resources.Messages.CU() + parts[partIndex] + Resources.Messages.ah());
            }
        }

        // A text made only of separators, such as ",;", leaves no parts and so returns null, not
        // an empty array.
        return values.Length == 0 ? null : values;
    }

    private static DateTime ParseDateField(IReadOnlyList<string> fields, int index, string fieldName, DateTime expectedDay, string session)
    {
        // The field holds Unix nanoseconds. The integer division below keeps whole milliseconds,
        // so 1700000000123456789 becomes 1700000000123 and the sub-millisecond digits are dropped.
        long nanoseconds = ParsePositiveInt64Field(fields, index, fieldName);
        DateTime timestamp;
        try { timestamp = global::Archive.DateParser.FromUnixMilliseconds(nanoseconds / 1000000L); } catch (ArgumentOutOfRangeException ex) { throw new InvalidDataException($"Invalid Epoch_Time_Seconds in {fieldName}.", ex); }
        // ToUniversalTime treats an Unspecified kind as local, so the UTC calendar day chosen can
        // differ from expectedDay's own date.
        DateTime expectedUtc = expectedDay.ToUniversalTime();

        DateTime dayUtc = DateTime.SpecifyKind(expectedUtc.Date, DateTimeKind.Utc);
        ValueTuple<DateTime, DateTime> range = GetDayRange(dayUtc, session);
        // The check runs on raw nanoseconds against a half-open range: a value equal to the range
        // start passes, one equal to the end fails.
        if (nanoseconds >= MassiveQuoteArchive.ToUnixNanoseconds(range.Item1) && nanoseconds < MassiveQuoteArchive.ToUnixNanoseconds(range.Item2))
        {
            return timestamp;
        }

        throw new InvalidDataException(
            Resources.Messages.Cu() + fieldName
            + Resources.Messages.Cv() + timestamp.ToString(Resources.Messages.aP())
            + Resources.Messages.CW() + Resources.Messages.Cw() + dayUtc.ToString(Resources.Messages.W())
            + Resources.Messages.CX());
    }

    private static List<string> SplitCsvFields(string line)
    {
        // Quote characters only toggle the quoted state and are never copied. Inside quotes, a
        // doubled quote adds one literal quote and a comma is kept as text. Fields are not
        // trimmed.
        List<string> fields = new List<string>();
        StringBuilder current = new StringBuilder();
        bool inQuotes = false;
        for (int position = 0; position < line.Length; position++)
        {
            char character = line[position];
            if (character == '"')
            {
                if (inQuotes && position + 1 < line.Length && line[position + 1] == '"')
                {
                    current.Append('"');
                    position++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (character == ',' && !inQuotes)
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(character);
            }
        }

        // The last field is always added, so an empty line gives one empty field and "a," gives
        // two.
        fields.Add(current.ToString());
        return fields;
    }

    /// <summary>
    /// Only Local values are shifted. Utc and Unspecified values keep their clock time and are
    /// relabeled as Utc.
    /// </summary>
    public static DateTime NormalizeDownloadDateUtc(DateTime value) => value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
    /// <summary>
    /// Intraday resolutions convert both ends to UTC. Daily widens them to whole UTC days, and
    /// QuoteTick and unlisted values pass through unchanged.
    /// </summary>
    private static (DateTime Start, DateTime End)                        GetResolvedRange(MassiveDownloadResolution resolution, DateTime start, DateTime end) { switch (resolution) { case MassiveDownloadResolution.Tick: case MassiveDownloadResolution.Second: case MassiveDownloadResolution.Minute: case MassiveDownloadResolution.FifteenMinute: case MassiveDownloadResolution.Hour: return (DateTime.SpecifyKind(start.ToUniversalTime(), DateTimeKind.Utc), DateTime.SpecifyKind(end.ToUniversalTime(), DateTimeKind.Utc)); case MassiveDownloadResolution.Daily: return (                    ToUtcStartOfDay(start), ToEndOfDayUtc(end)); case MassiveDownloadResolution.QuoteTick: return (                    start, end); default: return (start, end);     } }
    private static DateTime                                             ToUtcStartOfDay(DateTime value)          { return DateTime.SpecifyKind(value.ToUniversalTime().Date, DateTimeKind.Utc); }
    /// <summary>
    /// Yields the last tick of the UTC day, which is 23:59:59.9999999.
    /// </summary>
    private static DateTime                                             ToEndOfDayUtc(DateTime value)            { DateTime day = ToUtcStartOfDay(value); day = day.AddDays(1); return day.AddTicks(-1); }
    /// <summary>
    /// Formats with the invariant culture and uses the same date as both start and end, forming a
    /// one-day range key.
    /// </summary>
    internal static string                                              BuildDatedKey(string ticker, DateTime date) { return FormattableString.Invariant($"/{ticker}/range/1/day/{date:yyyy-MM-dd}/{date:yyyy-MM-dd}"); }
    /// <summary>
    /// The reader's method is passed as the content callback, so the atomic writer controls when
    /// the details are written.
    /// </summary>
    private static Task                                                 WriteTickerDetailsAsync(string path, IReadOnlyCollection<MassiveTickerDetails> details, CancellationToken cancellationToken) { TickerDetailsReader reader = new TickerDetailsReader(); reader.Details = details; return AmmbAtomicFileWriter.WriteAsync(path, reader.ReadTickerDetailsAsync, cancellationToken); }
    private static bool                                                 IsSupportedValue(string value)           { return string.Equals(value, Resources.Messages.CY(), StringComparison.OrdinalIgnoreCase) || string.Equals(value, Resources.Messages.Cy(), StringComparison.OrdinalIgnoreCase) || string.Equals(value, Resources.Messages.CZ(), StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Any of the three accepted values, matched case-insensitively, maps to "tick"; every other
    /// value throws.
    /// </summary>
    private static string                                               ValidateSupportedValue(string value)     { return !IsSupportedValue(value) ? throw new InvalidDataException($"The WELVORO archive record type '{value}' is not supported by this operation.") : "tick"; }
    private static Task                                                 WriteTextFileAsync(string path, string text, CancellationToken cancellationToken) { TextFileWriter writer = new TextFileWriter(); writer.Text = text; return AmmbAtomicFileWriter.WriteAsync(path, writer.WriteTextAsync, cancellationToken); }
}
