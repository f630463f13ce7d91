using WELVORO.Data.Loading;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services;

/// <summary>
/// Members that pieces .11 to .32 call and that no file declares, written from their callers.
/// </summary>
public sealed partial class LiveTradingService
{
    // Piece .32: history coverage of the local minute files.

    /// <summary>
    /// True when the minute file of the first data folder that holds one has no gap between the
    /// two dates that the gap classifier (piece .32) leaves unexplained.
    /// </summary>
    private bool HasContinuousCoverage(string symbol, string provider, DateTime dataStart, DateTime dataEnd)
        => !ScanForTimestampGaps(symbol, provider, dataStart, dataEnd, TimeSpan.FromMinutes(1));

    /// <summary>A gap longer than the threshold counts as filled when another data folder's file has no gap over it.</summary>
    private bool IsGapBackfilled(string symbol, string provider, BinaryBarReader.TimestampGap gap)
        => IsWindowBackfilled(symbol, provider, gap.PreviousUtc, gap.NextUtc);

    /// <summary>A grid-crossing gap: the window runs from the minute after the previous bar to just before the next.</summary>
    private bool IsGridGapBackfilled(string symbol, string provider, DateTime previousUtc, DateTime nextUtc)
        => IsWindowBackfilled(symbol, provider, previousUtc.AddMinutes(1), nextUtc.AddTicks(-1));

    /// <summary>A gap that crosses an expected bar: the window runs from the minute after the previous bar to the next.</summary>
    private bool IsCrossingGapBackfilled(string symbol, string provider, DateTime previousUtc, DateTime nextUtc)
        => IsWindowBackfilled(symbol, provider, previousUtc.AddMinutes(1), nextUtc);

    private bool IsWindowBackfilled(string symbol, string provider, DateTime fromUtc, DateTime toUtc)
    {
        // An empty window has nothing left to fill.
        if (toUtc <= fromUtc)
        {
            return true;
        }

        var normalizedSymbol = symbol.ToLowerInvariant();
        foreach (var dataSourceFolder in dataFileFolders)
        {
            var path = Path.Combine(
                TradingConfiguration.DataFolder,
                dataSourceFolder,
                provider,
                Messages.ErrorText.GapScanFolder(),
                normalizedSymbol + Messages.ErrorText.BarFileExtension());
            if (File.Exists(path)
                && BinaryBarReader.FindTimestampGapLongerThan(path, fromUtc, toUtc, TimeSpan.FromMinutes(1)) is null)
            {
                return true;
            }
        }

        return false;
    }

    // Piece .13: spot quotes, currency conversion and order routes.

    /// <summary>
    /// The currency that an amount of the symbol is quoted in: the letters four to six of a
    /// currency-pair name (EURUSD or EUR/USD give USD); null when the name is no pair.
    /// </summary>
    private static string? ResolveAccountLabel(PositionKey shared, string? profileId, string? symbolName)
    {
        var letters = symbolName?.Replace("/", string.Empty, StringComparison.Ordinal).Trim();
        if (string.IsNullOrEmpty(letters) || letters.Length < 6 || !letters[..6].All(char.IsLetter))
        {
            return null;
        }

        return letters[3..6].ToUpperInvariant();
    }

    /// <summary>The amount in the target currency at the given rate (one unit of from buys rate units of to); null without a rate.</summary>
    private static decimal? ConvertAmount(decimal amount, string fromCurrency, string toCurrency, decimal? rate)
    {
        if (string.Equals(fromCurrency, toCurrency, StringComparison.OrdinalIgnoreCase))
        {
            return amount;
        }

        return rate is > 0m ? amount * rate.Value : null;
    }

    /// <summary>The sessions still running on the shared broker connection.</summary>
    private int CountActiveSessions(PositionKey shared)
        => GetActiveSessions().Count(session => IsBoundToSharedBroker(session, shared));

    /// <summary>
    /// The session's numeric broker account: the connected client's account when it has one,
    /// else the one the start request named.
    /// </summary>
    private static (long AccountId, string? AccountCode) ResolveAccountId(LiveSessionEntry session)
    {
        var clientAccountId = session.BrokerClient?.AccountId ?? 0L;
        return clientAccountId > 0
            ? (clientAccountId, session.Request?.AccountCode)
            : (session.Request?.AccountId ?? 0L, session.Request?.AccountCode);
    }

    /// <summary>A broker timestamp in Unix milliseconds as UTC; null when it is not positive or out of range.</summary>
    private static DateTime? ConvertUnixTimeToUtc(long unixMilliseconds)
    {
        if (unixMilliseconds <= 0 || unixMilliseconds > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
        {
            return null;
        }

        return DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds).UtcDateTime;
    }

    /// <summary>The price a position of the side closes at: a short buys back at the ask, a long sells at the bid.</summary>
    private static decimal ResolveDirectionalPrice(string side, decimal bid, decimal ask)
        => string.Equals(side, Resources.ProviderCatalog.ShortSide(), StringComparison.OrdinalIgnoreCase) ? ask : bid;

    /// <summary>Whether a tracked order's kind is a working order's: accepted, not filled, cancelled, rejected or expired.</summary>
    private static bool IsOrderActive(string? kind)
        => Enum.TryParse<ProtoOAOrderStatus>(kind, ignoreCase: true, out var status)
            && status == ProtoOAOrderStatus.OrderStatusAccepted;

    /// <summary>The route that names the session as an order's owner.</summary>
    private static OrderRoute BuildOrderRoute(LiveSessionEntry session)
        => new(Localization.Messages.dLA(), session.Request?.Algorithm, session.Id);

    /// <summary>The one running session whose id the order's comment carries (and that trades the symbol, when one is named).</summary>
    private OrderRoute? MatchOrderByComment(string? comment, string? symbolName)
        => string.IsNullOrWhiteSpace(comment)
            ? null
            : MatchSingleSession(session => comment.Contains(session.Id, StringComparison.Ordinal)
                && (string.IsNullOrWhiteSpace(symbolName) || string.Equals(GetSessionSymbol(session).Ticker, symbolName, StringComparison.OrdinalIgnoreCase)));

    /// <summary>The one running session whose instance key or id ends the order's label.</summary>
    private OrderRoute? MatchOrderByLabel(string? label, string? comment)
        => string.IsNullOrWhiteSpace(label)
            ? null
            : MatchSingleSession(session => label.EndsWith("-" + session.Id, StringComparison.Ordinal)
                || (!string.IsNullOrWhiteSpace(session.Request?.InstanceKey)
                    && label.EndsWith("-" + session.Request.InstanceKey, StringComparison.Ordinal)));

    /// <summary>The one running session that trades the symbol, for an order with no label of its own.</summary>
    private OrderRoute? MatchOrderBySymbol(string? label, string? symbolName)
        => !string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(symbolName)
            ? null
            : MatchSingleSession(session => string.Equals(GetSessionSymbol(session).Ticker, symbolName, StringComparison.OrdinalIgnoreCase));

    private OrderRoute? MatchSingleSession(Func<LiveSessionEntry, bool> predicate)
    {
        var matches = GetActiveSessions().Where(predicate).Take(2).ToList();
        return matches.Count == 1 ? BuildOrderRoute(matches[0]) : null;
    }
}
