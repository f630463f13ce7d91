/*
 * Tracks per-symbol order-flow subscriptions on the simulated venue for depth, market-by-order and
 * trade prints, using reference counts kept in per-symbol state objects. A state object is created
 * on first use, and only for symbols that calendar2 can map to an order-flow engine. Subscribe
 * calls raise a count and widen the requested limits under syncRoot. Unsubscribe calls lower the
 * count and reset that stream's data once it reaches zero or less. Snapshot queries and the
 * session-day loader read the same subscriptions map under the same lock.
 */
using WELVORO.Core.MarketData;
using App.Memory;

namespace WELVORO.Simulation;

/// <summary>
/// Deterministic in-process venue exposing the same per-symbol subscription shape as the live adapters.
/// </summary>
public sealed partial class SimulatedTradingVenue : IDisposable
{
	/// <summary>
	/// Handlers are added and removed with a compare-and-swap loop, so concurrent changes are not
	/// lost; the loop retries whenever another thread replaced the delegate between the read and
	/// the swap.
	/// </summary>
	public event EventHandler<TradePrintBatch> TradePrintsReceived
	{
		add
		{
			EventHandler<TradePrintBatch> j = tradePrintBatch;
			EventHandler<TradePrintBatch> k;
			EventHandler<TradePrintBatch> l;
			do
			{
				k = j;
				l = (EventHandler<TradePrintBatch>)Delegate.Combine(k, value);
				j = Interlocked.CompareExchange(ref tradePrintBatch, l, k);
			} while (!ReferenceEquals(j, k));
		}

		remove
		{
			EventHandler<TradePrintBatch> j = tradePrintBatch;
			EventHandler<TradePrintBatch> k;
			EventHandler<TradePrintBatch> l;
			do
			{
				k = j;
				l = (EventHandler<TradePrintBatch>)Delegate.Remove(k, value);
				j = Interlocked.CompareExchange(ref tradePrintBatch, l, k);
			} while (!ReferenceEquals(j, k));
		}
	}

	public bool UsesWallClock => this.isRealTime;

	/// <summary>
	/// IsOrderFlowSymbol checks engine availability only, while this property also requires
	/// orderFlowEnabled.
	/// </summary>
	public bool SupportsOrderFlowStreams => calendar2 is not null && this.orderFlowEnabled;

	public bool IsOrderFlowSymbol(long symbolId)
	{
		SimulatedSymbol symbol;
		// Checks whether an engine exists without creating or storing any subscription state.
		return calendar2 is not null && this.symbolStates.TryGetValue(symbolId, out symbol) && calendar2.TryGetEngine(symbol, out _);
	}

	public Task SubscribeDepthAsync(long symbolId, int maxLevels, CancellationToken cancellationToken = default)
	{
		this.ThrowIfDisposed();
		cancellationToken.ThrowIfCancellationRequested();
		lock (this.syncRoot)
		{
			// Creates the symbol's state if needed, or throws NotSupportedException when the
			// symbol has no order-flow engine.
			AccountState state = this.GetStateOrThrow(symbolId, Localization.StringTable.StringAt144());
			state.DepthRefs += 1;
			// Depth levels are clamped to 1..60 and only grow across subscribers: with 10 stored,
			// a request for 100 stores 60 and a request for 5 leaves 10.
			state.DepthLevels = Math.Max(state.DepthLevels, Math.Clamp(maxLevels, 1, 60));
			state.DepthDirty = true;
		}

		return Task.CompletedTask;
	}

	public Task UnsubscribeDepthAsync(long symbolId, CancellationToken cancellationToken = default)
	{
		// Does not check disposal or cancellation, and an unknown symbol is a no-op.
		lock (this.syncRoot)
		{
			if (!this.subscriptions.TryGetValue(symbolId, out var value))
			{
				return Task.CompletedTask;
			}

			value.DepthRefs--;
			// Testing for <= 0 also resets the levels if the count has gone below zero.
			if (value.DepthRefs <= 0)
			{
				// LastDepth is left in place, so GetDepthSnapshot can still return the last book
				// after the final unsubscribe.
				value.DepthLevels = 0;
			}
		}

		return Task.CompletedTask;
	}

	public DepthSnapshot? GetDepthSnapshot(long symbolId)
	{
		lock (this.syncRoot)
        {
			// Returns null for a symbol that never got state; otherwise returns the stored
			// snapshot, which may itself be null.
			if (!this.subscriptions.TryGetValue(symbolId, out var value))
            {
                return null;
            }

            return value.LastDepth;
        }
    }

	public Task SubscribeMarketByOrderAsync(long symbolId, int maxLevels, int maxOrdersPerLevel, CancellationToken cancellationToken = default)
	{
		this.ThrowIfDisposed();
		cancellationToken.ThrowIfCancellationRequested();
		lock (this.syncRoot)
		{
			AccountState state = this.GetStateOrThrow(symbolId, Localization.StringTable.StringAt145());
			state.MboRefs += 1;
			state.MboLevels = Math.Max(state.MboLevels, Math.Clamp(maxLevels, 1, 60));
			// Orders per level have a floor of 1 but no upper clamp, unlike the level count.
			state.MboOrders = Math.Max(state.MboOrders, Math.Max(1, maxOrdersPerLevel));
		}

		return Task.CompletedTask;
	}

