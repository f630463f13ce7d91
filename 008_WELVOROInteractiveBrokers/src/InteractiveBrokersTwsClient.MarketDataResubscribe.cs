/*
 * Works out which contract should supply market data for a traded contract, and replays live
 * requests on an open session. ResolveMarketDataRouteAsync fetches the contract's details. For the
 * security type returned by Messages.f() it may switch to the underlying contract, and it rejects
 * routes whose currency or price magnifier do not line up. It then builds a route that records
 * both contracts, the chosen data mode and a reason string. ResubscribeMarketDataAsync holds
 * connectLock while it re-sends every subscription that has not failed. It then calls
 * ShutdownAsync and re-sends one request per deal record.
 */
using System.IO;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// Interactive Brokers implementation of the live-broker interface using the native TWS API socket protocol.
/// </summary>
public sealed partial class InteractiveBrokersTwsClient :
    ILiveBrokerAccountPositions,
    IInteractiveBrokersClient,
    IDisposable,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    ILiveBrokerExecutionFeeSource,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerPositionUnrealizedPnlSource,
    IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate,
    ILiveBrokerTradePrintStream
{
    public async Task<InteractiveBrokersMarketDataRoute> ResolveMarketDataRouteAsync(
        long contractId,
        CancellationToken cancellationToken)
    {
        var requested = await RequestContractDetailsAsync(contractId, cancellationToken).ConfigureAwait(false);
        // Defaults to the requested contract, so when no switch happens the route's substitution
        // flag (underlying.Id != requested.Id) comes out false.
        var underlying = requested;

        if (requested.SecurityType == Resources.Messages.f())
        {
            var underlyingType = requested.UnderlyingSecurityType;
            // The underlying is looked up only when its id is positive and its type is empty or
            // one of the two listed values.
            if (requested.UnderlyingId > 0 &&
                (underlyingType.Length == 0 ||
                 underlyingType == Resources.Messages.aX() ||
                 underlyingType == Resources.Messages.EI()))
            {
                var resolved = await RequestContractDetailsAsync(requested.UnderlyingId, cancellationToken).ConfigureAwait(false);
                // A null lookup result leaves the requested contract as the data source.
                if (resolved != null)
                {
                    underlying = resolved;
                }
            }

            // This check also runs when no switch happened; then only the requested magnifier
            // matters, so a magnifier of 100 throws while 1 passes.
            if (requested.Currency != underlying.Currency ||
                requested.PriceMagnifier != decimal.One ||
                underlying.PriceMagnifier != decimal.One)
            {
                throw new InvalidDataException(Resources.Messages.QN());
            }
        }

        var dataType = underlying.SecurityType;
        // The mode is chosen from the data contract's type, not from the traded contract's type.
        var dataMode = dataType == Resources.Messages.EI() || dataType == Resources.Messages.f()
            ? Resources.Messages.Q()
            : Resources.Messages.p();

        var reason =
            $"{Resources.Messages.Qn()}{requested.Id}{Resources.Messages.Cw()}{requested.SecurityType}{Resources.Messages.QO()}{underlying.Id}{Resources.Messages.Cw()}{underlying.SecurityType}{Resources.Messages.Qo()}{dataMode}";

        return new InteractiveBrokersMarketDataRoute(
            requested.Name,
            requested.Id,
            underlying.Name,
            underlying.Id,
            underlying.AssetClass,
            requested.Currency,
            dataMode,
            underlying.Id != requested.Id,
            reason)
        {
            ExecutionSecurityType = requested.SecurityType,
            DataSecurityType = underlying.SecurityType,
            PriceMagnifier = requested.PriceMagnifier
        };
    }

    private async Task ResubscribeMarketDataAsync(CancellationToken cancellationToken)
    {
        // Does nothing while disconnected, so it is safe to call before a session exists.
        if (!IsConnected)
        {
            return;
        }

        await connectLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            foreach (var subscription in marketDataStates.Values)
            {
                // The Failure check and the quote reset happen under the subscription's own lock.
                // Failed subscriptions are skipped and are not re-sent.
                lock (subscription)
                {
                    if (subscription.Failure != null)
                    {
                        continue;
                    }

                    subscription.Bid = null;
                    subscription.Ask = null;
                }

                // The send happens outside the lock because C# does not allow await inside a lock
                // block.
                await session.SendAsync(
                    Resources.Messages.KN(),
                    new object[] { subscription.RequestId, subscription.Contract, Resources.Messages.cl(), false, false, null },
                    cancellationToken,
                    (Action)null,
                    false).ConfigureAwait(false);
            }

            await ShutdownAsync(cancellationToken).ConfigureAwait(false);

            foreach (var deal in dealRecords.Values)
            {
                // The checked cast throws OverflowException for a Conid outside int range, which
                // stops the remaining sends.
                await session.SendAsync(
                    Resources.Messages.Kj(),
                    new object[] { deal.RequestId, AccountCode, Resources.Messages.cl(), checked((int)deal.Conid) },
                    cancellationToken,
                    (Action)null,
                    false).ConfigureAwait(false);
            }
        }
        finally
        {
            // Releasing in finally frees the lock even after cancellation or a failed send.
            connectLock.Release();
        }
    }
}
