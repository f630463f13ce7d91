/*
 * Validates and stores market archive receipts and builds the keys and cache paths that identify
 * each archived day. A receipt is deserialized from JSON and checked against the expected dataset,
 * object key and day, and its per-symbol record counts must add up to its total. Object keys are
 * accepted only when the text after the shared prefix is one of the date texts produced for that
 * day, and cache paths are then built from the key's file name and the receipt hash.
 */
using System.Globalization;
using System.Text.Json;
using WELVORO.Data.Loading;
using Resources;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private static (MassiveMarketArchiveReceipt Receipt, bool FinalLedgerConfirmed) ParseArchiveReceipt(
        byte[] bytes,
        string expectedKey,
        string expectedDataset,
        DateTime day)
    {
        // A JSON literal null deserializes to null, which is rejected here rather than passed on
        // to the field checks.
        MassiveMarketArchiveReceipt r = JsonSerializer.Deserialize<MassiveMarketArchiveReceipt>(bytes, jsonOptions) ?? throw new InvalidDataException("empty market archive receipt");
        (DateTime expectedStart, DateTime expectedEnd) = GetDayRange(day, expectedDataset);
        // A session dataset whose coverage spans exactly one UTC day, from day to day+1, is
        // treated as a final ledger and skips the expected-range and date-basis checks below.
        bool finalLedger = IsSessionDataset(expectedDataset) &&
            r.DateBasis == Resources.Messages.Dz() &&
            r.CoverageStartUtc == day &&
            r.CoverageEndUtc == day.AddDays(1);
        // The hash must be exactly 64 hex characters, and the symbol map must be present even when
        // Records is zero.
        if (r.Version != 2 ||
            r.Dataset != expectedDataset ||
            r.ObjectKey != expectedKey ||
            r.DayUtc != day ||
            r.Provider != WELVORO.Massive.MassiveStockFlatFilesCatalog.Provider ||
            r.Transport != WELVORO.Massive.MassiveStockFlatFilesCatalog.S3Transport ||
            r.StoredBytes <= 0 || r.Records < 0 || r.Sha256 is not { Length: 64 } ||
            !r.Sha256.All(Uri.IsHexDigit) || r.Symbols == null ||
            (!finalLedger && (r.CoverageStartUtc != expectedStart || r.CoverageEndUtc != expectedEnd ||
                r.DateBasis != (IsSessionDataset(expectedDataset) ? Resources.Messages.bL() : Resources.Messages.Dz())))) throw new InvalidDataException("invalid market archive receipt");
        // With Records 10 and symbol counts 4 and 6, remaining ends at 0. With counts 4 and 7, the
        // 7 exceeds the remaining 6 and throws.
        long remaining = r.Records;
        foreach (long v in r.Symbols.Values) { if (v < 0 || v > remaining) throw new InvalidDataException("invalid market archive symbol count"); remaining -= v; }
        if (remaining != 0) throw new InvalidDataException("market archive symbol sum differs");
        return (r, finalLedger);
    }
    /// <summary>
    /// The symbol maps must be equal in size and have identical key/value pairs, so equal maps
    /// match in any order. Dataset, key and coverage are not compared.
    /// </summary>
    private static bool ReceiptsMatch(MassiveMarketArchiveReceipt actual, MassiveMarketArchiveReceipt expected) => actual.Sha256 == expected.Sha256 && actual.StoredBytes == expected.StoredBytes && actual.Records == expected.Records && actual.Symbols.Count == expected.Symbols.Count && actual.Symbols.All(kv => expected.Symbols.TryGetValue(kv.Key, out long v) && v == kv.Value);
    /// <summary>
    /// FileShare.Delete lets other code delete or rename the file while it is being read. The
    /// buffer is 1 MiB.
    /// </summary>
    private static FileStream OpenReadStream(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);

    /// <summary>
    /// The serialization runs inside the callback, so it writes to the stream that
    /// AmmbAtomicFileWriter supplies, using the caller's token.
    /// </summary>
    private static Task WriteReceiptAsync(string path, MassiveMarketArchiveReceipt receipt, CancellationToken cancellationToken) =>
        AmmbAtomicFileWriter.WriteAsync(path, (stream, ct) => JsonSerializer.SerializeAsync(stream, receipt, jsonOptions, ct), cancellationToken);

    private static Task WriteBytesAtomicallyAsync(string path, byte[] bytes, CancellationToken cancellationToken) =>
        AmmbAtomicFileWriter.WriteAsync(path, (stream, ct) => stream.WriteAsync(bytes, ct).AsTask(), cancellationToken);

    internal static string BuildDatePrefix(DateTime day) =>
        WithPrefix(day.ToString(ArchiveLayout.DayKeyFormat(), CultureInfo.InvariantCulture));

    internal static string WithPrefix(string value) => ArchiveLayout.ObjectKeyPrefix() + value;

    /// <summary>
    /// The comparison is ordinal, so a key that differs only in case or culture-specific form is
    /// rejected.
    /// </summary>
    internal static bool IsKnownObjectKey(string objectKey, DateTime day) =>
        objectKey != null &&
        objectKey.StartsWith(ArchiveLayout.ObjectKeyPrefix(), StringComparison.Ordinal) &&
        EnumerateCalendarDateTexts(day).Contains(objectKey.Substring(ArchiveLayout.ObjectKeyPrefix().Length), StringComparer.Ordinal);

    internal static string BuildCachePath(string root, DateTime day, string objectKey, string sha256)
    {
        if (!IsKnownObjectKey(objectKey, day) || !IsSha256Hex(sha256))
            throw new InvalidDataException(ArchiveLayout.InvalidObjectKeyMessage());
        // Path.GetFileName drops any directory part of the key, so each object gets its own
        // folder, and each distinct hash gets its own file inside it.
        return Path.Combine(root, ArchiveLayout.CacheFolderName(), Path.GetFileName(objectKey), sha256 + ArchiveLayout.ArchiveFileExtension());
    }

    private static bool IsSha256Hex(string value) =>
        value != null && value.Length == 64 && value.All(Uri.IsHexDigit);

    private static DateTimeFormatInfo[] GetCalendarFormats()
    {
        var formats = new List<DateTimeFormatInfo>();
        // Gregorian is seeded as already seen, so it is never added. Every other calendar type is
        // added only the first time a culture lists it.
        var seenCalendars = new HashSet<Type> { typeof(GregorianCalendar) };
        foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
        {
            foreach (Calendar calendar in culture.OptionalCalendars)
            {
                if (!seenCalendars.Add(calendar.GetType())) continue;
                if (calendar is HijriCalendar)
                {
                    // A Hijri calendar yields five formats, one for each adjustment from -2 to 2.
                    for (int adjustment = -2; adjustment <= 2; adjustment++)
                        AddCalendarFormat(culture, new HijriCalendar { HijriAdjustment = adjustment }, formats);
                }
                else
                {
                    AddCalendarFormat(culture, calendar, formats);
                }
            }
        }
        return formats.ToArray();
    }
}
