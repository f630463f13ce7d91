/*
 * Tracks the health of the market-data stream: per-symbol faults, a connection-wide pending-fault
 * flag with the last fault, and the subscription sets the server confirms. The fields this code
 * changes are touched only inside depthLock, and fault and bar events are raised after the lock is
 * released, so subscribers never run while it is held. Faults enter through SetFault, MarkFaulted
 * and RecordSymbolFault and reach subscribers through RaiseMarketDataFault, while SetConnected
 * clears the pending flag. BuildSnapshot turns the same state into a readiness view with the
 * stored faults.
 */
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using WebSocketErrors;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient
{
    /// <summary>
    /// Quote ids are checked against SymbolNamesById and bar ids against OwnedSymbolNamesById, so
    /// those maps must be updated first; any id still in its map keeps its cached data.
    /// </summary>
    private void RemoveSymbols(IEnumerable<long> quoteSymbolIds, IEnumerable<long> barSymbolIds)
    {
        lock (depthLock)
        {
            foreach (var quoteSymbolId in quoteSymbolIds)
            {
                if (!SymbolNamesById.ContainsKey(quoteSymbolId))
                {
                    latestQuotes.Remove(quoteSymbolId);
                }
            }
            foreach (var barSymbolId in barSymbolIds)
            {
                if (!OwnedSymbolNamesById.ContainsKey(barSymbolId))
                {
                    lastMinuteBars.Remove(barSymbolId);
                    marketDataFaults.Remove(barSymbolId);
                }
            }
        }
    }

    /// <summary>
    /// The fault is built before taking the lock; for an unowned symbol it is dropped with no
    /// event, and for an owned one it replaces any earlier fault, so only the latest is kept.
    /// </summary>
    private void RecordSymbolFault(long symbolId, String description)
    {
        LiveBrokerMarketDataFault fault = new LiveBrokerMarketDataFault()
        {
            Code = Resources.Messages.dF(),
            Description = description,
            OccurredAtUtc = DateTime.UtcNow,
            SymbolId = symbolId
        };
        lock (depthLock)
        {
            if (!OwnedSymbolNamesById.ContainsKey(symbolId)) return;
            marketDataFaults[symbolId] = fault;
        }
        RaiseMarketDataFault(fault);
    }

    internal AlpacaMarketDataSnapshot BuildSnapshot(IReadOnlyCollection<long> quoteSymbolIds, IReadOnlyCollection<long> barSymbolIds)
    {
        lock (depthLock)
        {
            // Empty id collections satisfy All, so with no ids readiness rests only on the
            // connection flags and the absence of a pending fault or exception.
            var quotesReady = isAuthenticating && faultException == null && !hasPendingFault && quoteSymbolIds.All(
            HasActiveTicker);
            // Bar readiness is only checked once quotes are ready; if quotesReady is false, ready
            // is false whatever the bar ids hold.
            var ready = quotesReady && barSymbolIds.All(
            HasQuoteTicker);
            // Only requested bar ids with a stored fault are reported, in the order of
            // barSymbolIds.
            var faults = barSymbolIds
            .Where(
            marketDataFaults.ContainsKey)
            .Select(
            GetMarketDataFault)
            .ToArray();
            return new AlpacaMarketDataSnapshot(ready, lastFault, faults);
        }
    }

    /// <summary>
    /// The relay's asynchronous form of BuildSnapshot: quote-stream ids first, then minute-bar ids.
    /// </summary>
    internal Task<AlpacaMarketDataSnapshot?> GetMarketSnapshotAsync(long[] quoteSymbolIds, long[] barSymbolIds)
        => Task.FromResult<AlpacaMarketDataSnapshot?>(BuildSnapshot(quoteSymbolIds, barSymbolIds));

    private void RaiseMinuteBar(LiveBrokerMinuteBar bar)
    {
        // A null event yields an empty list, and each handler gets its own try so one throwing
        // subscriber is logged without stopping the rest.
        foreach (var handlerDelegate in minuteBarEventHandler?.GetInvocationList() ?? [])
        {
            var handler = (EventHandler<LiveBrokerMinuteBar>)handlerDelegate;
            try
            {
                handler(this, bar);
            }
            catch (Exception exception)
            {
                {
                    logger?.LogError(exception, Resources.Messages.df(), bar.SymbolId);
                }
            }
        }
    }

    private void MarkFaulted(String description)
    {
        lock (depthLock)
        {
            // Repeated calls while a fault is pending do nothing, so the event fires once until
            // SetConnected clears the flag; lastFault is not changed here.
            if (hasPendingFault) return;
            hasPendingFault = true;
        }
        RaiseMarketDataFault(new LiveBrokerMarketDataFault()
        {
            Code = Resources.Messages.dG(),
            Description = description,
            OccurredAtUtc = DateTime.UtcNow
        });
    }

    private void SetConnected(Boolean notify)
    {
        lock (depthLock)
        {
            // Nothing happens unless a fault was pending; with notify false the flag is cleared
            // without logging or an event.
            if (!hasPendingFault) return;
            hasPendingFault = false;
        }
        if (!notify) return;
        {
            logger?.LogInformation(Resources.Messages.dg());
        }
        RaiseMarketDataFault(new LiveBrokerMarketDataFault()
        {
            Code = Resources.Messages.dH(),
            Description = Resources.Messages.dh(),
            OccurredAtUtc = DateTime.UtcNow
        });
    }

    private void HandleException(Exception exception)
    {
        lock (depthLock)
        {
            // Exceptions are reported only while a fault is already pending; otherwise they are
            // ignored here.
            if (!hasPendingFault) return;
        }
        ReportException(exception);
    }

    private void ReportException(Exception exception) { SetFault(Resources.Messages.dI() + exception.Message); }

    private void SetFault(String description)
    {
        LiveBrokerMarketDataFault fault = new LiveBrokerMarketDataFault()
        {
            Code = Resources.Messages.di(), Description = description, OccurredAtUtc = DateTime.UtcNow
        };
        lock (depthLock)
        {
            // The flag and lastFault are set even when no one subscribes, so BuildSnapshot still
            // reports the fault while the event is skipped.
            hasPendingFault = true;
            lastFault = fault;
        }
        if (!HasMarketDataSubscriptions) return;
        RaiseMarketDataFault(fault);
    }

    private void RaiseMarketDataFault(LiveBrokerMarketDataFault fault)
    {
        foreach (var handlerDelegate in marketDataFaultEventHandler?.GetInvocationList() ?? [])
        {
            var handler = (EventHandler<LiveBrokerMarketDataFault>)handlerDelegate;
            try
            {
                handler(this, fault);
            }
            catch (Exception exception)
            {
                {
                    logger?.LogError(exception, Resources.Messages.dJ(), fault.Code);
                }
            }
        }
    }

    private void ApplySubscriptions(JsonElement message, MarketDataBatch? requested = null)
    {
        var quotes = GetOptionalStringSet(message, Resources.Messages.am());
        var bars = GetOptionalStringSet(message, Resources.Messages.aN());
        var updatedBars = GetOptionalStringSet(message, Resources.Messages.dj());
        // For crypto, two further sets must equal the quote set exactly; a mismatch throws before
        // any state is changed.
        if (UseCrypto &&
         (!GetOptionalStringSet(message, Resources.Messages.an()).SetEquals(quotes) ||
         !GetOptionalStringSet(message, Resources.Messages.aO()).SetEquals(quotes)))
        {
            throw new WebSocketProtocolException(Resources.Messages.dK());
        }
        MarketDataBatch expected;
        lock (depthLock)
        {
            // The expected batch falls back from the explicit request to the cached subscriptions,
            // then to all and owned names with no updated bars.
            expected = requested ?? cachedSubscriptions ?? new MarketDataBatch(GetAllSymbolNames(), GetOwnedSymbolNames(), Array.Empty<String>());
            activeTickers = quotes;
            barSymbols = bars;
            depthSymbols = updatedBars;
            RefreshMarketDataReadiness();
        }
        // The confirmed sets are already stored when this check runs, so a mismatch throws after
        // state has changed; each server set is sorted ordinally before being compared with its
        // expected array.
        if (!AllArraysMatchIgnoreCase(expected.Quotes, quotes.OrderBy(symbol => symbol, StringComparer.Ordinal).ToArray(), expected.Bars, bars.OrderBy(
        symbol =>
        symbol, StringComparer.Ordinal).ToArray(), expected.UpdatedBars, updatedBars
        .OrderBy(
        symbol => symbol,
        StringComparer.Ordinal).ToArray()))
        {
            throw new WebSocketProtocolException(
            Resources.Messages.dk());
        }
    }

    private Task RunAsync(CancellationToken cancellationToken)
    {
        lock (depthLock)
        {
            // While isAuthenticating is set, no new start is made and a completed task is
            // returned.
            if (isAuthenticating)
            {
                {
                    logger?.LogInformation(Resources.Messages.dc());
                }
                return Task.CompletedTask;
            }
        }
        return StartAsync(cancellationToken);
    }

    private void OnConnectionChanged(Boolean faulted)
    {
        // Only a faulted change records a fault; a recovered connection is not handled here.
        if (!faulted) return;
        SetFault(Resources.Messages.dL());
    }
}
