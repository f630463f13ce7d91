using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using Analytics.Series;
using App.Conversion;
using Microsoft.Extensions.Logging;
using Validation;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService
{
    /// <summary>Reads the first positive decimal among the accepted quantity parameter names.</summary>
    /// <param name="parameters">Optional parameters from the tool call.</param>
    /// <param name="target">Resolved positive value.</param>
    /// <returns><see langword="true"/> when a positive value was found.</returns>
    private static bool TryParseRequestParameters(IReadOnlyDictionary<string, object>? parameters, out decimal target)
    {
        if (parameters is null)
        {
            target = 0m;
            return false;
        }

        // Order sets priority, and the first key holding a positive convertible value wins. Zero,
        // negative or unconvertible values fall through to the next key.
        string[] keys = ["size", "quantity", "qty", "lots"];
        for (int i = 0; i < keys.Length; i++)
        {
            string key = keys[i];
            // A missing key is passed on as null, so every key goes through the same conversion
            // check.
            if (!parameters.TryGetValue(key, out var value))
            {
                value = null;
            }

            if (TryConvertToDecimal(value, out target) && target > 0m)
            {
                return true;
            }
        }

        // A failed or non-positive attempt may have written target, so it is reset before
        // reporting failure.
        target = 0m;
        return false;
    }

    /// <summary>Submits a limit, stop, or stop-limit order.</summary>
    /// <param name="session">Active session.</param>
    /// <param name="quantityLots">Quantity from algorithm signal context, in display lots.</param>
    /// <param name="direction">Order direction.</param>
    /// <param name="isLimit">Submits a limit order at <paramref name="protectiveTarget"/>.</param>
    /// <param name="protectiveTarget">Limit or stop trigger price in quote currency.</param>
    /// <param name="timeInForce">Optional venue TIF such as <c>DAY</c> or <c>GTC</c>.</param>
    /// <param name="limitPrice">Optional fixed limit price for stop-limit.</param>
    /// <param name="tag">Optional inspectable order tag.</param>
    /// <param name="protection">Optional entry protection.</param>
    /// <returns>Accepted order record.</returns>
    private static Order BuildOrder(
        LiveSessionEntry session,
        decimal quantityLots,
        OrderDirection direction,
        bool isLimit,
        decimal protectiveTarget,
        string? timeInForce = null,
        decimal? limitPrice = null,
        string? tag = null,
        EntryProtection? protection = null)
    {
        Symbol symbol = GetSymbol(session);
        // The sign is dropped because the side travels in direction. Lots are converted to the
        // venue's native units here.
        decimal quantity = GetQuantityContract(session).ConvertLotsToNative(Math.Abs(quantityLots));
        // The engine clock is used when present so order times follow engine time.
        DateTime now = session.Engine?.CurrentTime ?? DateTime.UtcNow;
        // A limit order takes precedence and ignores limitPrice. A stop-limit is built only when a
        // limit price is given for a non-limit order, and otherwise the order is a plain stop.
        Order template = (isLimit, limitPrice) switch
        {
            (true, _) => Order.Limit(symbol, quantity, direction, protectiveTarget, now, protection: protection),
            (false, { } limit) => Order.StopLimit(symbol, quantity, direction, protectiveTarget, limit, now, protection: protection),
            _ => Order.Stop(symbol, quantity, direction, protectiveTarget, now, protection: protection),
        };
        // An order without a tag is marked as attached, and a null time in force is passed through
        // unchanged.
        return session.Engine.Orders.SubmitOrder(template with
        {
            Tag = tag ?? TradeTags.Attached,
            TimeInForce = timeInForce
        });
    }

    /// <summary>Builds notification source metadata from a running session.</summary>
    /// <param name="session">Session providing algorithm metadata and portfolio hierarchy.</param>
    /// <returns>Source metadata for obstacle grouping and chart indicators.</returns>
    private LiveAlertSourceInfo BuildAlertSourceInfo(LiveSessionEntry session)
    {
        string? description = null;
        // A failing description read is logged and leaves the description null, so the alert is
        // still built.
        try
        {
            description = (session.Algorithm as ILiveAlertSource)?.AlertDescription;
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Could not read algorithm alert description for session {SessionId}", session.Id);
        }

        string? portfolioId = session.PortfolioId;
        string? portfolioName = portfolioId is not null && portfolioRuns.TryGetValue(portfolioId, out var portfolio)
            ? portfolio.Name
            : null;

        List<AlgorithmIndicatorInfo>? indicators = null;
        var strategy = session.Algorithm;
        if (strategy is not null)
        {
            try
            {
                indicators = [.. BrokerSessionState.ResolveChartIndicators(strategy.ChartIndicators, session.Request.Parameters).Select(AlgorithmMetadata.ToIndicatorInfo)];
            }
            catch (Exception ex)
            {
                // An empty list records a failed read, while null means the session has no
                // algorithm.
                indicators = [];
                Logger.LogDebug(ex, "Could not read chart indicators for session {SessionId}", session.Id);
            }
        }

        IReadOnlyList<DateTime> nextBarClosesUtc = Array.Empty<DateTime>();
        // Only these exception types are swallowed and leave the list empty. Any other exception
        // propagates.
        try
        {
            nextBarClosesUtc = GetNextBarCloses(session, DateTime.UtcNow);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            Logger.LogDebug(ex, "Could not read upcoming bar close times for session {SessionId}", session.Id);
        }

        // A whitespace-only description becomes null, and any other description is trimmed.
        return new LiveAlertSourceInfo(string.IsNullOrWhiteSpace(description) ? null : description.Trim(), portfolioName)
        {
            ChartIndicators = indicators,
            NextBarClosesUtc = nextBarClosesUtc,
            EarlierSessionIds = GetEarlierSessionIds(session.Id)
        };
    }

    /// <summary>Resolves upcoming algorithm working-bar close times from the current working bar and the session calendar.</summary>
    /// <param name="session">Running live session.</param>
    /// <param name="nowUtc">Reference instant.</param>
    /// <returns>The current bar close followed by up to two session dates, or the session dates alone.</returns>
    private IReadOnlyList<DateTime> GetNextBarCloses(LiveSessionEntry session, DateTime nowUtc)
    {
        Timeframe resolution = session.Resolution;
        // Tick resolution has no bar closes to report.
        if (resolution.IsTick)
        {
            return Array.Empty<DateTime>();
        }

        LiveVenueConnectionOptions venue = ResolveLiveVenue(session);
        // The key holds every input of the calendar fetch below, so a change to any of them gets
        // its own cache entry. Keep both in step. Invariant culture keeps the key text stable
        // across locales.
        string cacheKey = string.Create(
            CultureInfo.InvariantCulture,
            $"next:{venue.ProviderId}|{venue.AccountId}|{ResolveHistoricalSource(session).ProviderId}|{session.HistoricalSymbol}|{session.Symbol.AssetClass}|{resolution}|{session.Request.EnableExtendedHours}");
        IReadOnlyList<DateTime> sessionDates = BarSchedule.GetCachedDates(
            cacheKey,
            nowUtc,
            () => _sessionCalendar.GetSessionDatesForFetch(
                sourceProviderId: venue.ProviderId,
                connectionAccountId: venue.AccountId,
                providerId: ResolveHistoricalSource(session).ProviderId,
                symbol: session.HistoricalSymbol,
                assetClass: session.Symbol.AssetClass,
                timeframe: resolution,
                includeNextSessionDate: session.Request.EnableExtendedHours,
                nowUtc: nowUtc));
        if (resolution == Timeframe.Daily)
        {
            return sessionDates;
        }

        BarPeriodAlignment workingAlignment = ResolveBarAlignment(session);

        Bar? workingBar = session.ChartSession.LiveConsolidator?.WorkingBar;
        // Without a working bar, or for weekly and monthly bars, only the session dates are
        // returned.
        if (workingBar is null
            || resolution.Unit is Timeframe.TimeframeUnit.Week or Timeframe.TimeframeUnit.Month)
        {
            return sessionDates;
        }

        DateTime currentPeriodStart = workingAlignment.GetPeriodStart(resolution, workingBar.Timestamp);
        DateTime currentBarClose = workingAlignment.GetPeriodEnd(resolution, currentPeriodStart);
        // The current close is added only while it is still ahead and earlier than the first
        // session date, so the list stays ascending. Example: now 13:45, working-bar close 14:00
        // and later session dates d0 and d1 give [14:00, d0, d1].
        if (currentBarClose > nowUtc && (sessionDates.Count == 0 || currentBarClose < sessionDates[0]))
        {
            List<DateTime> queue = [currentBarClose];
            queue.AddRange([.. sessionDates.Take(2)]);
            return queue.AsReadOnly();
        }

        return sessionDates;
    }

    /// <summary>Ensures a lot quantity lies between the venue minimum and twenty times the venue maximum.</summary>
    /// <param name="contract">Venue quantity contract.</param>
    /// <param name="quantityLots">Requested quantity in display lots.</param>
    /// <param name="symbol">Symbol shown in the error message.</param>
    /// <exception cref="ArgumentOutOfRangeException">Quantity is outside the allowed range.</exception>
    internal static void ValidateQuantity(LiveBrokerQuantityContract contract, decimal quantityLots, string symbol)
    {
        decimal nativeQuantity = contract.ConvertLotsToNative(quantityLots);
        // The upper bound is twenty times the venue maximum, and both bounds are inclusive.
        // Example: a native maximum of 100 allows up to 2000.
        decimal maximumNative = contract.MaximumQuantity * 20m;
        if (nativeQuantity >= contract.MinimumQuantity && nativeQuantity <= maximumNative)
        {
            return;
        }

        // The limits are reported in lots, converted back from the native bounds that were
        // checked.
        decimal minimumLots = contract.ConvertNativeToLots(contract.MinimumQuantity);
        decimal maximumLots = contract.ConvertNativeToLots(maximumNative);
        throw new ArgumentOutOfRangeException(
            "quantity",
            $"{quantityLots.ToString("0.########", CultureInfo.InvariantCulture)} lots for {symbol} is outside the allowed range. Minimum {minimumLots.ToString("0.########", CultureInfo.InvariantCulture)}, maximum {maximumLots.ToString("0.########", CultureInfo.InvariantCulture)} lots.");
    }

    /// <summary>Describes a quantity that is far larger than the typical or minimum quantity.</summary>
    /// <param name="quantity">Requested quantity.</param>
    /// <param name="alternateQuantity">Second requested quantity; the larger one is checked.</param>
    /// <param name="typicalQuantity">Optional typical quantity.</param>
    /// <param name="alternateTypicalQuantity">Optional second typical quantity; the larger one is used.</param>
    /// <param name="minimumQuantity">Optional minimum quantity.</param>
    /// <returns>A warning, or null when the quantity looks plausible.</returns>
    internal static string? FormatQuantityRange(
        decimal quantity,
        decimal alternateQuantity,
        decimal? typicalQuantity,
        decimal? alternateTypicalQuantity,
        decimal? minimumQuantity)
    {
        // The larger of the two requests is checked, and no warning is given when neither is
        // positive.
        decimal largest = Math.Max(quantity, alternateQuantity);
        if (largest <= 0m)
        {
            return null;
        }

        // The larger available typical quantity is used, or null when neither is given.
        decimal? reference = typicalQuantity.HasValue
            ? alternateTypicalQuantity.HasValue
                ? Math.Max(typicalQuantity.GetValueOrDefault(), alternateTypicalQuantity.GetValueOrDefault())
                : typicalQuantity.GetValueOrDefault()
            : alternateTypicalQuantity.HasValue
                ? alternateTypicalQuantity.GetValueOrDefault()
                : null;

        // A null reference makes the lifted comparison false, so the check is skipped. Example:
        // typical 10 warns above 15. This check runs before the minimum check, so at most one
        // warning is returned.
        if (reference > 0m && largest > reference.Value * 1.5m)
        {
            return "Quantity " + largest.ToString("0.##", CultureInfo.InvariantCulture)
                + " is more than 1.5 times the typical quantity "
                + reference.Value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        // Example: a minimum of 0.01 warns above 10.
        if (minimumQuantity > 0m && largest > minimumQuantity.Value * 1000m)
        {
            return "Quantity " + largest.ToString("0.##", CultureInfo.InvariantCulture)
                + " is more than 1000 times the minimum quantity "
                + minimumQuantity.Value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        return null;
    }

    /// <summary>Describes how a symbol is mapped and which of its values are missing.</summary>
    /// <param name="symbol">Symbol being described.</param>
    /// <param name="source">Mapping source.</param>
    /// <param name="code">Mapped code.</param>
    /// <param name="description">Optional mapped description.</param>
    /// <param name="firstValue">First optional value.</param>
    /// <param name="secondValue">Second optional value.</param>
    /// <param name="thirdValue">Third optional value.</param>
    /// <returns>A description, or null when all values are present.</returns>
    internal static string? BuildSymbolLabel(
        string symbol,
        string? source,
        string? code,
        string? description,
        decimal? firstValue,
        decimal? secondValue,
        decimal? thirdValue)
    {
        // A missing source or code outranks every value check.
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(code))
        {
            return "No mapping is configured for " + symbol + ".";
        }

        // Without the first value, the mapping itself is described and the other values are not
        // checked.
        if (!firstValue.HasValue)
        {
            return $"Mapped to {code} ({description ?? "no description"}).";
        }

        if (secondValue.HasValue)
        {
            // Null is returned only when all three values are present.
            return thirdValue.HasValue ? null : "Mapping for " + symbol + " lacks the third value.";
        }

        return thirdValue.HasValue
            ? "Mapping for " + symbol + " lacks the second value."
            : "Mapping for " + symbol + " lacks the second and third values.";
    }
}
