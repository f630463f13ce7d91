/*
 * Serves account, contract, history and spot-subscription queries for an in-memory simulated
 * trading venue, and resets it to its starting state. Order, deal, position and account reads run
 * under syncRoot and hand back clones, so callers never hold the venue's live objects. Spot
 * subscription changes take eventLock instead, and queued spot events are dispatched only after
 * that lock is released. A reset clears the in-memory state under syncRoot, with eventLock nested
 * inside it, and only after releasing both does it reset the store, rebuild the identity block and
 * save.
 */
using System.Collections.Concurrent;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.Simulation;

public sealed partial class SimulatedTradingVenue : IDisposable
{
    public Task<LiveBrokerQuantityContract> GetQuantityContractAsync(long symbolId, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        // An unknown symbol throws rather than yielding null; the price-contract lookup below
        // behaves the same way.
        if (!symbolStates.TryGetValue(symbolId, out var contracts))
        {
            throw new InvalidDataException($"Configured symbolId '{symbolId}' was not found in the simulator symbol catalog.");
        }

        return Task.FromResult(contracts.QuantityContract);
    }

    public Task<LiveBrokerPriceContract> GetPriceContractAsync(long symbolId, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        if (!symbolStates.TryGetValue(symbolId, out var contracts))
        {
            throw new InvalidDataException($"Configured symbolId '{symbolId}' was not found in the simulator symbol catalog.");
        }

        return Task.FromResult(contracts.PriceContract);
    }

    public Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(
        long fromTimestamp,
        long toTimestamp,
        int limit = 250,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // The list is fully built with ToList before the lock is released, so the clones reflect
        // one consistent moment; the cancellation token is not checked here.
        lock (syncRoot)
        {
            // This reads openOrders rather than ordersById, and both range ends are inclusive. The
            // newest update comes first and ties fall to the higher OrderId. A limit of 0 or -5 is
            // clamped to 1, so one order is still returned when any match.
            var orders = openOrders
                .Where(x => x.UtcLastUpdateTimestamp >= fromTimestamp && x.UtcLastUpdateTimestamp <= toTimestamp)
                .OrderByDescending(x => x.UtcLastUpdateTimestamp)
                .ThenByDescending(x => x.OrderId)
                .Take(Math.Max(1, limit))
                .Select(x => x.Clone())
                .ToList();

            return Task.FromResult<IReadOnlyList<ProtoOAOrder>>(orders);
        }
    }

    public Task<IReadOnlyList<ProtoOADeal>> GetRecentDealHistoryAsync(
        long fromTimestamp,
        long toTimestamp,
        int limit = 250,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        lock (syncRoot)
        {
            // Deals are filtered and sorted the same way, by CreateTimestamp and then DealId. With
            // limit 3 and five matching deals, only the three newest are returned.
            var deals = dealHistory
                .Where(x => x.CreateTimestamp >= fromTimestamp && x.CreateTimestamp <= toTimestamp)
                .OrderByDescending(x => x.CreateTimestamp)
                .ThenByDescending(x => x.DealId)
                .Take(Math.Max(1, limit))
                .Select(x => x.Clone())
                .ToList();

            return Task.FromResult<IReadOnlyList<ProtoOADeal>>(deals);
        }
    }

    public Task<IReadOnlyList<ProtoOADepositWithdraw>> GetCashFlowHistoryAsync(
        long fromTimestamp,
        long toTimestamp,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        // A from value equal to the to value is accepted; a negative from, or a to value earlier
        // than from, throws.
        if (fromTimestamp < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(fromTimestamp));
        }

        if (toTimestamp < fromTimestamp)
        {
            throw new ArgumentOutOfRangeException(nameof(toTimestamp));
        }

