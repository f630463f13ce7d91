/*
 * Holds helpers for a live trading service. They turn loosely typed values (CLR numbers, strings
 * and JSON elements) into positive decimals or longs. They check a session's contract size and
 * spot asset class against the symbol properties before returning the multiplier. They reapply
 * trading-hours rules to the engine of each session, and merge new currency conversion routes into
 * a session's lazily created currency graph.
 */
using System.Globalization;
using System.Text.Json;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Succeeds only for strictly positive values; zero, negatives, NaN, infinities and unparseable
    /// text all reach the default branch, which resets parsed to 0 even when a string parsed to a
    /// non-positive number.
    /// </summary>
    static bool TryConvertToDecimal(object? value, out decimal parsed)
    {
        switch (value)
        {
            case decimal number when number > 0m:
                parsed = number;
                return true;
            case int number when number > 0:
                parsed = number;
                return true;
            case long number when number > 0L:
                parsed = number;
                return true;
            case float number when float.IsFinite(number) && number > 0:
                parsed = (decimal)number;
                return true;
            case double number when double.IsFinite(number) && number > 0:
                parsed = (decimal)number;
                return true;
            // NumberStyles.Float with the invariant culture accepts "1.5" and "2e3" but not "1,5"
            // or thousands separators.
            case string text when decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) && parsed > 0m:
                return true;
            case JsonElement { ValueKind: JsonValueKind.Number } element when element.TryGetDecimal(out parsed) && parsed > 0m:
                return true;
            case JsonElement { ValueKind: JsonValueKind.String } element when decimal.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) && parsed > 0m:
                return true;
            default:
                parsed = 0m;
                return false;
        }
    }

    static bool TryConvertToInt64(object? value, out long parsed)
    {
        switch (value)
        {
            // Unlike the floating and decimal cases, int and long values are accepted at any sign,
            // including zero and negatives.
            case int number:
                parsed = number;
                return true;
            case long number:
                parsed = number;
                return true;
            case float number when float.IsFinite(number) && number > 0f && number <= long.MaxValue:
                // The cast truncates toward zero, so 2.9 becomes 2.
                parsed = (long)number;
                return true;
            case double number when double.IsFinite(number) && number > 0d && number <= long.MaxValue:
                parsed = (long)number;
                return true;
            case decimal number when number > 0m && number <= long.MaxValue:
                parsed = (long)number;
                return true;
            // NumberStyles.Integer rejects fractional text, so "2.5" fails here even though the
            // number 2.5 would convert to 2.
            case string text when long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed):
                return true;
            case JsonElement { ValueKind: JsonValueKind.Number } element when element.TryGetInt64(out parsed):
                return true;
            case JsonElement { ValueKind: JsonValueKind.String } element when long.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed):
                return true;
            default:
                parsed = 0L;
                return false;
        }
    }

    /// <summary>
    /// Returns the symbol-properties contract multiplier, throwing when a spot venue gets the wrong
    /// asset class or when the request names a different contract size.
    /// </summary>
    private decimal ResolveContractSize(LiveSessionEntry session, Symbol symbol)
    {
        if (IsSpotVenue(session))
        {
            // Spot crypto venues require Crypto symbols; every other spot venue requires Forex.
            var expectedAssetClass = TradingVenueIds.IsSpotCrypto(ResolveVenueId(session))
                ? AssetClass.Crypto
                : AssetClass.Forex;
            if (symbol.AssetClass != expectedAssetClass)
            {
                throw new InvalidOperationException(
                    $"{Localization.Messages.dmj()}{ResolveVenueId(session)}{Localization.Messages.DAy()}{expectedAssetClass}{Localization.Messages.Fl()}{symbol}{Localization.Messages.dul()}{symbol.AssetClass}{Localization.Messages.Bc()}");
            }
        }

        var contractMultiplier = GetSymbolProperties(session).ContractMultiplier;
        var requestedContractSize = session.Request.ContractSize;
        // The match must be exact: with a multiplier of 100, a requested 10 throws, while an
        // absent request size returns 100.
        if (requestedContractSize.HasValue && requestedContractSize.Value != contractMultiplier)
        {
            throw new InvalidOperationException(
                $"{Localization.Messages.duM()}{contractMultiplier.ToString(Localization.Messages.Dp())}{Localization.Messages.dn()}{symbol}{Localization.Messages.Fl()}{Localization.Messages.dum()}{requestedContractSize.Value.ToString(Localization.Messages.Dp())}{Localization.Messages.Bc()}");
        }

        return contractMultiplier;
    }

    /// <summary>
    /// Reapplies trading hours enforcement to the engine of every current live session.
    /// </summary>
    public void RefreshTradingHoursEnforcement()
    {
        // Without both stores no predicates can be built, so no engine is touched.
        if (SymbolPropertiesDatabase is null || TradingHoursDefinitionStore is null)
        {
            return;
        }

        foreach (var subscription in sessions.Values)
        {
            // Sessions whose engine has not been created are skipped.
            if (subscription.Engine is not { } engine)
            {
                continue;
            }

            try
            {
                var (tradingHoursOpen, enforceTradingHours) = ResolveTradingHoursPredicates(subscription);
                if (tradingHoursOpen is not null)
                {
                    engine.Orders.SetTradingHoursOpenFunction(tradingHoursOpen);
                }

                // The open-hours function can still be applied when no enforcement predicate is
                // resolved.
                if (enforceTradingHours is null)
                {
                    continue;
                }

                engine.Orders.SetEnforceTradingHours(UsesSymbolTradingHoursCatalog(subscription), enforceTradingHours(subscription.Symbol));
            }
            catch (Exception ex)
            {
                // Failures are logged per session at debug level so that one bad session does not
                // stop the refresh of the rest.
                Logger.LogDebug(ex, "Could not refresh trading hours enforcement for live subscription {SubscriptionId}", subscription.Id);
            }
        }
    }

    private static void AddCurrencyRoutes(LiveSessionEntry session, CurrencyPathAddition? addition)
    {
        // An addition with sources but no routes is ignored entirely and is not marked committed.
        if (addition is null || addition.Routes.Count == 0)
        {
            return;
        }

        // The graph is created on first use, anchored at the session's configured start date.
        var graph = session.CurrencyGraph ??= new CurrencyGraph { StartUtc = session.LiveConfiguration.StartDate };
        graph.Sources.AddRange(addition.Sources);
        graph.Routes.AddRange(addition.Routes);

        foreach (var (source, maxAge) in addition.AcceptedAges)
        {
            // Each source's max age is written under its own Gate lock so that readers holding
            // that lock see a consistent value.
            lock (source.Gate)
            {
                source.MaxAge = maxAge;
            }
        }

        // Set only after the graph and ages are updated, so an exception part-way through leaves
        // the addition uncommitted.
        addition.Committed = true;
    }
}
