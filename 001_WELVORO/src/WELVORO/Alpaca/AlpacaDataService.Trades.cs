/*
 * Fetches historical trades for one symbol over a UTC window and returns them sorted by timestamp.
 * For crypto configurations it hands off to FetchTradesAsync and maps each result with ToTrade.
 * Otherwise it clamps the end to the available history and pages through the stocks/trades
 * endpoint with GetJsonCapturedAsync, following next_page_token until none comes back. Each row is
 * validated, checked to lie inside the window, and de-duplicated by exchange-local date, exchange
 * code and trade id.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaDataService : IDisposable
{
    internal async Task<IReadOnlyList<Trade2>> GetTradesAsync(string symbol, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default)
    {
        // Both bounds are converted to UTC and tagged Utc, so the comparisons below and the "O"
        // format sent in the query use one kind and end in a Z.
        var start = DateTime.SpecifyKind(fromUtc.ToUniversalTime(), DateTimeKind.Utc);
        var end = DateTime.SpecifyKind(toUtc.ToUniversalTime(), DateTimeKind.Utc);
        if (end < start)
        {
            throw new ArgumentOutOfRangeException(nameof(toUtc), toUtc, Resources.Messages.nK());
        }

        if (configuration.UseCrypto)
        {
            // This branch passes the caller's fromUtc and toUtc as given and skips the history
            // clamp.
            var cryptoTrades = await FetchTradesAsync(symbol, fromUtc, toUtc, cancellationToken).ConfigureAwait(false);
            return cryptoTrades.Select(ToTrade).ToArray();
        }

        // Clamping can move end before start, and then an empty result is returned without sending
        // any request.
        end = ClampToAvailableHistory(end);
        if (end < start)
        {
            return Array.Empty<Trade2>();
        }

        var trades = new List<Trade2>();
        // tradesByKey only detects repeats, while trades keeps arrival order for the final sort;
        // the exchange code in the key may be null.
        var tradesByKey = new Dictionary<(DateOnly, string?, long), Trade2>();
        var exchangeTimeZone = FindEasternTimeZone();
        // A page token that comes back twice throws instead of paging in a loop forever.
        var seenPageTokens = new HashSet<string>(StringComparer.Ordinal);
        string? pageToken = null;

        do
        {
            var requestParams = new Dictionary<string, string>
            {
                ["symbols"] = symbol,
                ["start"] = start.ToString("O", CultureInfo.InvariantCulture),
                ["end"] = end.ToString("O", CultureInfo.InvariantCulture),
                [Resources.Messages.cC()] = Resources.Messages.ms(),
                [Resources.Messages.mT()] = Resources.Messages.Ka(),
                ["feed"] = HistoryFeed,
                ["page_token"] = pageToken!
            };

            using var document = await GetJsonCapturedAsync(
                "stocks/trades",
                requestParams,
                cancellationToken,
                null).ConfigureAwait(false);

            var root = document.RootElement;
            // A response with no "trades" object is malformed, but a trades object without this
            // symbol's key just adds no rows, and paging continues.
            if (!root.TryGetProperty("trades", out var tradesBySymbol) || tradesBySymbol.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException(Resources.Messages.nL());
            }

            if (tradesBySymbol.TryGetProperty(symbol, out var symbolTrades))
            {
                if (symbolTrades.ValueKind != JsonValueKind.Array)
                {
                    throw new InvalidDataException(string.Concat(Resources.Messages.nl(), symbol, Resources.Messages.NF()));
                }

                foreach (var row in symbolTrades.EnumerateArray())
                {
                    var marker = GetTrimmedString(row, Resources.Messages.Dt(), Resources.Messages.Fj());
                    // Rows with either skip marker are ignored, a missing marker is accepted, and
                    // any other marker except one accepted value throws.
                    if (marker == Resources.Messages.nM() || marker == Resources.Messages.Z())
                    {
                        continue;
                    }

                    if (marker != null && marker != Resources.Messages.nm())
                    {
                        throw new InvalidDataException(string.Concat(Resources.Messages.nN(), marker, Resources.Messages.I()));
                    }

                    var trade = new Trade2(
                        GetUtcDateTime(row, "t", Resources.Messages.Fj()),
                        GetPositiveDecimal(row, "p", Resources.Messages.Fj()),
                        GetPositiveInt64(row, "s", Resources.Messages.Fj()),
                        GetPositiveInt64(row, "i", Resources.Messages.Fj()),
                        ReadSingleCharCode(row)
                    );

                    // The window is inclusive at both ends; with end at 15:00Z, a trade stamped
                    // 15:00:01Z throws rather than being dropped.
                    if (trade.TimestampUtc < start || trade.TimestampUtc > end)
                    {
                        throw new InvalidDataException(
                            $"{Resources.Messages.nn()}{trade.TimestampUtc:O}{Resources.Messages.Ng()}{start:O}{Resources.Messages.NH()}{end:O}{Resources.Messages.By()}");
                    }

                    // The key date is the Eastern calendar date, so a trade at 02:00 UTC counts
                    // toward the previous Eastern day.
                    var eventDate = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(trade.TimestampUtc, exchangeTimeZone));
                    var duplicateKey = (eventDate, trade.ExchangeCode, trade.TradeId);
                    if (tradesByKey.TryGetValue(duplicateKey, out var existing))
                    {
                        // An equal repeat is skipped, while a repeat with differing values throws
                        // and shows both versions.
                        if (existing != trade)
                        {
                            throw new InvalidDataException(
                                $"{Resources.Messages.nO()}{eventDate}{Resources.Messages.nP()}{trade.ExchangeCode ?? Resources.Messages.dY()}{Resources.Messages.En()}{Resources.Messages.no()}{trade.TradeId}{Resources.Messages.dX()}{existing.TimestampUtc:O}{Resources.Messages.ak()}{existing.Price}{Resources.Messages.ak()}{existing.Size}{Resources.Messages.np()}{trade.TimestampUtc:O}{Resources.Messages.ak()}{trade.Price}{Resources.Messages.ak()}{trade.Size}{Resources.Messages.By()}");
                        }

                        continue;
                    }

                    tradesByKey.Add(duplicateKey, trade);
                    trades.Add(trade);
                }
            }

            // A missing or blank token ends the loop through the while condition.
            pageToken = GetTrimmedString(document.RootElement, "next_page_token", Resources.Messages.nQ());
            if (pageToken != null && !seenPageTokens.Add(pageToken))
            {
                throw new InvalidDataException(string.Concat(Resources.Messages.nq(), pageToken, Resources.Messages.I()));
            }
        }
        while (!string.IsNullOrWhiteSpace(pageToken));

        // OrderBy is a stable sort, so trades with equal timestamps keep the order in which the
        // pages delivered them.
        return trades
            .OrderBy(t => t.TimestampUtc)
            .ToList();
    }

    /// <summary>
    /// The returned JsonDocument is disposable, and the caller owns it.
    /// </summary>
    private async Task<JsonDocument> GetJsonAsync(string path, IReadOnlyDictionary<string, string> query, CancellationToken cancellationToken)
    {
        return await SendJsonRequestAsync(apiHttp, path, query, cancellationToken, null).ConfigureAwait(false);
    }
}
