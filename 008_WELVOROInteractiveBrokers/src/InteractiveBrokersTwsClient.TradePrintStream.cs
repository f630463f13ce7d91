/*
 * Starts a trade-print market data subscription for each distinct symbol id, after the market data
 * connection is opened. Under connectLock, a symbol already in marketDataStates is skipped, unless
 * a failure stored on its state is rethrown. Each new symbol has its route, contract details and
 * digits resolved, is registered under a fresh request id, and then has its request sent.
 */
using WELVORO.Core.LiveBroker;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    public async Task StartTradePrintStreamAsync(IEnumerable<long> symbolIds, CancellationToken cancellationToken)
    {
        await ConnectMarketDataAsync(cancellationToken).ConfigureAwait(false);
        // Lookup and registration both happen while this lock is held, so concurrent calls of this
        // method cannot both register the same symbol.
        await connectLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Distinct turns repeated ids into one subscription; an empty sequence sends nothing.
            foreach (long symbolId in symbolIds.Distinct())
            {
                // States are keyed by request id, so finding a symbol needs a scan of the values.
                var existing = marketDataStates.Values.FirstOrDefault(x => x.SymbolId == symbolId);
                if (existing != null)
                {
                    lock (existing)
                    {
                        if (existing.Failure != null) throw existing.Failure;
                    }
                    continue;
                }
                InteractiveBrokersMarketDataRoute route = await ResolveMarketDataRouteAsync(symbolId, cancellationToken).ConfigureAwait(false);
                ContractDetails contract = await RequestContractDetailsAsync(route.DataConid, cancellationToken).ConfigureAwait(false);
                ProtoOASymbol symbol = await GetSymbolDetailsAsync(symbolId, cancellationToken).ConfigureAwait(false);
                int requestId = session.NextRequestId();
                var subscriptionSession = new MarketDataSubscription(requestId, symbolId, contract.Request, symbol.Digits);
                // The state is stored before sending, so a failure recorded on it during the send
                // is caught by the check right after.
                marketDataStates[requestId] = subscriptionSession;
                try
                {
                    await session.SendAsync(Resources.Messages.KN(), new object?[] { requestId, contract.Request, Resources.Messages.cl(), false, false, null }, cancellationToken, null, false).ConfigureAwait(false);
                    lock (subscriptionSession)
                    {
                        if (subscriptionSession.Failure != null) throw subscriptionSession.Failure;
                    }
                }
                catch
                {
                    lock (subscriptionSession)
                    {
                        // A state with a recorded failure is kept, so a later call for that symbol
                        // rethrows the failure at the check above instead of subscribing again;
                        // otherwise the entry is removed.
                        if (subscriptionSession.Failure == null) marketDataStates.TryRemove(requestId, out _);
                    }
                    throw;
                }
            }
        }
        finally
        {
            // Released in finally, so a thrown failure never leaves connectLock held.
            connectLock.Release();
        }
    }
}
