/*
 * Fetches daily adjusted closing prices for one stock symbol from the market data API, page by
 * page, and merges them into one list ordered by timestamp. The method checks its arguments first,
 * then limits the end date with ClampToAvailableHistory. Each page request carries the page token
 * returned by the previous response. Bars are collected in a sorted map that rejects conflicting
 * duplicates, and pagination stops when no further token comes back or when a token repeats or too
 * many are seen.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace WELVORO.Alpaca;

/// <summary>
/// Reads market data from the Alpaca Market Data API.
/// </summary>
public sealed partial class AlpacaDataService : IDisposable
{
    /// <summary>
    /// Daily split/dividend-adjusted closes for one symbol, keyed by bar timestamp.
    /// Duplicate bars with differing closes yield an <see cref="InvalidDataException"/>. Paginates with page tokens.
    /// </summary>
    public async Task<IReadOnlyList<AlpacaAdjustedDailyClose>> GetAdjustedDailyCloses( string symbol, DateTime startUtc, DateTime endUtc, CancellationToken cancellationToken )
    {
        // Argument checks come after the disposal check, so a disposed instance always throws
        // ObjectDisposedException, even for invalid arguments.
        ObjectDisposedException.ThrowIf( disposed, this );
        if ( configuration.UseCrypto )
            throw new InvalidOperationException( Resources.Messages.mq() );
        if ( !configuration.IsValid )
            throw new InvalidOperationException( Resources.Messages.mq() );
        // A symbol is rejected if it is empty, longer than 64 characters, or contains any
        // whitespace or control character.
        if ( string.IsNullOrWhiteSpace( symbol ) || symbol.Length > 64 || symbol.Any( c => char.IsWhiteSpace( c ) || char.IsControl( c ) ) )
            throw new ArgumentException( Resources.Messages.mR() );
        if ( startUtc.Kind != DateTimeKind.Utc )
            throw new ArgumentException( Resources.Messages.mr() );
        if ( endUtc.Kind != DateTimeKind.Utc )
            throw new ArgumentException( Resources.Messages.mr() );
        if ( endUtc < startUtc )
            throw new ArgumentException( Resources.Messages.mr() );
        if ( endUtc > DateTime.UtcNow )
            throw new ArgumentException( Resources.Messages.mr() );
        // The span may be at most 7301 days, and this bounds the result size checked later in the
        // loop.
        if ( (endUtc - startUtc).TotalDays > 7301 )
        {
            throw new ArgumentException( Resources.Messages.mr() );
        }

        // The feed is read once, so every page of a single call uses the same value.
        string? feed = HistoryFeed;
        // The end date is replaced by the clamped value. If it now falls before the start, no
        // request is sent and an empty result is returned.
        endUtc = ClampToAvailableHistory( endUtc );
        if ( endUtc < startUtc )
            return Array.Empty<AlpacaAdjustedDailyClose>();

        // The symbol is uppercased so that the query and the property lookup on the response use
        // the same casing.
        symbol = symbol.ToUpperInvariant();
        // A SortedDictionary keeps the bars in ascending timestamp order whatever order the pages
        // return them in.
        var merged = new SortedDictionary<DateTime, decimal>();
        var seenTokens = new HashSet<string>( StringComparer.Ordinal );
        string? pageToken = null;

        while ( true )
        {
            IReadOnlyDictionary<string, string?> query = new Dictionary<string, string?>
            {
                [Resources.Messages.mS()] = symbol,
                [Resources.Messages.Kz()] = Resources.Messages.FB(),
                [Resources.Messages.ka()] = startUtc.ToString( Resources.Messages.cw(), CultureInfo.InvariantCulture ),
                [Resources.Messages.kB()] = endUtc.ToString( Resources.Messages.cw(), CultureInfo.InvariantCulture ),
                [Resources.Messages.cC()] = Resources.Messages.ms(),
                [Resources.Messages.mT()] = Resources.Messages.Ka(),
                [Resources.Messages.mt()] = Resources.Messages.er(),
                [Resources.Messages.mU()] = Resources.Messages.CI(),
                [Resources.Messages.me()] = feed,
                [Resources.Messages.Kb()] = pageToken
            };

            using var doc = await GetJsonCapturedAsync( Resources.Messages.mu(), query, cancellationToken, null ).ConfigureAwait( false );
            var root = doc.RootElement;
            if ( !root.TryGetProperty( Resources.Messages.aN(), out var barsRoot ) || barsRoot.ValueKind != JsonValueKind.Object )
                throw new InvalidDataException( Resources.Messages.mV() );
            // If the response has no entry for the symbol, the page adds nothing, but its page
            // token is still followed.
            if ( barsRoot.TryGetProperty( symbol, out var barsEl ) )
            {
                if ( barsEl.ValueKind != JsonValueKind.Array )
                    throw new InvalidDataException( Resources.Messages.mv() );

                foreach ( var bar in barsEl.EnumerateArray() )
                {
                    var ambT = GetUtcDateTime( bar, Resources.Messages.BD(), Resources.Messages.mW() );
                    var cp = GetPositiveDecimal( bar, Resources.Messages.dC(), Resources.Messages.mW() );
                    // A bar outside the requested range, after clamping, is treated as bad data
                    // rather than silently dropped.
                    if ( ambT < startUtc || ambT > endUtc )
                        throw new InvalidDataException( Resources.Messages.mw() );
                    // A bar repeated on a later page is accepted only if its close matches the
                    // stored one. Any mismatch throws.
                    if ( merged.TryGetValue( ambT, out var existing ) )
                    {
                        if ( existing != cp )
                            throw new InvalidDataException( Resources.Messages.mx() );
                        continue;
                    }

                    merged[ambT] = cp;
                    // 7302 is one more than the 7301-day span limit, so more distinct timestamps
                    // than that means the data is malformed.
                    if ( merged.Count > 7302 )
                    {
                        throw new InvalidDataException( Resources.Messages.mX() );
                    }
                }
            }

            pageToken = GetTrimmedString( root, Resources.Messages.GI(), Resources.Messages.mY() );
            if ( pageToken != null )
            {
                // A token seen before would make the loop fetch the same pages again forever, so
                // it throws instead.
                if ( !seenTokens.Add( pageToken ) )
                    throw new InvalidDataException( Resources.Messages.my() );
                // The number of distinct tokens is capped by BatchSymbols, so the number of pages
                // a single call can follow is limited.
                if ( seenTokens.Count > BatchSymbols )
                {
                    throw new InvalidDataException( Resources.Messages.my() );
                }
            }

            // A missing or blank token ends pagination.
            if ( string.IsNullOrWhiteSpace( pageToken ) )
                break;
        }

        return merged.Select( p => new AlpacaAdjustedDailyClose( p.Key, p.Value ) ).ToArray();
    }
}
