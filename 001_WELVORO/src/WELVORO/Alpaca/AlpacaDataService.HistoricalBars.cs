/*
 * Loads historical price bars for one symbol, either through the crypto fetch, whose tuples are
 * converted to Bar, or by paging the Alpaca stock bars endpoint. The stock path converts the
 * window to UTC, trims its end to the available history, then requests pages until no next-page
 * token comes back. Every returned bar is checked against the window, for positive prices, candle
 * shape and repeated timestamps before it is kept, and the collected bars are returned sorted by
 * timestamp.
 */
using System.Globalization;
using System.Text.Json;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaDataService : IDisposable
{
    internal async Task<IReadOnlyList<Bar>> GetHistoricalBarsAsync (
        string symbol,
        string timeframe,
        DateTime startUtc,
        DateTime endUtc,
        CancellationToken ct)
    {
        if (configuration.UseCrypto)
        {
            var cryptoBars = await FetchBarsAsync (symbol, timeframe, startUtc, endUtc, ct).ConfigureAwait (false);
            return cryptoBars
                .Select (cryptoBar =>
                {
                    var (time, open, high, low, close, volume) = cryptoBar;
                    return new Bar (time, open, high, low, close, (long) volume);
                })
                .ToArray ();
        }

        // ToUniversalTime treats Unspecified as local time, and SpecifyKind marks the result Utc
        // so the "O" format below writes a trailing Z.
        var requestStart = DateTime.SpecifyKind (startUtc.ToUniversalTime (), DateTimeKind.Utc);
        var requestEnd = DateTime.SpecifyKind (endUtc.ToUniversalTime (), DateTimeKind.Utc);
        if (requestEnd < requestStart)
            throw new ArgumentOutOfRangeException (nameof (endUtc), endUtc, "End date must be on or after the start date.");

        // Clamping can pull the end before the start, for example when the whole window lies
        // beyond available history; that case returns an empty list instead of throwing.
        requestEnd = ClampToAvailableHistory (requestEnd);
        if (requestEnd < requestStart)
            return Array.Empty<Bar> ();

        var bars = new List<Bar> ();
        // The dictionary finds repeated timestamps across pages, while the list keeps the first
        // copy of each bar in arrival order.
        var barsByTimestamp = new Dictionary<DateTime, Bar> ();
        // A repeated token would otherwise make the do-while request the same page forever.
        var seenPageTokens = new HashSet<string> (StringComparer.Ordinal);
        string? pageToken = null;

        do
        {
            var parameters = new Dictionary<string, string?>
            {
                ["symbol"]     = symbol,
                ["timeframe"]  = timeframe,
                ["start"]      = requestStart.ToString ("O", CultureInfo.InvariantCulture),
                ["end"]        = requestEnd.ToString ("O", CultureInfo.InvariantCulture),
                ["limit"]      = "10000",
                ["sort"]       = "asc",
                ["adjustment"] = "raw",
                ["asof"]       = configuration.ExactHistoricalSymbols ? QueryTimeOfDay.AlpacaBarsAsOf : null,
                ["feed"]       = HistoryFeed,
                ["page_token"] = pageToken
            };

            // Disposing the document each iteration is safe because every value read from it is
            // copied into a Bar first.
            using var doc = await GetJsonCapturedAsync (BarsPath, parameters, ct, null).ConfigureAwait (false);
            var root = doc.RootElement;
            if (!root.TryGetProperty ("bars", out var barsElement) || barsElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException ("Alpaca bars response does not contain a 'bars' object.");

            // A page with no entry for the symbol adds nothing, but its page token is still
            // followed.
            if (barsElement.TryGetProperty (symbol, out var symbolBars))
            {
                if (symbolBars.ValueKind != JsonValueKind.Array)
                    throw new InvalidDataException ($"Alpaca 'bars' property for {symbol} must be an array.");

                foreach (var barElement in symbolBars.EnumerateArray ())
                {
                    var timestamp = GetUtcDateTime (barElement, "t", "bars entry");
                    // Bars outside the requested window are treated as a bad response and throw;
                    // they are not filtered out.
                    if (timestamp < requestStart || timestamp > requestEnd)
                        throw new InvalidDataException ($"Alpaca returned bar timestamp {timestamp:O}, outside requested window {requestStart:O} to {requestEnd:O}");

                    var open  = GetPositiveDecimal (barElement, "o", "bars entry");
                    var high  = GetPositiveDecimal (barElement, "h", "bars entry");
                    var low   = GetPositiveDecimal (barElement, "l", "bars entry");
                    var close = GetPositiveDecimal (barElement, "c", "bars entry");
                    var volume = GetNonNegativeInt64 (barElement, "v", "bars entry");
                    // The high must cover open, close and low, and the low must not exceed open or
                    // close; with O=10, C=12 and H=11, high is below 12 and the candle is
                    // rejected.
                    if (high < Math.Max (open, close) || high < low || low > Math.Min (open, close))
                    {
                        throw new InvalidDataException (
                            $"Invalid Alpaca candle: " +
                            $"O={open}, H={high}, L={low}, C={close}");
                    }

                    var bar = new Bar (timestamp, open, high, low, close, volume);
                    // An exact repeat is skipped, but a bar with the same time and different
                    // values throws.
                    if (barsByTimestamp.TryGetValue (timestamp, out var existing))
                    {
                        if (existing != bar)
                            throw new InvalidDataException ($"Alpaca returned conflicting duplicate bars for timestamp {timestamp:O}");
                        continue;
                    }

                    barsByTimestamp[timestamp] = bar;
                    bars.Add (bar);
                }
            }

            // A missing, empty or whitespace token ends the loop.
            pageToken = GetTrimmedString (root, "next_page_token", "Alpaca bars response");
            if (pageToken != null && !seenPageTokens.Add (pageToken))
                throw new InvalidDataException ($"Alpaca historical bar pagination returned a repeated page_token {pageToken}.");
        }
        while (!string.IsNullOrWhiteSpace (pageToken));

        // Sorting keeps the result ascending even if pages arrive out of order.
        return bars
            .OrderBy (b => b.TimestampUtc)
            .ToList ();
    }
}
