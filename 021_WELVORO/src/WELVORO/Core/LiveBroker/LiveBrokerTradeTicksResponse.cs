/*
 * Builds and checks one page of trade prints for a requested timestamp range. Paging uses a cursor
 * made of a start timestamp plus a count of rows already returned at that timestamp. BuildPage
 * fills a page of at most maximumPrints rows, skipping rows already returned at the start
 * timestamp, and sets the next cursor. Validate checks a received page against its request.
 * ToPrints turns the rows into TradePrint values for one symbol and relies on Validate having run
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WELVORO.Core.MarketData;

namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Prints for the requested time slice using timestamp-plus-ties paging.
/// </summary>
public sealed class LiveBrokerTradeTicksResponse
{
    /// <summary>Prints in ascending timestamp order.</summary>
    public List<LiveBrokerTradePrintDto> Prints { get; init; } = new();

    /// <summary>Whether another page is available.</summary>
    public bool HasMore { get; init; }

    /// <summary>Next request start; null when HasMore is false.</summary>
    public long? NextFromTimestamp { get; init; }

    /// <summary>Rows already returned at the next start timestamp.</summary>
    public int NextSkipAtFromTimestamp { get; init; }

    /// <summary>Validates bounds, ordering, and semantic ranges.</summary>
    public void Validate(LiveBrokerTradeTicksRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The 5000-row cap matches the default page size of BuildPage.
        if (Prints is null || Prints.Count > 5000)
            throw new InvalidDataException("prints is required and limited to 5000 rows.");
        long? previous = null;
        foreach (var item in Prints)
        {
            if (item is null) throw new InvalidDataException("print row is invalid.");
            if (item.TimestampUnixMilliseconds < request.FromTimestamp
                || item.TimestampUnixMilliseconds > request.ToTimestamp)
                throw new InvalidDataException("print row is invalid.");
            if (item.SizeScale <= 0 || item.Size < 0 || item.Price <= 0m)
                throw new InvalidDataException("print row is invalid.");
            if (!LiveBrokerTradeAggressors.TryParse(item.Aggressor, out _))
                throw new InvalidDataException("print row is invalid.");
            // Equal timestamps pass this check, since ties are exactly what the skip count pages
            // through.
            if (previous is { } last && item.TimestampUnixMilliseconds < last)
                throw new InvalidDataException("prints must be ordered by timestamp.");
            previous = item.TimestampUnixMilliseconds;
        }
        if (HasMore)
        {
            // The cursor is checked only when HasMore is set. It then needs a positive skip,
            // because a cursor always names at least one returned row, and its timestamp must lie
            // inside the request range.
            if (NextFromTimestamp is not { } next || NextSkipAtFromTimestamp <= 0
                || next < request.FromTimestamp || next > request.ToTimestamp)
                throw new InvalidDataException("next cursor is invalid.");
        }
    }

    /// <summary>Converts the validated page to Engine trade prints.</summary>
    public IEnumerable<TradePrint> ToPrints(long symbolId)
    {
        foreach (var item in Prints)
        {
            // The parse result is ignored here, so an unknown aggressor that Validate would have
            // rejected becomes the default value.
            LiveBrokerTradeAggressors.TryParse(item.Aggressor, out var aggressor);
            yield return new TradePrint
            {
                SymbolId = symbolId,
                TimestampUnixMilliseconds = item.TimestampUnixMilliseconds,
                Price = item.Price,
                Size = item.Size,
                SizeScale = item.SizeScale,
                Aggressor = aggressor,
                TradeId = item.TradeId,
                SessionVolume = item.SessionVolume
            };
        }
    }

    /// <summary>Builds a page from the window prints with a timestamp-plus-ties cursor.</summary>
    public static LiveBrokerTradeTicksResponse BuildPage(
        LiveBrokerTradeTicksRequest request,
        IReadOnlyList<TradePrint> windowPrints,
        int maximumPrints = 5000)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(windowPrints);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumPrints);
        var selected = new List<LiveBrokerTradePrintDto>(Math.Min(maximumPrints, windowPrints.Count));
        // The skip counter is used up only by rows stamped exactly at FromTimestamp, in the order
        // the window lists them.
        var skip = request.SkipAtFromTimestamp;
        var index = 0;
        for (; index < windowPrints.Count; index++)
        {
            var print = windowPrints[index];
            if (print.TimestampUnixMilliseconds < request.FromTimestamp
                || print.TimestampUnixMilliseconds > request.ToTimestamp) continue;
            if (print.TimestampUnixMilliseconds == request.FromTimestamp)
            {
                if (skip > 0)
                {
                    skip--;
                    continue;
                }
            }
            // The loop breaks before adding, so index stays on the first in-range row that was not
            // returned.
            if (selected.Count == maximumPrints) break;
            selected.Add(LiveBrokerTradePrintDto.From(print));
        }
        // After a break, the row at index is itself in range, so this is true. When the loop runs
        // to the end, index equals Count and this is false.
        var hasMore = index < windowPrints.Count
            && windowPrints.Skip(index).Any(candidate =>
                candidate.TimestampUnixMilliseconds >= request.FromTimestamp
                && candidate.TimestampUnixMilliseconds <= request.ToTimestamp);
        if (!hasMore || selected.Count == 0)
            return new LiveBrokerTradeTicksResponse { Prints = selected };
        var nextTimestamp = selected[^1].TimestampUnixMilliseconds;
        // The cursor resumes at the last returned timestamp and skips the rows returned there. For
        // example, a page ending with three prints at 100 gives the cursor (100, 3).
        var skipAtNext = selected.Count(item => item.TimestampUnixMilliseconds == nextTimestamp);
        // If the page never left the start timestamp, the rows skipped earlier are added as well.
        // For example, request (100, 2) with five more rows at 100 gives (100, 7).
        if (nextTimestamp == request.FromTimestamp) skipAtNext += request.SkipAtFromTimestamp;
        return new LiveBrokerTradeTicksResponse
        {
            Prints = selected, HasMore = true,
            NextFromTimestamp = nextTimestamp, NextSkipAtFromTimestamp = skipAtNext
        };
    }
}