	public Task UnsubscribeMarketByOrderAsync(long symbolId, CancellationToken cancellationToken = default)
	{
		AccountState state;
		lock (this.syncRoot)
		{
			if (!this.subscriptions.TryGetValue(symbolId, out state))
			{
				return Task.CompletedTask;
			}

			state.MboRefs--;
			// When the last subscriber leaves, the MBO book and its seeded flag are cleared, so a
			// later subscriber starts from an empty book.
			if (state.MboRefs <= 0)
			{
				state.MboLevels = 0;
				state.MboOrders = 0;
				state.MboSeeded = false;
				state.Mbo.Reset();
			}
		}

		return Task.CompletedTask;
	}

	public Task SubscribeTradePrintsAsync(long symbolId, CancellationToken cancellationToken = default)
	{
		this.ThrowIfDisposed();
		cancellationToken.ThrowIfCancellationRequested();
		lock (this.syncRoot)
		{
			// Trade prints carry no limits, only a reference count.
			this.GetStateOrThrow(symbolId, Localization.StringTable.StringAt146()).PrintRefs++;
		}

		return Task.CompletedTask;
    }

    public Task UnsubscribeTradePrintsAsync(long symbolId, CancellationToken cancellationToken = default)
    {
        AccountState state;
        lock (this.syncRoot)
        {
            if (!this.subscriptions.TryGetValue(symbolId, out state))
            {
                return Task.CompletedTask;
            }

            state.PrintRefs--;
            if (state.PrintRefs <= 0)
            {
                // Buffered prints are dropped once nobody is subscribed, so they do not pile up.
                state.PendingPrints.Clear();
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Diagnostic view of the simulation engine's passive queue positions.
    /// </summary>
    public IReadOnlyList<SimulationOrderQueuePosition> GetOrderQueuePositions(long? symbolId = null)
    {
        lock (this.syncRoot)
        {
            // A new list is built on each call, so callers get a copy that later updates do not
            // change.
            List<SimulationOrderQueuePosition> positions = [];
            foreach (AccountState item in this.subscriptions.Values)
            {
                if (symbolId is not null && item.SymbolId != symbolId.Value)
                {
                    continue;
                }

                this.CollectQueuePositions(item, positions);
            }

            return positions;
        }
    }

    bool HasActiveSubscriptions()
    {
        foreach (AccountState item in this.subscriptions.Values)
        {
            // Returns true as soon as any symbol has a positive count for any of the three
            // streams.
            if (item.PrintRefs > 0 || item.DepthRefs > 0 || item.MboRefs > 0)
            {
                return true;
            }
        }

        return false;
    }

    AccountState GetStateOrThrow(long symbolId, string operation)
    {
        if (!this.TryGetOrCreateState(symbolId, out var state))
        {
            // The message is assembled from string-table fragments around the operation name and
            // symbol id.
            throw new NotSupportedException(Localization.StringTable.StringAt147() + operation + Localization.StringTable.StringAt148() + Localization.StringTable.StringAt38() + Localization.StringTable.StringAt149() + symbolId + Localization.StringTable.StringAt150());
        }

        return state;
    }

    bool TryGetOrCreateState(long symbolId, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out AccountState state)
    {
        // A state object is created at most once per symbol and then reused from the map. On
        // failure the map is unchanged and state is null.
        if (!this.subscriptions.TryGetValue(symbolId, out state))
        {
            if (calendar2 is null || !this.symbolStates.TryGetValue(symbolId, out SimulatedSymbol symbol) || !calendar2.TryGetEngine(symbol, out SimulationOrderFlowEngine orderFlowEngine))
            {
                state = null;
                return false;
            }

            state = new AccountState(symbolId, symbol, orderFlowEngine);
            this.subscriptions[symbolId] = state;
        }

        return true;
    }

    void ApplySessionDay(DateTime j)
    {
        if (calendar2 is null)
        {
            return;
        }

        // Timestamps that fall outside every session date are ignored.
        DateOnly? i = SimulationOrderFlowEngine.SessionDateContaining(j);
        if (!i.HasValue)
        {
            return;
        }

        // Snapshot the engine list under the lock, then load days outside it.
        List<SimulationOrderFlowEngine> list = [];
        lock (this.syncRoot)
        {
            // TryGetOrCreateState creates state for every collected symbol that has an engine,
            // even if it has no subscriptions.
            foreach (long item in this.CollectSymbolIds())
            {
                if (this.TryGetOrCreateState(item, out AccountState state))
                {
                    list.Add(state.Engine);
                }
            }
        }

        // Engines are copied out under the lock and then asked for the day outside it, so day
        // loading does not hold syncRoot.
        foreach (SimulationOrderFlowEngine engine in list)
        {
            // The returned day is discarded; GetDay is called only for its effect on the engine.
            _ = engine.GetDay(i.Value);
        }
    }
}
