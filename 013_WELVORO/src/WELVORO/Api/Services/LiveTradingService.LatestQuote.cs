/*
 * Checks and resolves the connection settings for each trading venue, picks the best running
 * session to report a symbol's latest quote, and decides whether a data provider should stream
 * live data for a symbol. ResolveCredentials normalizes the options, then either hands them to a
 * venue-specific resolver or checks the fields that venue requires. TryGetLatestQuoteSnapshot
 * scans the shared sessions collection. It filters candidates through MatchesSymbol and a venue
 * match, ranks them by a score, and builds the quote from the winner's chart session.
 * ShouldUseLiveFeed is static and stands on its own.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Configuration;
using WELVORO.Core.Diagnostics;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Data;
using WELVORO.Engine;
using WELVORO.Execution;
using WELVORO.Massive;
using WELVORO.Screener;
using WELVORO.Simulation;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Only CQG and Rithmic return a resolved object. For every other venue the normalized options
    /// come back unchanged once its required fields pass, and a failed check throws
    /// InvalidOperationException.
    /// </summary>
    private LiveVenueConnectionOptions ResolveCredentials(LiveVenueConnectionOptions options)
    {
        var normalized = options.Normalize();
        if (normalized.ProviderId == TradingVenueIds.Cqg)
        {
            return CqgVenueCredentials.Resolve(normalized, TradingConfiguration.Cqg, TradingConfiguration.DataFolder);
        }

        if (normalized.ProviderId == TradingVenueIds.Rithmic)
        {
            return RithmicVenueCredentials.Resolve(normalized, TradingConfiguration.Rithmic, TradingConfiguration.DataFolder);
        }

        if (normalized.ProviderId == TradingVenueIds.CTrader)
        {
            // An account id of zero or below counts as missing.
            if (normalized.AccountId <= 0)
            {
                throw new InvalidOperationException("cTrader requires AccountId, ClientId and ClientSecret.");
            }

            if (string.IsNullOrWhiteSpace(normalized.ClientId))
            {
                throw new InvalidOperationException("cTrader requires AccountId, ClientId and ClientSecret.");
            }

            if (string.IsNullOrWhiteSpace(normalized.ClientSecret))
            {
                throw new InvalidOperationException("cTrader requires AccountId, ClientId and ClientSecret.");
            }
        }

        if (TradingVenueIds.IsInteractiveBrokers(normalized.ProviderId))
        {
            // The resolved socket is used only for its validity check. The method still returns
            // the normalized options, not the resolution.
            var resolution = ResolveEffectiveInteractiveBrokersSocket(normalized);
            if (!resolution.IsValid)
            {
                throw new InvalidOperationException("Invalid IBKR endpoint.");
            }
        }
        if (TradingVenueIds.IsAlpaca(normalized.ProviderId))
        {
            if (string.IsNullOrWhiteSpace(normalized.ApiKey))
            {
                throw new InvalidOperationException("Alpaca requires an API key and an API secret.");
            }

            if (string.IsNullOrWhiteSpace(normalized.ApiSecret))
            {
                throw new InvalidOperationException("Alpaca requires an API key and an API secret.");
            }
        }

        // A blank key in the options is accepted as long as the configured Massive key source is
        // anything other than Missing.
        if (normalized.ProviderId == TradingVenueIds.MassiveDataFeed
            && string.IsNullOrWhiteSpace(normalized.ApiKey)
            && MassiveApiKeyResolver.GetSource(TradingConfiguration.Massive) == MassiveApiKeySources.Missing)
        {
            throw new InvalidOperationException("Massive data feed requires an API key — configure Massive:ApiKey in appsettings.json, use-secrets or set the MASSIVE_API_KEY environment variable.");
        }

        return normalized;
    }


    /// <summary>
    /// Returns null when the symbol is blank or when no session qualifies.
    /// </summary>
    public SymbolQuoteSnapshotDto? TryGetLatestQuoteSnapshot(string market, string symbol, string? accountId = null)
    {
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return null;
        }

        var trimmed = symbol.Trim();
        var feed = NormalizeVenueId(market);
        // The account id only raises a session's score. It never excludes a session.
        var accountKey = string.IsNullOrWhiteSpace(accountId) ? null : accountId.Trim();

        LiveSessionEntry? best = null;
        var bestScore = -1;
        foreach (var session in sessions.Values)
        {
            // Every status other than Stopped or Failed stays a candidate, though only Running
            // sessions earn the status bonus.
            if (session.Status is LiveSessionStatus.Stopped or LiveSessionStatus.Failed)
            {
                continue;
            }

            if (!MatchesSymbol(session, trimmed))
            {
                continue;
            }

            // A blank market matches sessions on any venue.
            if (!string.IsNullOrEmpty(feed)
                && !string.Equals(ResolveSessionVenueId(session), feed, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var sessionChart = session.ChartSession;
            var sessionBid = sessionChart.DisplayBid;
            var sessionAsk = sessionChart.DisplayAsk;
            var sessionLast = sessionChart.LastPrice;
            // Sessions with no bid, ask or last price are skipped, so a winner always has at least
            // one price to report.
            if (!sessionBid.HasValue && !sessionAsk.HasValue && !sessionLast.HasValue)
            {
                continue;
            }

            // For example, a Running session with a live two-sided quote scores 100+50+20 = 170. A
            // Running session with only a last price that matches the requested account scores
            // 100+40 = 140, so it loses.
            var score = 0;
            if (session.Status == LiveSessionStatus.Running)
            {
                score += 100;
            }

            if (sessionChart.HasLiveQuote)
            {
                score += 50;
            }

            if (sessionBid.HasValue && sessionAsk.HasValue)
            {
                score += 20;
            }

            if (accountKey is not null && MatchesSnapshotAccount(session, accountKey))
            {
                score += 40;
            }

            // Because bestScore starts at -1, the first qualifying session is always taken. Equal
            // scores go to the session started most recently.
            if (score > bestScore
                || (score == bestScore && (best is null || session.StartedAt > best.StartedAt)))
            {
                bestScore = score;
                best = session;
            }
        }

        if (best is null)
        {
            return null;
        }

        var chart = best.ChartSession;
        var bid = chart.DisplayBid;
        var ask = chart.DisplayAsk;
        var last = chart.LastPrice;
        // The spread is set only when both sides are positive and not crossed. A bid of 100.25 and
        // an ask of 100.50 give 0.25, while a bid above the ask gives null.
        decimal? spread = bid.HasValue && ask.HasValue && bid > 0m && ask > 0m && ask >= bid ? ask.Value - bid.Value : null;
        // The source label prefers the data feed id, then the broker id, and falls back to the
        // session id when both are blank.
        var feedId = string.IsNullOrWhiteSpace(best.Request.DataFeedId)
            ? best.Request.BrokerId
            : best.Request.DataFeedId;
        var source = string.IsNullOrWhiteSpace(feedId)
            ? "feed:" + best.Id
            : "feed:" + feedId;
        return new SymbolQuoteSnapshotDto
        {
            Bid = bid,
            Ask = ask,
            Last = last,
            Spread = spread,
            IsLive = chart.HasLiveQuote,
            Source = source,
            TimestampUtc = chart.LastBarTimestamp
        };
    }

    /// <summary>
    /// Compares the symbol case-insensitively against the session's ticker, historical ticker and
    /// requested symbol. The live-data and broker symbols are also checked, but only when they are
    /// not blank.
    /// </summary>
    private static bool MatchesSymbol(LiveSessionEntry session, string symbolTrimmed)
    {
        if (!string.Equals(session.Symbol.Ticker, symbolTrimmed, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(session.HistoricalSymbol.Ticker, symbolTrimmed, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(session.Request.Symbol, symbolTrimmed, StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrWhiteSpace(session.Request.LiveDataSymbol)
                || !string.Equals(session.Request.LiveDataSymbol, symbolTrimmed, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrWhiteSpace(session.Request.BrokerSymbol)
                || !string.Equals(session.Request.BrokerSymbol, symbolTrimmed, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Rithmic, CQG and the Massive feed always stream live. Interactive Brokers streams only for
    /// futures and commodities, and every other provider returns false.
    /// </summary>
    internal static bool ShouldUseLiveFeed(string dataFeedProviderId, Symbol symbol)
    {
        var normalized = TradingVenueIds.Normalize(dataFeedProviderId);
        if (normalized == TradingVenueIds.Rithmic
            || normalized == TradingVenueIds.Cqg
            || normalized == TradingVenueIds.MassiveDataFeed)
        {
            return true;
        }

        if (!TradingVenueIds.IsInteractiveBrokers(normalized))
        {
            return false;
        }

        return symbol.AssetClass is AssetClass.Future or AssetClass.Commodity;
    }
}
