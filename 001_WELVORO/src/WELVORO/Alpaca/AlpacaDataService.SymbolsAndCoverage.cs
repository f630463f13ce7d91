/*
 * Lists tradable symbols and downloads bid/ask quotes for one symbol over a time range, taking a
 * crypto or a stock path depending on configuration.UseCrypto. The stock path pages through a JSON
 * endpoint, sending each returned continuation token back until none is returned. On every page it
 * checks the echoed symbol and each quote's fields, time range and ordering. Quotes with
 * non-positive or crossed prices are counted rather than kept, and identical quotes sharing a
 * timestamp are kept once. Both paths return a CoverageBatch of quotes, discard counts and a flag.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaDataService : global::System.IDisposable
{
    /// <summary>
    /// In crypto mode the names come straight from LoadSymbolNamesAsync; otherwise they are
    /// projected from the downloaded instrument catalog, keeping catalog order.
    /// </summary>
    public async global::System.Threading.Tasks.Task<IReadOnlyList<string>> GetSymbolsAsync
        (
            global::System.Threading.CancellationToken token = default
        )
    {
        if (configuration.UseCrypto)
        {
            return await LoadSymbolNamesAsync(token).ConfigureAwait(false);
        }
        var listings = await DownloadInstrumentCatalogAsync(token).ConfigureAwait(false);
        return listings.Select(static listing => listing.Symbol).ToArray();
    }

    /// <summary>
    /// The crypto path converts a snapshot response. The stock path pages the endpoint, validating
    /// and filtering quotes into a single list.
    /// </summary>
    private async global::System.Threading.Tasks.Task<CoverageBatch> GetBarsAsync
        (
            string symbol,
            global::System.DateTime from,
            global::System.DateTime to,
            global::System.Threading.CancellationToken token
        )
    {
        if (configuration.UseCrypto)
        {
            var response = await FetchSnapshotAsync(symbol, from, to, token).ConfigureAwait(false);
            return new CoverageBatch
            (
                response.Quotes.Select(static quote =>
                {
                    // Sizes are cast to long for Quote2, and a crypto batch always passes false as
                    // its flag.
                    var (timestamp, bid, ask, bidSize, askSize) = quote;
                    return new global::Orders.Quote2(timestamp, bid, ask, (long)bidSize, (long)askSize);
                }).ToArray(),
                response.DiscardCounts,
                false
            );
        }
        ValidateStockFeed();
        // ToUniversalTime treats Local and Unspecified values as local time, so both bounds are
        // compared and formatted in UTC.
        var fromUtc = global::System.DateTime.SpecifyKind(from.ToUniversalTime(), global::System.DateTimeKind.Utc);
        var toUtc = global::System.DateTime.SpecifyKind(to.ToUniversalTime(), global::System.DateTimeKind.Utc);
        // Equal bounds are accepted; only a reversed range throws.
        if (toUtc < fromUtc)
        {
            throw new global::System.ArgumentOutOfRangeException(Resources.Messages.es(), Resources.Messages.ne());
        }
        // The last entry starts as null and is overwritten with each page token before the next
        // request.
        var parameters = new global::System.Collections.Generic.Dictionary<string, string>
        {
            [Resources.Messages.ka()] = fromUtc.ToString(Resources.Messages.cw(), global::System.Globalization.CultureInfo.InvariantCulture),
            [Resources.Messages.kB()] = toUtc.ToString(Resources.Messages.cw(), global::System.Globalization.CultureInfo.InvariantCulture),
            [Resources.Messages.cC()] = Resources.Messages.ms(),
            [Resources.Messages.mT()] = Resources.Messages.Ka(),
            [Resources.Messages.me()] = Resources.Messages.eP(),
            [Resources.Messages.Kb()] = null
        };
        var quotes = new global::System.Collections.Generic.List<global::Orders.Quote2>();
        global::System.Nullable<global::System.DateTime> lastTimestamp = null;
        var seenQuotes = new global::System.Collections.Generic.HashSet<global::Orders.Quote2>();
        long nonPositiveCount = 0;
        long crossedCount = 0;
        bool isPartial = false;
        var isComplete = false;
        // Despite its name, this set holds page tokens; a token seen twice throws instead of
        // requesting the same page forever.
        var seenSymbols = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal);
        while (true)
        {
            string pageToken;
            // The document is disposed at the end of each iteration, so pageToken is read out
            // before the using block closes.
            using (var document = await GetJsonCapturedAsync
            (
                string.Concat(Resources.Messages.nc(), global::System.Uri.EscapeDataString(symbol), Resources.Messages.nD()),
                parameters,
                token,
                null
            ).ConfigureAwait(false))
            {
                var root = document.RootElement;
                if (!root.TryGetProperty(Resources.Messages.D(), out var symbolElement))
                {
                    throw new global::System.IO.InvalidDataException
                        (Resources.Messages.ng());
                }
                if (symbolElement.ValueKind != global::System.Text.Json.JsonValueKind.String)
                {
                    throw new global::System.IO.InvalidDataException
                        (Resources.Messages.nH());
                }
                // The echoed symbol must match the requested one, ignoring case.
                if (!string.Equals(symbolElement.GetString(), symbol, global::System.StringComparison.OrdinalIgnoreCase))
                {
                    throw new global::System.IO.InvalidDataException(Resources.Messages.nf());
                }
                // isComplete becomes true on every page that passes the symbol checks.
                isComplete = true;
                if (root.TryGetProperty(Resources.Messages.am(), out var quotesElement)
                    && quotesElement.ValueKind != global::System.Text.Json.JsonValueKind.Null)
                {
                    if (quotesElement.ValueKind != global::System.Text.Json.JsonValueKind.Array)
                    {
                        throw new global::System.IO.InvalidDataException(Resources.Messages.nF());
                    }
                    // isPartial is set by any page whose quotes property is non-null, even an
                    // empty array.
                    isPartial = true;
                    foreach (var quoteElement in quotesElement.EnumerateArray())
                    {
                        ValidateBarPayload(quoteElement);
                        var timestamp = GetUtcDateTime
                            (quoteElement, Resources.Messages.BD(), Resources.Messages.nh());
                        // Both bounds are inclusive: a quote stamped exactly at toUtc is accepted.
                        if (timestamp < fromUtc || timestamp > toUtc)
                        {
                            throw new global::System.IO.InvalidDataException
                                (Resources.Messages.nJ());
                        }
                        // Equal timestamps are allowed, but an earlier one throws. lastTimestamp
                        // only advances on kept quotes, so skipped quotes do not move the ordering
                        // baseline.
                        if (lastTimestamp.HasValue && timestamp < lastTimestamp.Value)
                        {
                            throw new global::System.IO.InvalidDataException
                            (
                                string.Concat
                                (
                                    Resources.Messages.nI(),
                                    timestamp.ToString(Resources.Messages.cw()),
                                    Resources.Messages.ni()
                                )
                            );
                        }
                        var bid = GetDecimal
                            (quoteElement, Resources.Messages.Dv(), Resources.Messages.nh());
                        var ask = GetDecimal
                            (quoteElement, Resources.Messages.DW(), Resources.Messages.nh());
                        // The price checks run in order: bid 0 with ask 1.5 counts as
                        // non-positive, bid 2 with ask 1.9 counts as crossed, and bid 0 with ask
                        // -1 counts only as non-positive.
                        if (bid <= 0m || ask <= 0m)
                        {
                            nonPositiveCount++;
                            continue;
                        }
                        if (ask < bid)
                        {
                            crossedCount++;
                            continue;
                        }
                        // These reads only require the properties to exist; their values are
                        // discarded.
                        ReadRequiredProperty(quoteElement, Resources.Messages.Fd(), Resources.Messages.nh());
                        ReadRequiredProperty(quoteElement, Resources.Messages.Fe(), Resources.Messages.nh());
                        ReadRequiredProperty(quoteElement, Resources.Messages.Ff(), Resources.Messages.nh());
                        var quote = new global::Orders.Quote2
                        (
                            timestamp,
                            bid,
                            ask,
                            GetNonNegativeInt64
                                (quoteElement, Resources.Messages.FF(), Resources.Messages.nh()),
                            GetNonNegativeInt64
                                (quoteElement, Resources.Messages.FE(), Resources.Messages.nh())
                        );
                        // seenQuotes holds only the quotes at the current timestamp. For example,
                        // with quotes at t1, t1 (identical) and t2, the second t1 quote is dropped
                        // and the set is cleared at t2. Whether two quotes count as identical
                        // depends on Quote2's equality.
                        if (!lastTimestamp.HasValue || timestamp != lastTimestamp.Value)
                        {
                            seenQuotes.Clear();
                            lastTimestamp = timestamp;
                        }
                        if (!seenQuotes.Add(quote))
                        {
                            continue;
                        }
                        quotes.Add(quote);
                    }
                }
                // A missing or null token ends paging after this page.
                pageToken = GetTrimmedString(document.RootElement, Resources.Messages.GI(), Resources.Messages.nG());
            }
            if (pageToken == null)
            {
                break;
            }
            // A repeated token means the same page would be requested again, so it throws.
            if (!seenSymbols.Add(pageToken))
            {
                throw new global::System.IO.InvalidDataException(string.Concat(Resources.Messages.nj(), pageToken, Resources.Messages.I()));
            }
            // The next request carries this token in the parameter that started as null.
            parameters[Resources.Messages.Kb()] = pageToken;
        }
        // isComplete is true whenever this line is reached, so the flag is true only when no page
        // carried a non-null quotes property.
        return new
        (
            quotes,
            new AlpacaQuoteDiscardCounts
            {
                NonPositivePrice = nonPositiveCount,
                CrossedPrice = crossedCount
            },
            isComplete && !isPartial
        );
    }
}
