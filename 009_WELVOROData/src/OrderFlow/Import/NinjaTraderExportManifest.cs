/*
 * Reads an optional JSON sidecar file into a record whose properties are all nullable. Read parses
 * the whole file once and takes the tick size and anchor instrument from the root. It takes the
 * time window and job from a nested "query" object, and the book depths from "depth", falling back
 * to "instrument". The two helpers turn an absent value or one of the wrong JSON kind into null
 * instead of failing. A file that is not valid JSON still makes JsonDocument.Parse throw.
 */
using System.Globalization;
using System.Text.Json;

namespace WELVORO.Data.OrderFlow.Import;

/// <summary>
/// Optional sidecar metadata emitted by the NinjaTrader exporter.
/// </summary>
public sealed record NinjaTraderExportManifest
{
    public decimal? TickSize { get; init; }
    public string? AnchorInstrument { get; init; }
    public DateTime? FromUtc { get; init; }
    public DateTime? ToExclusiveUtc { get; init; }
    public int? BidDepth { get; init; }
    public int? AskDepth { get; init; }
    public string? JobId { get; init; }

    /// <summary>
    /// Reads the exporter manifest if present. Missing or malformed fields remain null so the
    /// importer can continue and report quality/provenance without blocking.
    /// </summary>
    public static NinjaTraderExportManifest Read(string? path)
    {
        // A null path or a missing file gives a record with every property null, so callers never
        // need a separate existence check.
        if (path is null || !File.Exists(path))
        {
            return new NinjaTraderExportManifest();
        }

        using FileStream stream = File.OpenRead(path);
        using JsonDocument document = JsonDocument.Parse(stream);
        JsonElement root = document.RootElement;
        // The value must be a JSON number; a quoted string such as "0.25" is ignored and leaves
        // TickSize null.
        decimal? tickSize = root.TryGetProperty("tick_size", out JsonElement value) && value.ValueKind == JsonValueKind.Number
            ? value.GetDecimal()
            : null;
        string? anchorInstrument = root.TryGetProperty("anchor_instrument", out JsonElement anchor) && anchor.ValueKind == JsonValueKind.String
            ? anchor.GetString()
            : null;

        DateTime? fromUtc = null;
        DateTime? toExclusiveUtc = null;
        string? jobId = null;
        // The window and job are read only when "query" is an object; a string or array there
        // leaves all three null.
        if (root.TryGetProperty("query", out JsonElement query) && query.ValueKind == JsonValueKind.Object)
        {
            fromUtc = ReadUtcDateTime(query, "from_utc");
            toExclusiveUtc = ReadUtcDateTime(query, "to_utc");
            jobId = query.TryGetProperty("job", out JsonElement job) && job.ValueKind == JsonValueKind.String
                ? job.GetString()
                : null;
        }

        int? bidDepth = null;
        int? askDepth = null;
        if (root.TryGetProperty("depth", out JsonElement depth) && depth.ValueKind == JsonValueKind.Object)
        {
            bidDepth = ReadOptionalInt(depth, "bid");
            askDepth = ReadOptionalInt(depth, "ask");
        }

        // The ??= means values from the "depth" object win, and the instrument fields fill only a
        // side that is still null. For example, depth {bid:10} with instrument {ask_side_depth:5}
        // gives bid 10 and ask 5.
        if (root.TryGetProperty("instrument", out JsonElement instrument) && instrument.ValueKind == JsonValueKind.Object)
        {
            bidDepth ??= ReadOptionalInt(instrument, "bid_side_depth");
            askDepth ??= ReadOptionalInt(instrument, "ask_side_depth");
        }

        return new NinjaTraderExportManifest
        {
            TickSize = tickSize,
            AnchorInstrument = anchorInstrument,
            FromUtc = fromUtc,
            ToExclusiveUtc = toExclusiveUtc,
            BidDepth = bidDepth,
            AskDepth = askDepth,
            JobId = jobId
        };
    }

    internal static DateTime? ReadUtcDateTime(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        // AssumeUniversal treats text with no offset as UTC, and AdjustToUniversal shifts text
        // with an offset, so "+02:00" moves back two hours. SpecifyKind fixes the Kind as Utc, and
        // unparseable text gives null.
        return DateTime.TryParse(
            value.GetString(),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out DateTime parsed)
            ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
            : null;
    }

    internal static int? ReadOptionalInt(JsonElement root, string name)
    {
        // TryGetInt32 rejects fractional or out-of-range numbers, so 10.5 or 3000000000 both give
        // null rather than throwing.
        return root.TryGetProperty(name, out JsonElement value) &&
               value.ValueKind == JsonValueKind.Number &&
               value.TryGetInt32(out int parsed)
            ? parsed
            : null;
    }
}
