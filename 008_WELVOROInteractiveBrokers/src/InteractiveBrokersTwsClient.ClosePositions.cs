/*
 * Turns amend and close requests into closure objects that carry the client, the cancellation
 * token and the arguments. It then hands each closure's async method to
 * BrokerSubmissionGuard.RunAsync, which returns the resulting ProtoOAExecutionEvent task. Both
 * close entry points go through one internal method and differ only in whether a volume and an
 * expected trade side are fixed. The private helpers enforce preconditions: matching a tracked
 * order against pending state and configuration, and converting integer volumes to decimal
 * quantities within contract limits. Others check that prices are present and on the price grid,
 * and classify security types, order statuses and error codes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : global::WELVORO.Core.LiveBroker.ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, global::WELVORO.Core.LiveBroker.ILiveBrokerAccountValuesSource, global::WELVORO.Core.LiveBroker.ILiveBrokerEquityHistorySource, global::WELVORO.Core.LiveBroker.ILiveBrokerExecutionFeeSource, global::WELVORO.Core.LiveBroker.ILiveBrokerMarketDataContinuitySource, global::WELVORO.Core.LiveBroker.ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, global::WELVORO.Core.LiveBroker.ILiveBrokerPositionProtectionCapabilities, global::WELVORO.Core.LiveBroker.ILiveBrokerNativeProtectionExecutionSource, global::WELVORO.Core.LiveBroker.ILiveBrokerProtectionOrderSource, global::WELVORO.Core.LiveBroker.ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, global::WELVORO.Core.LiveBroker.ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, global::WELVORO.Core.LiveBroker.ILiveBrokerOwnedExitOrderProbe, global::WELVORO.Core.LiveBroker.ILiveBrokerProtectionResizePolicy, global::WELVORO.Core.LiveBroker.ILiveBrokerCapabilityGate, global::WELVORO.Core.LiveBroker.ILiveBrokerTradePrintStream
{
    public Task<ProtoOAExecutionEvent> AmendPendingOrderAsync(long orderId, double? limitPrice = null, double? stopPrice = null, CancellationToken cancellationToken = default)
    {
        // Every argument is captured before the guard starts, so AmendAsync reads them from
        // closure fields rather than parameters. Amend passes false as the second argument to
        // RunAsync, while closing passes true.
        var closure = new AmendOrderClosure();
        closure.Client = this;
        closure.CancelToken = cancellationToken;
        closure.OrderId = orderId;
        closure.LimitPrice = limitPrice;
        closure.StopPrice = stopPrice;
        return BrokerSubmissionGuard.RunAsync<ProtoOAExecutionEvent>(closure.AmendAsync, false);
    }

    public Task<ProtoOAExecutionEvent> ClosePositionAsync(long positionId, long? volume = null, CancellationToken cancellationToken = default)
    {
        // The volume may be null here and no expected side is passed; ClosePositionVolumeAsync is
        // the variant that fixes both.
        return ClosePositionInternalAsync(positionId, volume, null, cancellationToken);
    }

    public Task<ProtoOAExecutionEvent> ClosePositionVolumeAsync(long positionId, long volume, ProtoOATradeSide expectedSide, CancellationToken cancellationToken = default)
    {
        return ClosePositionInternalAsync(positionId, volume, expectedSide, cancellationToken);
    }

    private Task<ProtoOAExecutionEvent> ClosePositionInternalAsync(long positionId, long? volume, ProtoOATradeSide? expectedSide, CancellationToken cancellationToken)
    {
        var closure = new ClosePositionClosure();
        closure.Client = this;
        closure.CancelToken = cancellationToken;
        closure.PositionId = positionId;
        closure.Volume = volume;
        closure.TradeSide = expectedSide;
        return BrokerSubmissionGuard.RunAsync<ProtoOAExecutionEvent>(closure.CloseAsync, true);
    }

    private void RaiseMutationIndeterminate(long? conid = null)
    {
        // Calls LoadState first, then asks orderLinkStore for an in-flight record by conid. If
        // none is found it returns quietly; otherwise it throws
        // LiveBrokerMutationIndeterminateException naming that record's client order id, conid and
        // kind.
        LoadState();
        var inFlight = orderLinkStore.FindInFlightByConid(conid);
        if (inFlight is null)
        {
            return;
        }

        throw new LiveBrokerMutationIndeterminateException(
            $"{Resources.Messages.Hy()}{inFlight.ClientOrderId}{Resources.Messages.HZ()}{inFlight.Conid}{Resources.Messages.Hz()}{inFlight.Kind}{Resources.Messages.hA()}");
    }

    private TrackedOrder FindOrderById(long orderId)
    {
        // Every failed condition throws the same error. Ids outside 1..int.MaxValue are rejected
        // before the cast to the int keys of both dictionaries. The tracked order must agree with
        // its pending entry on conid and reference, and belong to this account, this client id and
        // an allowed security type.
        if (orderId <= 0L
            || orderId > int.MaxValue
            || !pendingOrders.TryGetValue((int)orderId, out var pending)
            || !brokerOrdersById.TryGetValue((int)orderId, out var tracked)
            || tracked.Account != AccountCode
            || tracked.ClientId != configuration.TwsClientId
            || tracked.Conid != pending.Conid
            || tracked.Reference != pending.Reference
            || !IsAllowedSecurityType(tracked.SecurityType))
        {
            throw new InvalidOperationException(Resources.Messages.ha());
        }

        // A matching order is still rejected once its status is terminal, so callers only receive
        // orders whose status is not terminal.
        if (IsTerminalOrderStatus(tracked.Status))
        {
            throw new InvalidOperationException(Resources.Messages.hB());
        }

        return tracked;
    }

    private static decimal NormalizeQuantity(ContractDetails contract, long volume)
    {
        if (volume <= 0L)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.hb());
        }

        // Volumes are integers scaled by 10^9. For example, 2_500_000_000 becomes 2.5, which
        // passes with minimum 0.5 and step 0.5 because (2.5 - 0.5) % 0.5 is 0, while 2_600_000_000
        // gives 2.6 and fails the step check with a remainder of 0.1.
        decimal quantity = volume / 1_000_000_000m;
        LiveBrokerQuantityContract rules = contract.Quantity;
        if (quantity < rules.MinimumQuantity
            || quantity > rules.MaximumQuantity
            || (quantity - rules.MinimumQuantity) % rules.QuantityStep != decimal.Zero)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.hb(), Resources.Messages.hC());
        }

        return quantity;
    }

    private static void ValidateOrderPrices(ContractDetails contract, ProtoOAOrderType orderType, double? limitPrice, double? stopPrice)
    {
        // StopLimit sets both flags and so needs both prices; order types other than the three
        // named need neither.
        bool requiresLimitPrice = orderType == ProtoOAOrderType.Limit || orderType == ProtoOAOrderType.StopLimit;
        bool requiresStopPrice = orderType == ProtoOAOrderType.Stop || orderType == ProtoOAOrderType.StopLimit;
        if ((requiresLimitPrice && !limitPrice.HasValue) || (requiresStopPrice && !stopPrice.HasValue))
        {
            throw new ArgumentException(Resources.Messages.hD());
        }

        // Any price that is supplied is checked, even one the order type does not require, and it
        // must be finite, positive and aligned to the contract's price grid.
        foreach (double? price in new[] { limitPrice, stopPrice }.Where(p => p.HasValue))
        {
            if (!double.IsFinite(price.Value)
                || price.Value <= 0d
                || !contract.Price.IsAligned((decimal)price.Value))
            {
                throw new ArgumentException(Resources.Messages.hd());
            }
        }
    }

    internal Func<DateTime> ExtendedHoursClock
    {
        // Reads and replaces the clock field directly, so assigning it changes the time source for
        // every use of that field.
        get => clock;
        set => clock = value;
    }

    private bool IsAllowedSecurityType(string securityType)
    {
        if (configuration.CryptoOnly)
        {
            // In crypto-only mode exactly one security type is accepted, and the broader list
            // below is never consulted.
            return securityType == Resources.Messages.Dp();
        }

        return securityType == Resources.Messages.aX()
            || securityType == Resources.Messages.f()
            || securityType == Resources.Messages.eL()
            || securityType == Resources.Messages.Df()
            || securityType == Resources.Messages.EI();
    }

    private static bool IsTerminalOrderStatus(string status)
    {
        // Matching is exact and case-sensitive against six values; any other status, including an
        // unrecognised one, counts as not terminal.
        return status == Resources.Messages.hE()
            || status == Resources.Messages.he()
            || status == Resources.Messages.hF()
            || status == Resources.Messages.hf()
            || status == Resources.Messages.hG()
            || status == Resources.Messages.Fw();
    }

    private static void ValidateVolume(long volume, long availableVolume, int count)
    {
        // A volume equal to the available volume is allowed. A zero or negative volume, more than
        // is available, or a non-positive count all fail with one message.
        if (volume <= 0L || availableVolume < volume || count <= 0)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.hg());
        }
    }

    private static bool IsSupportedContract(int code, string message)
    {
        // Codes in this set return true regardless of the message text.
        bool definitive = code is 104 or 105 or 107 or 109 or 110 or 111
            or 135 or 136 or 161
            or 200 or 201 or 203 or 321 or 329 or 355 or 388 or 434
            or 10147 or 10148 or 10268 or 10269 or 10270 or 10318;
        if (definitive)
        {
            return true;
        }

        // Code 404 qualifies only if the message contains either of two fragments, ignoring case.
        if (code == 404
            && (message.Contains(Resources.Messages.hH(), StringComparison.OrdinalIgnoreCase)
                || message.Contains(Resources.Messages.hh(), StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Code 478 qualifies only when the message starts with a given prefix, ignoring case;
        // every code not matched above returns false.
        if (code == 478)
        {
            return message.StartsWith(Resources.Messages.hI(), StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }
}
