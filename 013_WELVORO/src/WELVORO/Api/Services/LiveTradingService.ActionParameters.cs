/*
 * Helpers that turn a notification action's loosely typed parameter dictionary into concrete
 * session values for live trading. They map an order filter to a local order id, pick the symbol
 * an action applies to, fill price and distance defaults, and read booleans. Parameter values may
 * arrive as native values, JsonElement instances or strings, so each reader accepts several forms.
 * The populate methods change the dictionary they are given in place, while the lookups only read
 * session state.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using WELVORO.Api.Services.Notifications;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services
{
    public sealed partial class LiveTradingService : AccountFigures.IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
    {
        /// <summary>
        /// Maps a filter to a session-owned local order id. A filter with only a local id is
        /// checked directly. Otherwise the broker id, or the generic id when there is no broker id,
        /// is searched in tracked orders, then in known orders, then as an unsent order. One of
        /// these ids must be set, or the Value read below throws. On a local-id mismatch the method
        /// returns false but still sets the out value.
        /// </summary>
        private static bool TryFindLocalOrderId(LiveSessionEntry session, ActionFilterRange range, bool trustLocalId, bool allowUnsentOrder, out long localOrderId)
        {
            localOrderId = 0L;

            if (range.LocalId.HasValue && !range.BrokerId.HasValue)
            {
                long requestedLocalId = range.LocalId.Value;

                // With trustLocalId set, the requested id is accepted without asking the session.
                if (!trustLocalId && !IsSessionOrder(session, requestedLocalId, null))
                {
                    return false;
                }

                localOrderId = requestedLocalId;
                return true;
            }

            long lookupId = (range.BrokerId ?? range.GenericId).Value;

            foreach (var (trackedLocalId, tracked) in session.TrackedOrders)
            {
                // Tracked orders win over the order table, and the first matching entry decides
                // the result.
                if (tracked.CTraderOrderId != lookupId || trackedLocalId <= 0L || !IsSessionOrder(session, trackedLocalId, lookupId))
                {
                    continue;
                }

                localOrderId = trackedLocalId;
                return !range.LocalId.HasValue || range.LocalId.Value == trackedLocalId;
            }

            foreach (var order in session.Orders.Values)
            {
                if (order.BrokerOrderId != lookupId || order.LocalOrderId <= 0L || !IsManagedOrder(order))
                {
                    continue;
                }

                // An order whose local id equals its own broker id only counts if that id is
                // reserved by the session. It is also skipped when tracking links it to a
                // different positive broker id, so a local id is not mistaken for a broker id.
                if (order.LocalOrderId == lookupId)
                {
                    if (!session.ReservedLocalOrderIds.ContainsKey(lookupId))
                    {
                        continue;
                    }

                    if (session.TrackedOrders.TryGetValue(lookupId, out var tracked)
                        && tracked.CTraderOrderId.HasValue
                        && tracked.CTraderOrderId.Value > 0L
                        && tracked.CTraderOrderId.Value != lookupId)
                    {
                        continue;
                    }
                }

                localOrderId = order.LocalOrderId;
                return !range.LocalId.HasValue || range.LocalId.Value == localOrderId;
            }

            // The unsent fallback treats the lookup id as a local key. It applies only when
            // allowed and when no explicit broker id was given.
            if (!allowUnsentOrder
                || range.BrokerId.HasValue
                || !session.Orders.TryGetValue(lookupId, out var unsentOrder)
                || !IsManagedOrder(unsentOrder))
            {
                return false;
            }

            // An order that already has a positive broker id was sent, so it does not qualify
            // here.
            if (unsentOrder.BrokerOrderId.HasValue && unsentOrder.BrokerOrderId.Value > 0L)
            {
                return false;
            }

            // Orders whose Source matches this text, ignoring case, are excluded from the unsent
            // fallback.
            if (string.Equals(unsentOrder.Source, Messages.ErrorText.aaD(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            localOrderId = lookupId;
            return true;
        }

        /// <summary>
        /// Precedence: position keys first, then order keys, then the generic key tried as a
        /// position and then as an order. If nothing resolves, the session's own symbol is used.
        /// For example, a generic id that matches no position but matches an order yields that
        /// order's symbol.
        /// </summary>
        private long ResolveActionSymbolId(LiveSessionEntry session, IReadOnlyDictionary<string, object> parameters)
        {
            if (TryGetLongParameter(parameters, out long positionId, new[] { Messages.ErrorText.BpP(), Messages.ErrorText.Cvb(), Messages.ErrorText.dmL() })
                && TryGetPositionSymbolId(session, positionId, out long symbolId))
            {
                return symbolId;
            }

            if (TryGetLongParameter(parameters, out long orderId, new[] { Messages.ErrorText.bhB(), Messages.ErrorText.BpO(), Messages.ErrorText.cde() })
                && TryGetOrderSymbolId(session, orderId, out symbolId))
            {
                return symbolId;
            }

            if (TryGetLongParameter(parameters, out long anyId, new[] { Messages.ErrorText.BMm() }))
            {
                if (TryGetPositionSymbolId(session, anyId, out symbolId))
                {
                    return symbolId;
                }

                if (TryGetOrderSymbolId(session, anyId, out symbolId))
                {
                    return symbolId;
                }
            }

            return session.BrokerSymbolId;
        }

        /// <summary>
        /// Checks the session's main symbol name first. On a name match it returns false when
        /// BrokerSymbolId is not positive, without falling back to the name map.
        /// </summary>
        private static bool TryMatchSymbolId(LiveSessionEntry session, string symbol, out long symbolId)
        {
            symbolId = 0;

            if (string.IsNullOrWhiteSpace(symbol)) { return false; }

            if (string.Equals(symbol, session.Symbol.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                symbolId = session.BrokerSymbolId;

                return symbolId > 0;
            }

            // The first name that matches, ignoring case, in the map's enumeration order wins.
            foreach (var (candidateId, candidateSymbol) in session.SymbolNamesById)
            {
                if (string.Equals(candidateSymbol, symbol, StringComparison.OrdinalIgnoreCase))
                {
                    symbolId = candidateId;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Defaults are filled only from a positive last chart price, after normalizing it for the
        /// session. Keys the caller already supplied are never overwritten.
        /// </summary>
        private static void PopulatePriceParameters(LiveSessionEntry session, string action, Dictionary<string, object> parameters)
        {
            decimal? lastPrice = session.ChartSession.LastPrice;

            if (lastPrice == null || lastPrice.Value <= 0m)
            {
                return;
            }

            decimal price = NormalizePrice(session, lastPrice.Value);

            if (!parameters.ContainsKey(Messages.ErrorText.ajf()) && AcceptsLimitPrice(action))
            {
                parameters[Messages.ErrorText.ajf()] = price;
            }

            // A limit price filled just above also blocks the entry price, so at most one of the
            // two defaults is added.
            if (parameters.ContainsKey(Messages.ErrorText.cdD())
                || parameters.ContainsKey(Messages.ErrorText.BEM())
                || parameters.ContainsKey(Messages.ErrorText.ajf())
                || !AcceptsEntryPrice(action))
            {
                return;
            }

            parameters[Messages.ErrorText.BEM()] = price;
        }

        /// <summary>
        /// A shared distance is stored as a decimal and copied into the stop and target keys the
        /// action accepts. It overwrites any stop or target value given explicitly. Afterwards the
        /// stop and target keys are rewritten in their parsed decimal form.
        /// </summary>
        private static void PopulateDecimalParameters(string action, Dictionary<string, object> parameters)
        {
            if (TryGetDecimalParameter(parameters, out decimal distance, new[] { Messages.ErrorText.Ob() }))
            {
                parameters[Messages.ErrorText.Ob()] = distance;

                if (AcceptsStopDistance(action))
                {
                    parameters[Messages.ErrorText.cdQ()] = distance;
                }

                if (AcceptsTargetDistance(action))
                {
                    parameters[Messages.ErrorText.duj()] = distance;
                }
            }

            if (TryGetDecimalParameter(parameters, out decimal stopDistance, new[] { Messages.ErrorText.cdQ() }))
            {
                parameters[Messages.ErrorText.cdQ()] = stopDistance;
            }

            if (TryGetDecimalParameter(parameters, out decimal targetDistance, new[] { Messages.ErrorText.duj() }))
            {
                parameters[Messages.ErrorText.duj()] = targetDistance;
            }
        }

        /// <summary>
        /// The first key whose value parses wins. A key that is present but unparsable does not
        /// stop the search; it moves on to the next key. Accepts a bool, a JSON true or false, or a
        /// string that bool.TryParse accepts.
        /// </summary>
        private static bool TryGetBoolParameter(IReadOnlyDictionary<string, object> parameters, out bool value, params string[] keys)
        {
            foreach (var key in keys)
            {
                if (parameters.TryGetValue(key, out var raw) == false)
                {
                    continue;
                }

                if (raw is bool flag)
                {
                    value = flag;
                    return true;
                }

                switch (raw)
                {
                    case JsonElement element when element.ValueKind == JsonValueKind.True:
                        value = true;
                        return true;
                    case JsonElement element when element.ValueKind == JsonValueKind.False:
                        value = false;
                        return true;
                    case string text when bool.TryParse(text, out var parsed):
                        value = parsed;
                        return true;
                }
            }

            // With no usable key, the method reports false and the value defaults to false.
            value = false;
            return false;
        }
    }
}