        // Any valid range yields an empty list.
        return Task.FromResult<IReadOnlyList<ProtoOADepositWithdraw>>([]);
    }

    public Task SubscribeSpotsAsync(
        IEnumerable<long> symbolIds,
        bool includeTimestamp = true,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        // Non-positive IDs are dropped and duplicates collapsed, so [5, 5, 0] subscribes to 5 only
        // once.
        foreach (var symbolId in symbolIds.Where(x => x > 0).Distinct())
        {
            SymbolSubscription subscription;
            lock (eventLock)
            {
                // A new subscription starts at the venue's current time.
                if (!symbolSubscriptions.TryGetValue(symbolId, out subscription!))
                {
                    subscription = new SymbolSubscription(GetCurrentTime());
                    symbolSubscriptions[symbolId] = subscription;
                }

                // The quote is fetched at most once per subscription, at its start time; later
                // subscribe calls reuse the stored Latest.
                if (subscription.Latest is null)
                {
                    subscription.Latest = TryGetQuote(symbolId, subscription.StartUtc);
                }

                // When TryGetQuote finds no quote, the subscription is still kept but no spot
                // event is queued.
                if (subscription.Latest.HasValue)
                {
                    pendingSpotEvents.Enqueue(CreateSpotEvent(symbolId, subscription.Latest.Value));
                }
            }

            // Dispatch runs outside eventLock, once per symbol.
            DispatchPendingSpotEvents();
        }

        return Task.CompletedTask;
    }

    public Task UnsubscribeSpotsAsync(
        IEnumerable<long> symbolIds,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        foreach (var symbolId in symbolIds.Where(x => x > 0).Distinct())
        {
            lock (eventLock)
            {
                // Removing a symbol that was never subscribed has no effect.
                symbolSubscriptions.TryRemove(symbolId, out _);
            }
        }

        return Task.CompletedTask;
    }

    public Task<ProtoOAReconcileRes> ReconcileAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        lock (syncRoot)
        {
            var response = new ProtoOAReconcileRes();
            // Sorting by ID gives the response a deterministic order.
            response.Position.AddRange(positionsById.Values.OrderBy(x => x.PositionId).Select(x => x.Clone()));
            response.Order.AddRange(ordersById.Values.OrderBy(x => x.OrderId).Select(x => x.Clone()));
            return Task.FromResult(response);
        }
    }

    public Task<ProtoOATrader> GetTraderAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        lock (syncRoot)
        {
            // The account type follows IsNettingAccount: netting maps to Netted, anything else to
            // Hedged.
            return Task.FromResult(new ProtoOATrader
            {
                CtidTraderAccountId = AccountId,
                AccountType = IsNettingAccount ? ProtoOAAccountType.Netted : ProtoOAAccountType.Hedged,
                MoneyDigits = moneyDigits,
                Balance = balance,
                BalanceVersion = balanceVersion,
                DepositAssetId = depositAssetId,
            });
        }
    }

    public Task<string> GetAccountCurrencyAsync(CancellationToken cancellationToken = default)
    {
        // ThrowIfDisposed is not called here; the method only reads configuration.
        cancellationToken.ThrowIfCancellationRequested();

        var currency = connectionOptions.Simulation.AccountCurrency;
        // A value that is only whitespace counts as missing.
        if (string.IsNullOrWhiteSpace(currency))
        {
            throw new InvalidDataException(
                $"Simulation account '{connectionOptions.AccountId}' at venue '{connectionOptions.ProviderId}' is missing account.stateStore.simulation.accountCurrency.");
        }

        return Task.FromResult(currency);
    }

    public Task ResetSimulationStateAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        lock (syncRoot)
        {
            openOrders.Clear();
            dealHistory.Clear();
            ordersById.Clear();
            positionsById.Clear();
            netPositionIdsBySymbol.Clear();
            TrackedOrderIds.Clear();
            // The ID counters restart at fixed seeds, so IDs after a reset repeat those of a fresh
            // venue.
            nextOrderId = 10000L;
            nextDealId = 20000L;
            dealCounter = 30000L;
            lastIdentityBlockStart = null;
            // Queued items are cleared, but the subscription entries themselves remain.
            foreach (var state in subscriptions.Values)
            {
                state.Queues.Clear();
            }
            balance = initialBalance;
            balanceVersion = 1L;

            // eventLock is taken while syncRoot is still held.
            lock (eventLock)
            {
                Interlocked.Exchange(ref nextPositionId, 0L);
                // Only in non-real-time mode is each symbol subscription replaced by a fresh one
                // anchored at liveAnchorTime; the set of subscribed symbols is kept.
                if (!isRealTime)
                {
                    foreach (var symbolId in symbolSubscriptions.Keys.ToArray())
                    {
                        symbolSubscriptions[symbolId] = new SymbolSubscription(liveAnchorTime);
                    }
                }
            }

            Interlocked.Exchange(ref activeSpotLoop, -1L);
        }

        // The store reset runs after both locks are released, and it is skipped when no store is
        // configured.
        stateStore?.Reset(connectionOptions);

        // The identity block is rebuilt after lastIdentityBlockStart was nulled, and SaveState
        // then runs so the saved state reflects the reset.
        InitializeIdentityBlock();
        SaveState();

        logger?.LogInformation(
            "Reset simulator state for venue '{ProviderId}', account '{AccountId}', mode '{DataSourceMode}'.",
            connectionOptions.ProviderId,
            connectionOptions.AccountId,
            connectionOptions.Simulation.Mode);

        return Task.CompletedTask;
    }
}
