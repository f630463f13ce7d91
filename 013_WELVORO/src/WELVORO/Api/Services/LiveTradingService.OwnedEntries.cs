/*
 * Builds a snapshot of the broker entry orders that make up the session's current long or short
 * position, along with the broker-side position volume, and decides whether a notification action
 * may be applied to a symbol. BuildProtectionSnapshot takes the session's engine gate, then calls
 * CollectOwnedEntries and ResolvePositionVolume. An InvalidDataException from the collection step
 * turns the whole snapshot into null. Volumes are in transport units, converted through the
 * session's quantity contract. CanApplyAction checks open broker positions first, then the
 * session's own broker symbol, then a negative local symbol id.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine;

namespace WELVORO.Api.Services
{
    public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
    {
        /// <summary>
        /// Merges filled entry orders from the engine with the session's recorded entry exposures,
        /// keyed by broker order id, and keeps the larger volume when an id appears twice. Throws
        /// InvalidDataException when no entry qualifies. Returns at most 500 entries in ascending
        /// id order.
        /// </summary>
        private static LiveBrokerOwnedEntry[] CollectOwnedEntries(LiveSessionEntry session, BacktestEngine engine, Symbol symbol, OrderDirection direction, int sign)
        {
            LiveBrokerQuantityContract contract = RequireQuantityContract(session);
            string symbolText = session.Symbol.ToString();

            // When a virtual allocation on the same side is open, fills older than its open time
            // minus two seconds are skipped. For example, an allocation opened at 12:00:05 gives a
            // cutoff of 12:00:03.
            DateTime? cutoff = null;
            VirtualAllocation? allocation = session.BrokerBackedVirtualAllocation;
            if (allocation.HasValue)
            {
                VirtualAllocation current = allocation.GetValueOrDefault();
                if (current.SignedQuantityLots != decimal.Zero && Math.Sign(current.SignedQuantityLots) == sign)
                {
                    cutoff = current.OpenedAtUtc - TimeSpan.FromSeconds(2L);
                }
            }

            var volumes = new Dictionary<long, long>();
            foreach (Order order in engine.Orders.AllOrders)
            {
                if (order.Symbol != symbol || order.Direction != direction || order.Intent != OrderIntent.Entry)
                {
                    continue;
                }

                if (order.FilledQuantity <= decimal.Zero)
                {
                    continue;
                }

                // Orders with no tracked broker order, or no positive cTrader id, cannot be
                // matched to a broker entry and are left out.
                if (!session.TrackedBrokerOrders.TryGetValue(order.Id, out TrackedOrder tracked))
                {
                    continue;
                }

                long? brokerOrderId = tracked.CTraderOrderId;
                if (!brokerOrderId.HasValue || brokerOrderId.GetValueOrDefault() <= 0L)
                {
                    continue;
                }

                if (cutoff.HasValue)
                {
                    // The fill time falls back from the last fill time, to the filled time, to the
                    // submitted time.
                    DateTime filledAt = order.LastFillTime ?? order.FilledTime ?? order.SubmittedTime;
                    if (filledAt < cutoff.Value)
                    {
                        continue;
                    }
                }

                // The native filled quantity is converted to lots first, then to transport volume
                // for the session's symbol.
                long volume = contract.ConvertLotsToTransport(contract.ConvertNativeToLots(order.FilledQuantity), symbolText);
                long orderId = brokerOrderId.Value;
                // If an id is seen with 100 and then with 250, it keeps 250.
                volumes[orderId] = volumes.TryGetValue(orderId, out long existing) ? Math.Max(existing, volume) : volume;
            }

            // Entries from EntryExposuresByOrder skip the time cutoff. They are merged by the same maximum rule, and
            // ids at or below zero or on the other side are ignored.
            foreach (var (orderId, (entrySign, entryVolume)) in session.EntryExposuresByOrder)
            {
                if (orderId <= 0L || entrySign != sign)
                {
                    continue;
                }

                volumes[orderId] = volumes.TryGetValue(orderId, out long existing) ? Math.Max(existing, entryVolume) : entryVolume;
            }

            if (volumes.Count == 0)
            {
                throw new InvalidDataException(Localization.Messages.dvu());
            }

            // Sorting ids ascending means the slice below keeps the 500 largest ids.
            LiveBrokerOwnedEntry[] entries = volumes
                .OrderBy(entry => entry.Key)
                .Select(entry => new LiveBrokerOwnedEntry(entry.Key, entry.Value))
                .ToArray();

            if (entries.Length > 500)
            {
                return entries[^500..];
            }

            return entries;
        }

        /// <summary>
        /// Returns null when the session has no quantity contract, and 0 when the position is flat
        /// or on the other side. A nonzero virtual allocation takes precedence over the engine
        /// position. Its lots are converted directly, while the engine quantity is first converted
        /// from native units to lots.
        /// </summary>
        private static long? ResolvePositionVolume(LiveSessionEntry session, BacktestEngine engine, Symbol symbol, int sign)
        {
            LiveBrokerQuantityContract contract = session.QuantityContract;
            if (contract == null)
            {
                return null;
            }

            VirtualAllocation? allocation = session.BrokerBackedVirtualAllocation;
            if (allocation.HasValue)
            {
                VirtualAllocation current = allocation.GetValueOrDefault();
                if (current.SignedQuantityLots != decimal.Zero)
                {
                    if (Math.Sign(current.SignedQuantityLots) != sign)
                    {
                        return 0L;
                    }

                    return contract.ConvertLotsToTransport(Math.Abs(current.SignedQuantityLots), session.Symbol.ToString());
                }
            }

            var position = engine.Positions.GetPosition(symbol);
            if (position.Quantity == decimal.Zero || Math.Sign(position.Quantity) != sign)
            {
                return 0L;
            }

            return contract.ConvertLotsToTransport(contract.ConvertNativeToLots(Math.Abs(position.Quantity)), session.Symbol.ToString());
        }

        /// <summary>
        /// Returns null when the session does not trade on the live broker, the client lacks
        /// owned-protection amend support, the engine is null, or no owned entries exist. The order
        /// id array follows the same order as the entries.
        /// </summary>
        private (long[] OrderIds, LiveBrokerOwnedEntry[] Entries, long? Volume)? BuildProtectionSnapshot(LiveSessionEntry session, bool isLong)
        {
            if (!TradesOnLiveBroker(session) || !LiveBrokerCapabilities.Supports<ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>>(session.BrokerClient))
            {
                return null;
            }

            // Both collection steps read engine orders and positions while the session's engine
            // gate is held.
            lock (session.EngineGate)
            {
                BacktestEngine engine = session.Engine;
                if (engine == null)
                {
                    return null;
                }

                Symbol symbol = GetEngineSymbol(session);
                int sign = isLong ? 1 : -1;
                try
                {
                    LiveBrokerOwnedEntry[] entries = CollectOwnedEntries(session, engine, symbol, isLong ? OrderDirection.Buy : OrderDirection.Sell, sign);
                    long? volume = ResolvePositionVolume(session, engine, symbol, sign);
                    return (entries.Select(entry => entry.OrderId).ToArray(), entries, volume);
                }
                catch (InvalidDataException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns true as soon as a broker position exists for the symbol. Without one, the
        /// remaining paths need owned-protection amend support. actionId only matters through
        /// MayEditProtectionOrders.
        /// </summary>
        private bool CanApplyAction(LiveSessionEntry session, long symbolId, string actionId = null)
        {
            if (!TradesOnLiveBroker(session))
            {
                return false;
            }

            if (GetSortedPositions(session).Any(position => position.SymbolId == symbolId))
            {
                return true;
            }

            if (!LiveBrokerCapabilities.Supports<ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>>(session.BrokerClient))
            {
                return false;
            }

            // On the session's own broker symbol, a nonzero signed position is enough. With no
            // position, the outcome depends on whether protection orders may be edited and are
            // evaluated as present.
            if (session.BrokerSymbolId > 0L && symbolId == session.BrokerSymbolId)
            {
                if (GetSignedPositionLots(session) != decimal.Zero)
                {
                    return true;
                }

                if (MayEditProtectionOrders(actionId) && EvaluateProtectionOrders(session, out _))
                {
                    return true;
                }
            }

            if (!MayEditProtectionOrders(actionId))
            {
                return false;
            }

            // Local ids are negative, so a non-negative id, or any open position, ends the check
            // here.
            if (symbolId >= 0L || GetSignedPositionLots(session) != decimal.Zero)
            {
                return false;
            }

            // The local id is the negated largest LocalSymbolIds key, and never above -1. Keys {3, 7} give
            // -7, and no keys give -1.
            long localSymbolId = -Math.Max(1L, session.LocalSymbolIds.Keys.DefaultIfEmpty(1L).Max());
            if (symbolId != localSymbolId)
            {
                return false;
            }

            return EvaluateProtectionOrders(session, out _);
        }
    }
}
