/*
 * Prepares and sends entry orders for live futures sessions, and also publishes session
 * notifications and works out when a futures contract rolls. BuildEntryProtection normalizes the
 * requested stop-loss and take-profit, drops any level on the wrong side of the current bid or
 * ask, and attaches the rest as absolute prices or as distances, depending on what the broker
 * supports. It then submits the entry and records the order id and any rejection. SubmitEntryOrder
 * places a manual, unprotected order while holding the session's engine gate. ResolveRollDate
 * turns the roll calendar into a UTC instant that falls inside an open Globex session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Futures;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Covers four cases: neither level set, only take-profit, only stop-loss, or both. For
    /// example, stop 95 with no target gives StopLossLabel followed by "95". The invariant culture
    /// keeps the decimal point the same in every locale.
    /// </summary>
    private static string FormatProtectionText(
        PositionProtection2 protection
    ) {
        decimal? stopLoss = protection.StopLoss;
        decimal? takeProfit = protection.TakeProfit;
        switch (stopLoss)
        {
            case null when !takeProfit.HasValue:
                return Localization.Messages.NoProtection();
            case null:
                decimal target = takeProfit.GetValueOrDefault();
                return Localization.Messages.TakeProfitLabel() + target.ToString(CultureInfo.InvariantCulture);
            case not null when !takeProfit.HasValue:
                decimal stop = stopLoss.GetValueOrDefault();
                return
                    Localization.Messages.StopLossLabel()
                    + stop.ToString(CultureInfo.InvariantCulture);
        }

        // Reached only when both levels have values, because the switch returns in every other
        // case.
        return
            Localization.Messages.StopLossLabel()
            + stopLoss.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)
            + Localization.Messages.TakeProfitJoiner()
            + takeProfit.GetValueOrDefault().ToString(CultureInfo.InvariantCulture);
    }

    private EntryProtectionResult BuildEntryProtection(
        LiveSessionEntry   session,
        EntryOrderRequest  request,
        string  contract,
        decimal referencePrice,
        decimal bid,
        decimal ask
    ) {
        // The context is passed by ref to NormalizeProtectionPrice, so any changes that helper
        // makes to the shared result or session are visible here.
        ProtectionContext context = default;
        context.Reference = referencePrice;
        context.Session = session;
        context.Result = new EntryProtectionResult {Contract = contract};

        // Stays null when no protection was requested or when every level is refused. The order is
        // then submitted with no protection attached.
        EntryProtection? protection = null;
        var requested = request.Protection;
        if (requested is not null)
        {
            context.Result.StopLoss = NormalizeProtectionPrice(requested.StopLoss, Localization.Messages.StopLossField(), ref context);
            context.Result.TakeProfit = NormalizeProtectionPrice(requested.TakeProfit, Localization.Messages.TakeProfitField(), ref context);
            PrepareEntryProtection(context.Session);

            // A session without a broker client falls back to None, so neither bracket prices nor
            // distances are supported.
            var capabilities = context.Session.BrokerClient?.EntryProtectionCapabilities
                               ?? EntryProtectionCapabilities.None;
            var supportsPrices = capabilities.SupportsMarket(BrokerEntryProtectionKind.BracketPrices);
            var supportsDistances = capabilities.SupportsMarket(BrokerEntryProtectionKind.RelativeDistances);
            // A zero or negative bid or ask counts as no quote.
            var hasQuote = bid > decimal.Zero && ask > decimal.Zero;

            // Nothing is checked when normalization left both levels empty.
            if (context.Result.StopLoss.HasValue || context.Result.TakeProfit.HasValue)
            {
                string? reason = null;
                if (!hasQuote)
                {
                    reason = Localization.Messages.MissingQuotePrefix() + contract + Localization.Messages.MissingQuoteSuffix();
                }
                else if (!supportsPrices && !supportsDistances)
                {
                    reason = GetBrokerDisplayName(context.Session) + Localization.Messages.UnsupportedProtectionSuffix();
                }
                else
                {
                    // A long stop must sit below the bid, a short stop above the ask.
                    var stopRejected = context.Result.StopLoss is { } stop &&
                                       (requested.IsLong ? stop >= bid : stop <= ask);
                    // A long target must be above the bid, and a short target below the ask. For a
                    // long entry with bid 100: a stop of 100 is refused and 99 is kept, and a
                    // target of 100 is refused and 101 is kept.
                    var targetRejected = context.Result.TakeProfit is { } target &&
                                         (requested.IsLong ? target <= bid : target >= ask);
                    // These are local copies, so a refused level is left out of what gets
                    // attached, while Result.StopLoss and Result.TakeProfit keep the normalized
                    // request.
                    var stopLoss = context.Result.StopLoss;
                    var takeProfit = context.Result.TakeProfit;

                    if (stopRejected)
                    {
                        context.Result.StopRefusal = requested.IsLong
                            ? Localization.Messages.StopRefusalLong() + FormatPrice(bid) + Localization.Messages.RefusalSuffix()
                            : Localization.Messages.StopRefusalShort() + FormatPrice(ask) + Localization.Messages.RefusalSuffix();
                        stopLoss = null;
                    }

                    if (targetRejected)
                    {
                        context.Result.TargetRefusal = requested.IsLong
                            ? Localization.Messages.TargetRefusalLong() + FormatPrice(bid) + Localization.Messages.RefusalSuffix()
                            : Localization.Messages.TargetRefusalShort() + FormatPrice(ask) + Localization.Messages.RefusalSuffix();
                        takeProfit = null;
                    }

                    // When both levels were refused, no protection is built and only the refusal
                    // texts are returned.
                    if (stopLoss.HasValue || takeProfit.HasValue)
                    {
                        // Absolute prices take precedence whenever the broker supports them, even
                        // if it also supports distances.
                        if (supportsPrices)
                        {
                            protection = EntryProtection.AbsolutePrices(stopLoss, takeProfit);
                        }
                        else
                        {
                            DistanceBox distances = default;
                            // Distances are measured from the price the entry should fill at: the
                            // ask for a buy, the bid for a sell. The tick increment is resolved at
                            // that same price.
                            distances.Reference = requested.IsLong ? ask : bid;
                            distances.Increment = GetPriceGrid(context.Session).ResolveIncrement(distances.Reference);
                            context.Result.StopDistance = ComputeProtectionDistance(stopLoss, requested.IsLong, ref distances);
                            // The target passes the opposite direction flag from the stop because
                            // it lies on the other side of the reference price.
                            context.Result.TargetDistance = ComputeProtectionDistance(takeProfit, !requested.IsLong, ref distances);
                            context.Result.Reference = distances.Reference;
                            protection = EntryProtection.FillRelativeDistances(
                                context.Result.StopDistance, context.Result.TargetDistance);
                        }

                        context.Result.AttachedStopLoss = stopLoss;
                        context.Result.AttachedTakeProfit = takeProfit;
                    }
                }

                // A reason exists only when the quote was missing or the broker supports neither
                // protection kind. If the session cannot amend after fill, it is reported as not
                // set; otherwise it is kept as AmendAfterFillReason.
                if (reason is not null)
                {
                    if (CannotAmendAfterFill(context.Session))
                    {
                        context.Result.NotSetReason = reason + Localization.Messages.NotSetJoiner() + contract
                            + Localization.Messages.NotSetSuffix();
                    }
                    else
                    {
                        context.Result.AmendAfterFillReason = reason;
                    }
                }
            }
        }

        // The sign of the native quantity sets the side: positive buys, and zero or negative
        // sells. The absolute value is converted to lots, so -3 becomes a Sell of
        // ConvertNativeToLots(3).
        Order order = SubmitSessionOrder(context.Session, GetSessionSymbol(context.Session), GetQuantityContract(context.Session).ConvertNativeToLots(Math.Abs(request.Quantity)), request.Quantity > decimal.Zero ? OrderDirection.Buy : OrderDirection.Sell, OrderIntent.Trade, null, null, Localization.Messages.EntryOrderLabel(),
            protection, null);
        context.Result.OrderId = order.Id;
        if (order.Status == OrderStatus.Rejected)
        {
            // Trailing periods are trimmed so the text can be embedded in a longer sentence.
            context.Result.Error = (order.RejectReason ?? Localization.Messages.RejectedFallback()).TrimEnd('.');
        }

        // Logged for every entry, whether the order was accepted or rejected.
        Logger.LogWarning(
            Localization.Messages.EntryProtectionLog(),
            context.Session.Id, request.Quantity, contract, order.Id, order.Status,
            context.Result.AttachedStopLoss, context.Result.AttachedTakeProfit, context.Result.Attached);
        return context.Result;
    }

    private void PublishNotification(
        LiveSessionEntry session,
        string title,
        string message,
        bool isCritical
    ) {
        string heading = isCritical
            ? title + Localization.Messages.CriticalTitleSuffix()
            : title + Localization.Messages.WarningTitleSuffix();

        Logger.LogWarning(Localization.Messages.NotificationLog(), session.Id, heading, message);
        AppendSessionEvent(
            session, heading + Localization.Messages.EventSeparator() + message);

        // The log entry and the session event are always written, but a cancelled session stops
        // here and publishes nothing.
        if (session.Cts.IsCancellationRequested)
        {
            return;
        }

        var envelope = new NotificationEnvelope
        {
            SourceKind = Localization.Messages.FuturesSourceKind(),
            SourceId = session.Id,
            Title = heading,
            Message = message,
            Symbol = session.Request.Symbol,
            SourceSessionId = session.Id,
            Market = session.BrokerVenueOptions?.ProviderId ?? session.Request.BrokerId,
            Context =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    [Localization.Messages.SessionIdKey()] = session.Id,
                    [Localization.Messages.SourceKindKey()] = Localization.Messages.FuturesSourceKind(),
                    [Localization.Messages.SeverityKey()] = isCritical
                        ? Localization.Messages.SeverityCritical()
                        : Localization.Messages.SeverityWarning(),
                    [Localization.Messages.TitleKey()] = title,
                },
        };
        FuturesEventNotificationsForTesting.Enqueue(envelope);
        // Keeps at most the 200 newest envelopes, removing the oldest first.
        while (FuturesEventNotificationsForTesting.Count > 200)
        {
            FuturesEventNotificationsForTesting.TryDequeue(out _);
        }

        if (NotificationPublisher == null)
        {
            return;
        }

        // A rejected enqueue is only logged; it is not retried.
        if (!NotificationPublisher.TryEnqueue(envelope))
        {
            Logger.LogWarning(Localization.Messages.NotificationRejectedLog(), title, session.Id);
        }
    }

    internal Order SubmitEntryOrder(
        string          sessionId,
        OrderDirection  direction,
        decimal         lots,
        decimal?        limitPrice
    ) {
        var session = sessions[sessionId];
        object gate = session.EngineGate;
        bool lockTaken = false;
        try
        {
            // The lockTaken flag makes sure the finally block exits the monitor only if Enter
            // actually acquired it.
            System.Threading.Monitor.Enter(gate, ref lockTaken);
            Symbol  symbol   = GetSessionSymbol(session);
            // Lots are converted to native units here, which is the reverse of the conversion in
            // BuildEntryProtection.
            decimal quantity = GetQuantityContract(session).ConvertLotsToNative(lots);
            // The engine's simulated time is used when an engine exists; otherwise the current UTC
            // time is used.
            var time = session.Engine?.CurrentTime ?? DateTime.UtcNow;
            // A limit price selects a limit order, and its absence selects a market order. Both
            // are marked as explicitly unprotected.
            Order? order = limitPrice is { } price
                ? Order.
                    Limit(symbol, quantity, direction, price, time, intent: OrderIntent.Trade, protection: EntryProtection.ExplicitlyUnprotected())
                : Order.
                    Market(symbol, quantity, direction, time, intent: OrderIntent.Trade, protection: EntryProtection.ExplicitlyUnprotected());
            // The with expression gives a copy of the order carrying the manual-entry tag, and
            // that copy is what gets submitted.
            return session.Engine.Orders.SubmitOrder(order with {Tag = Localization.Messages.ManualEntryTag()});
        }
        finally
        {
            if (lockTaken)
            {
                System.Threading.Monitor.Exit(gate);
            }
        }
    }

    private DateTime? ResolveRollDate(
        MarketContext  market,
        string symbol,
         DateTime? notBefore
    ) {
        try
        {
            // Today's date in Chicago, taken from ContinuousFuturesClock, is used to resolve the
            // year and month in the symbol.
            DateOnly today =
                DateOnly.FromDateTime(
                    CmeGlobexSession.ToChicago(ContinuousFuturesClock.Invoke()));
            if (!FuturesSymbology.TryParse(symbol, today, out var parts))
            {
                return null;
            }

            // Asks for a single calendar entry, starting from the parsed contract's year and
            // month.
            IReadOnlyList<FuturesRollCalendarEntry> calendar = FuturesRollRules.BuildCalendar(
                market.Product, parts.Value.Year,
                parts.Value.Month,
                1,
                market.GetContractDates,
                market.DaysOverride,
                GetRollCalendarOptions(market));

            if (calendar.Count == 0)
            {
                return null;
            }

            // If the first entry is for a different contract month, the roll cannot be trusted and
            // null is returned.
            if (calendar[0].ContractMonth != parts.Value.ContractMonth)
            {
                return null;
            }

            TimeOnly rollTime = GetRollTimeOfDay(market.Product);
            DateOnly rollDate = calendar[0].RollTradingDate;
            // A roll time at or after session open belongs to the trading day that starts the
            // previous evening, so the date moves back one day. For example, with an open of 17:00
            // and a roll time of 18:00, a roll trading date of the 15th becomes the 14th at 18:00
            // local time.
            DateOnly localDate = rollTime.ToTimeSpan() >= CmeGlobexSession.SessionOpenLocal
                ? rollDate.AddDays(-1)
                : rollDate;
            DateTime local = localDate.ToDateTime(rollTime, DateTimeKind.Unspecified);

            // Steps forward by hours past a daylight-saving gap, where the local time does not
            // exist and could not be converted.
            while (CmeGlobexSession.ChicagoTimeZone.IsInvalidTime(local))
            {
                local = local.AddHours(1);
            }

            DateTime rollAt = TimeZoneInfo.ConvertTimeToUtc(local,
                CmeGlobexSession.ChicagoTimeZone);
            // The roll is never placed earlier than notBefore.
            if (notBefore is { } floor && floor > rollAt)
            {
                rollAt = floor;
            }

            // Moves forward one minute at a time while Globex is closed, for up to 10080 steps
            // (one week). If the market is still closed after that, the last instant tried is
            // returned anyway.
            for (var attempt = 0;
                 attempt < 10080 && CmeGlobexSession.GetClosureReason(symbol, rollAt) != null;
                 attempt++)
            {
                rollAt = rollAt.AddMinutes(1);
            }

            return rollAt;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException)
        {
            // Only argument, invalid-operation and IO exceptions are caught here, turning into a
            // debug log and a null result; any other exception propagates.
            Logger.LogDebug(ex,
                Localization.Messages.RollDateFailedLog(), symbol);
            return null;
        }
    }
}
