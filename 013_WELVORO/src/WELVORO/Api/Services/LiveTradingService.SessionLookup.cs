/*
 * Provides session-lookup helpers for the live trading service. FindMatchingSession gathers
 * working order volume from Interactive Brokers sessions and the broker's protection orders, and
 * uses it to pick a session for a given quantity. BuildReleaseAction gives a deferred release
 * delegate only when a local session is the sole holder of its symbol and has a nonzero virtual
 * allocation. The remaining helpers build a borrow text from the Alpaca instrument catalog,
 * publish session notifications, and resolve connection settings either from stored connections or
 * from a running session. Shared state includes the `sessions` and `sharedBrokerStates`
 * dictionaries and each session's `EngineGate` lock.
 */
using System.Collections.Concurrent;
using WELVORO.Alpaca;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Binance;
using WELVORO.CTrader;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine;
using WELVORO.Massive;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Returns the session owning the first counted order, or else the first eligible session, but
    /// only when IsQuantityCovered accepts the gathered orders; otherwise it returns null. Broker
    /// order ids go into one set, so an order seen both in an engine and among protection orders
    /// counts once.
    /// </summary>
    private LiveSessionEntry? FindMatchingSession(IEnumerable<LiveSessionEntry> candidates, decimal quantity)
    {
        var workingOrders = new List<(bool IsBuy, decimal Lots)>();
        LiveSessionEntry? firstSession = null;
        LiveSessionEntry? owningSession = null;
        var seenOrderIds = new HashSet<long>();

        foreach (var session in candidates)
        {
            // The provider id from venue options wins, and the request's broker id is the
            // fallback.
            if (!TradingVenueIds.IsInteractiveBrokers(session.BrokerVenueOptions?.ProviderId ?? session.Request.BrokerId))
            {
                continue;
            }

            if (IsSessionStopping(session))
            {
                continue;
            }

            var contract = session.QuantityContract;
            if (contract is null)
            {
                continue;
            }

            // The first session is recorded before the engine check, so a session with a contract
            // but no engine can still be the fallback and the source of protection orders.
            if (firstSession is null)
            {
                firstSession = session;
            }

            var engine = session.Engine;
            if (engine is null)
            {
                continue;
            }

            // When the gate can't be taken within 50 ms, that session is returned at once, with no
            // coverage check.
            if (!Monitor.TryEnter(session.EngineGate, TimeSpan.FromMilliseconds(50)))
            {
                return session;
            }

            try
            {
                // Only non-market orders that are tracked and carry a positive broker order id
                // count; their remaining native quantity is converted to lots.
                foreach (var order in engine.Orders.PendingOrders)
                {
                    if (order.Type == OrderType.Market)
                    {
                        continue;
                    }

                    if (!session.TrackedOrders.TryGetValue(order.Id, out var tracked))
                    {
                        continue;
                    }

                    var brokerOrderId = tracked.CTraderOrderId;
                    if (!brokerOrderId.HasValue || brokerOrderId.GetValueOrDefault() <= 0)
                    {
                        continue;
                    }

                    if (!seenOrderIds.Add(brokerOrderId.Value))
                    {
                        continue;
                    }

                    var lots = contract.ConvertNativeToLots(order.RemainingQuantity);
                    if (lots <= 0)
                    {
                        continue;
                    }

                    workingOrders.Add((order.Direction == OrderDirection.Buy, lots));
                    if (owningSession is null)
                    {
                        owningSession = session;
                    }
                }
            }
            finally
            {
                // Runs on every exit from the try block, so the engine gate is always released.
                Monitor.Exit(session.EngineGate);
            }
        }

        // Protection orders are read only through the first session's broker client, for its
        // symbol id, and only when that client exposes the protection-order capability.
        if (firstSession is not null
            && firstSession.BrokerSymbolId > 0
            && firstSession.QuantityContract is { } firstContract
            && LiveBrokerCapabilities.TryGet<ILiveBrokerProtectionOrderSource>(firstSession.BrokerClient, out var protectionSource))
        {
            // Any exception from the protection source is swallowed, so coverage is judged on the
            // engine orders gathered so far.
            try
            {
                foreach (var protectionOrder in protectionSource.GetWorkingProtectionOrders(firstSession.BrokerSymbolId))
                {
                    if (protectionOrder.OrderId <= 0 || protectionOrder.Volume <= 0)
                    {
                        continue;
                    }

                    if (!seenOrderIds.Add(protectionOrder.OrderId))
                    {
                        continue;
                    }

                    // Protection volumes are in transport units, unlike engine quantities, so they
                    // use the transport conversion.
                    var lots = firstContract.ConvertTransportToLots(protectionOrder.Volume);
                    if (lots <= 0)
                    {
                        continue;
                    }

                    workingOrders.Add((protectionOrder.IsBuy, lots));
                    if (owningSession is null)
                    {
                        owningSession = firstSession;
                    }
                }
            }
            catch
            {
            }
        }

        // An empty order list is passed through as well; IsQuantityCovered alone decides.
        if (!IsQuantityCovered(quantity, workingOrders))
        {
            return null;
        }

        return owningSession ?? firstSession;
    }

    /// <summary>
    /// The closure captures the session, the service, the shared broker state and the allocation,
    /// so the returned Release delegate works with the values checked here. The method returns null
    /// for a remote session, a blank shared key, an unknown shared state, another holder of the
    /// same symbol, or a missing or zero allocation.
    /// </summary>
    private Action? BuildReleaseAction(LiveSessionEntry session)
    {
        var closure = new SessionClosure();
        closure.Session = session;
        closure.Service = this;

        if (closure.Session.IsRemote)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(closure.Session.SharedBrokerKey))
        {
            return null;
        }

        // The shared state is written straight into the closure field, where Release and
        // IsOtherHolder read it.
        if (!sharedBrokerStates.TryGetValue(closure.Session.SharedBrokerKey, out closure.SharedState))
        {
            return null;
        }

        // If any other session on the same shared broker holds this symbol, no release is offered.
        if (GetSessionsForSymbol(closure.SharedState, closure.Session.BrokerSymbolId).Any(closure.IsOtherHolder))
        {
            return null;
        }

        var allocation = closure.Session.BrokerBackedVirtualAllocation;
        if (!allocation.HasValue)
        {
            return null;
        }

        closure.Allocation = allocation.GetValueOrDefault();
        // A signed quantity of 0 lots leaves nothing to release, whereas values like 2 or −2 both
        // proceed.
        if (closure.Allocation.SignedQuantityLots == 0)
        {
            return null;
        }

        return closure.Release;
    }

    /// <summary>
    /// Yields null for non-Alpaca sessions, for tickers missing from the catalog, and on any error.
    /// The catalog is read from the data folder on every call. The text is prefix plus ticker plus
    /// one of three suffixes: not shortable, easy to borrow, or hard to borrow.
    /// </summary>
    private string? GetAlpacaBorrowKey(LiveSessionEntry session)
    {
        if (!TradingVenueIds.IsAlpaca(ResolveProviderId(session)))
        {
            return null;
        }

        try
        {
            var query = new ListingQuery();
            query.Ticker = session.Symbol.Ticker;
            var listing = AlpacaInstrumentCatalog.Read(TradingConfiguration.DataFolder).FirstOrDefault(query.Matches);
            if (listing is null)
            {
                return null;
            }

            if (!listing.Shortable)
            {
                return Localization.Messages.dKc() + query.Ticker + Localization.Messages.dKE();
            }

            return listing.EasyToBorrow
                ? Localization.Messages.dKc() + query.Ticker + Localization.Messages.dKd()
                : Localization.Messages.dKc() + query.Ticker + Localization.Messages.dKD();
        }
        catch (Exception ex)
        {
            // Failures are logged only at debug level, and the caller just gets null.
            Logger.LogDebug(ex, Localization.Messages.dKe(), session.Symbol);
            return null;
        }
    }

    /// <summary>
    /// Does nothing when no publisher is set. A rejected enqueue is logged as a warning and not
    /// retried.
    /// </summary>
    private void PublishNotification(LiveSessionEntry session, string title, string message, string eventType)
    {
        if (NotificationPublisher is null)
        {
            return;
        }

        var sourceId = !string.IsNullOrWhiteSpace(session.Request.Algorithm)
            ? session.Request.Algorithm
            : Localization.Messages.ByA();

        // Keys compare case-insensitively. A null data resolution becomes empty in the context,
        // while the envelope's Timeframe keeps null.
        var context = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [Localization.Messages.aal()] = session.Id,
            [Localization.Messages.bBf()] = Localization.Messages.Cs(),
            [Localization.Messages.BDf()] = session.Id,
            [Localization.Messages.Cs()] = sourceId,
            [Localization.Messages.JL()] = session.Request.Symbol,
            [Localization.Messages.api()] = session.Request.DataResolution ?? string.Empty,
            [Localization.Messages.dKj()] = Localization.Messages.dKK(),
            [Localization.Messages.dKk()] = eventType
        };

        // The instance key is added only when present.
        if (!string.IsNullOrWhiteSpace(session.Request.InstanceKey))
        {
            context[Localization.Messages.aDJ()] = session.Request.InstanceKey;
        }

        var envelope = new NotificationEnvelope
        {
            SourceKind = Localization.Messages.Cs(),
            SourceId = sourceId,
            Title = title,
            Message = message,
            Symbol = session.Request.Symbol,
            Timeframe = session.Request.DataResolution,
            SourceSessionId = session.Id,
            Market = session.BrokerVenueOptions?.ProviderId ?? session.Request.BrokerId,
            Context = context
        };

        if (!NotificationPublisher.TryEnqueue(envelope))
        {
            Logger.LogWarning(Localization.Messages.dKL(), eventType, session.Id);
        }
    }

    /// <summary>
    /// For Alpaca, or the other provider id checked here, stored connections come first. A key
    /// equal to connectionKey (ignoring case) matches at once. Other entries match only when
    /// matchProfile is set and both the demo flag and the profile id agree. The first match wins.
    /// </summary>
    private (string, ProfileSettings?) FindVenueConnection(string connectionKey, string providerId, string profileId, bool isDemo, bool matchProfile)
    {
        var search = new ConnectionSearch();
        search.Service = this;
        search.ConnectionKey = connectionKey;

        if (TradingVenueIds.IsAlpaca(providerId) || providerId == Localization.Messages.fd())
        {
            foreach (var connection in GetStoredConnections(providerId))
            {
                if (!string.Equals(connection.Item1, search.ConnectionKey, StringComparison.OrdinalIgnoreCase))
                {
                    if (!matchProfile)
                    {
                        continue;
                    }

                    if (connection.Item2.IsDemo != isDemo)
                    {
                        continue;
                    }

                    if (!string.Equals(connection.Item2.ProfileId, profileId, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }

                // One stored options object fills all three profile slots.
                return (connection.Item1, new ProfileSettings(connection.Item2, connection.Item2, connection.Item2));
            }
        }

        // Also reached for those providers when no stored connection matched. The given key is
        // returned with settings taken from the first matching session, or with null settings when
        // no session matches.
        var session = sessions.Values.FirstOrDefault(search.MatchesSession);
        return (search.ConnectionKey, session is null
            ? null
            : new ProfileSettings(
                LiveSettingsStore.ToConnectionOptions(GetBrokerSettings(session)),
                LiveSettingsStore.ToConnectionOptions(GetDataSettings(session)),
                LiveSettingsStore.ToConnectionOptions(GetHistorySettings(session))));
    }
}
