/*
 * Turns one quote JSON object into a MassiveQuoteTick, checking its SIP timestamp against a
 * half-open range and an optional watermark and checking that each bid or ask price comes with its
 * size. Properties outside a fixed set of known names are kept as serialized JSON. Helpers in the
 * same class find a stored archive manifest, check that block files on disk match their recorded
 * byte counts, merge time windows and build the request's query parameters.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService
{
    /// <summary>
    /// The local archive manifest of a symbol's day as stored, complete or not; null when none
    /// is stored.
    /// </summary>
    private async Task<MassiveQuoteArchive.ArchiveManifest?> ImportArchiveAsync(string root, string key, DateTime date, CancellationToken cancellationToken)
    {
        // The manifest sits inside the archive directory built from root, key and date, under a
        // fixed file name.
        string manifestPath = Path.Combine(MassiveQuoteArchive.BuildArchivePath(root, key, date), Resources.Messages.ManifestFileName());
        return File.Exists(manifestPath)
            ? await MassiveQuoteArchive.LoadManifestAsync(manifestPath, key, date, false, cancellationToken).ConfigureAwait(false)
            : null;
    }
    /// <summary>
    /// Why the provider has no data for a symbol in a span, or null; the same question that
    /// GetProviderUnavailableDescriptionAsync answers.
    /// </summary>
    internal Task<string> GetDownloadLinkAsync(string archiveName, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken) =>
        GetProviderUnavailableDescriptionAsync(archiveName, fromUtc, toUtc, cancellationToken);
    /// <summary>
    /// Drops empty or inverted windows, sorts the rest by start and folds each one into the
    /// previous window when they overlap or touch. Example: (1,3),(2,5),(5,6),(7,8) gives (1,5),
    /// then (1,6) because 5 &lt;= 5, then a separate (7,8).
    /// </summary>
    private static IReadOnlyList<(DateTime Start, DateTime End)> MergeTimeWindows(IEnumerable<(DateTime Start, DateTime End)> left, IEnumerable<(DateTime Start, DateTime End)> right)
    {
        var result = new List<(DateTime Start, DateTime End)>();
        foreach (var item in left.Concat(right).Where(s => s.Start < s.End).OrderBy(s => s.Start))
        {
            // The comparison is <=, so a window starting exactly where the last one ends is merged
            // rather than added.
            if (result.Count > 0 && item.Start <= result[^1].End)
                result[^1] = (result[^1].Start, item.End > result[^1].End ? item.End : result[^1].End);
            else
                result.Add(item);
        }
        return result;
    }
    /// <summary>
    /// Throws InvalidDataException at the first block whose file is missing or whose length differs
    /// from the manifest's byte count. Block paths are resolved relative to the given directory.
    /// </summary>
    private static void VerifyArchiveBlocks(string directory, MassiveQuoteArchive.ArchiveManifest manifest)
    {
        foreach (MassiveQuoteArchive.ArchiveBlock block in manifest.Blocks)
        {
            if (!File.Exists(Path.Combine(directory, block.Path))) throw new InvalidDataException(Resources.Messages.dL());
            if (new FileInfo(Path.Combine(directory, block.Path)).Length != block.Bytes) throw new InvalidDataException(Resources.Messages.dL());
        }
    }
    /// <summary>
    /// Both bounds go out as Unix nanoseconds in invariant culture; the other three entries are
    /// fixed values.
    /// </summary>
    private static Dictionary<string, string> BuildQueryParameters(DateTime fromUtc, DateTime toUtc) => new()
    {
        [Resources.Messages.dl()] = MassiveQuoteArchive.ToUnixNanoseconds(fromUtc).ToString(CultureInfo.InvariantCulture),
        [Resources.Messages.dM()] = MassiveQuoteArchive.ToUnixNanoseconds(toUtc).ToString(CultureInfo.InvariantCulture),
        [Resources.Messages.dm()] = Resources.Messages.dN(),
        [Resources.Messages.dn()] = Resources.Messages.dO(),
        [Resources.Messages.@do()] = 50000.ToString(CultureInfo.InvariantCulture)
    };
    /// <summary>
    /// The timestamp must satisfy min &lt;= sip &lt; max, and when a watermark is given it may
    /// equal the watermark but not fall below it.
    /// </summary>
    internal static MassiveQuoteTick ParseQuoteTick(JsonElement quote, string ticker, long minSipTimestamp, long maxSipTimestamp, long? watermark)
    {
        long sip = ReadPositiveLong(quote, Resources.Messages.bx(), ticker);
        if (sip < minSipTimestamp || sip >= maxSipTimestamp) throw new InvalidDataException(Resources.Messages.cM() + ticker + Resources.Messages.Ca());
        if (watermark.HasValue && sip < watermark.Value) throw new InvalidDataException(Resources.Messages.dP());
        (decimal bidPrice, long bidSize) = ReadPriceAndSize(quote, Resources.Messages.dp(), Resources.Messages.dQ(), ticker);
        (decimal askPrice, long askSize) = ReadPriceAndSize(quote, Resources.Messages.dq(), Resources.Messages.dR(), ticker);
        // Any property not among the nine listed names is collected; with none left, the tick's
        // extra field is null rather than an empty JSON object.
        Dictionary<string, JsonElement> extra = quote.EnumerateObject()
            .Where(p => !new[] { Resources.Messages.ds(), Resources.Messages.dS(), Resources.Messages.dr(), Resources.Messages.CE(), Resources.Messages.bY(), Resources.Messages.dT(), Resources.Messages.Cc(), Resources.Messages.dR(), Resources.Messages.dQ() }.Contains(p.Name))
            .ToDictionary(p => p.Name, p => p.Value);
        // Nanoseconds become 100 ns ticks by integer division, dropping sub-tick precision.
        // Example: sip 1,000,000,150 gives 10,000,001 ticks, i.e. epoch plus 1.0000001 s.
        return new(
            ticker, DateTime.UnixEpoch.AddTicks(sip / 100L), bidPrice, askPrice, bidSize, askSize, sip,
            GetOptionalInt64(quote, Resources.Messages.bY()), GetOptionalInt64(quote, Resources.Messages.CE()),
            GetOptionalInt32(quote, Resources.Messages.dr()), GetOptionalInt32(quote, Resources.Messages.dS()), GetOptionalInt32(quote, Resources.Messages.ds()),
            GetInt32Array(quote, Resources.Messages.Cc()), GetInt32Array(quote, Resources.Messages.dT()),
            extra.Count == 0 ? null : JsonSerializer.Serialize(extra));
    }
    /// <summary>
    /// A missing price reads as 0. A positive price without its size property throws, while a zero
    /// or missing price lets a missing size read as 0.
    /// </summary>
    private static (decimal Price, long Size) ReadPriceAndSize(JsonElement quote, string priceName, string sizeName, string ticker)
    {
        decimal price = ReadDecimal(quote, priceName);
        if (price > 0m && !quote.TryGetProperty(sizeName, out _))
        {
            throw new InvalidDataException(string.Concat(Resources.Messages.cM(), ticker, Resources.Messages.dt(), sizeName, Resources.Messages.dU(), priceName, Resources.Messages.du()));
        }
        long size = ReadInt64(quote, sizeName, ticker);
        return (price, size);
    }
    private static decimal ReadDecimal(JsonElement quote, string name)
    {
        if (!quote.TryGetProperty(name, out JsonElement property))
            return 0m;
        // Rejects strings, negative numbers and numbers that do not fit a decimal.
        if (property.ValueKind != JsonValueKind.Number || !property.TryGetDecimal(out decimal value) || value < 0m)
            throw new InvalidDataException(string.Concat(Resources.Messages.dV(), name, Resources.Messages.dv()));
        return value;
    }
    private static long ReadInt64(JsonElement quote, string name, string ticker)
    {
        if (!quote.TryGetProperty(name, out JsonElement property))
            return 0;
        long value = 0;
        // A number that TryGetInt64 rejects gets a second try through its raw text with the Float
        // style; a string must parse with the Integer style. Any other JSON kind fails.
        bool ok = property.ValueKind switch
        {
            JsonValueKind.Number => property.TryGetInt64(out value) || long.TryParse(property.GetRawText(), NumberStyles.Float, CultureInfo.InvariantCulture, out value),
            JsonValueKind.String => long.TryParse(property.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value),
            _ => false
        };
        // Negative sizes are rejected just like unparsable ones, so a returned value is always
        // zero or more.
        if (!ok || value < 0)
            throw new InvalidDataException(string.Concat(Resources.Messages.cM(), ticker, Resources.Messages.cP(), name, Resources.Messages.ah()));
        return value;
    }
}
