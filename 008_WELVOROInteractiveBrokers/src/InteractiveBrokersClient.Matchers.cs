/*
 * Small helper classes each capture one or more fields and expose an instance method that tests a
 * single candidate. The tests are shaped to be passed as delegates to queries such as
 * FirstOrDefault and Any, and this code does so for the order matcher and the non-CFD contract
 * matcher. Callers must set the fields before the tests run, because none are set here.
 * AmendOrderContext.WaitForExecution is the one asynchronous path. It connects, drains pending
 * events, resolves the contract id from the client's positionsByKey, orderCache and trackedOrders,
 * and then runs a flush and the amend under the client's RequestGate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using WELVORO.Core.LiveBroker;

using WELVORO.Core.Models;

using OpenAPI.Net;

using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    private sealed partial class AmendOrderContext
    {
        /// <summary>
        /// The continuation is not run here. It is passed unchanged to AmendOrderCoreAsync together
        /// with this context's order id, target price, protection price and cancellation token.
        /// </summary>
        internal async Task<ProtoOAExecutionEvent> WaitForExecution(Action continuation)
        {
            // The disposal check comes before connecting so that a disposed client throws at once
            // and never opens a connection.
            Client.ThrowIfDisposed();
            await Client.ConnectAsync(CancellationToken).ConfigureAwait(false);
            // Events are drained before the lookups below so the client's caches reflect every
            // event received so far when the contract id is chosen.
            await Client.DrainEventsAsync(CancellationToken).ConfigureAwait(false);

            // ??= builds the matcher delegate on the first call and reuses it on later calls with
            // the same context.
            Trading.OrderOwnership? request = Client.positionsByKey.Values.FirstOrDefault(OrderMatcher ??= new Func<Trading.OrderOwnership, bool>(MatchesOrder));

            long? conid;

            // The contract id is taken from the first source that knows the order: the ownership
            // record, then the order cache, then the tracked orders. If none knows it, null is
            // passed on to the flush.
            if (request != null)
            {
                conid = request.SymbolId;
            }
            else if (Client.orderCache.TryGetValue(NativeOrderId, out var cachedOrder))
            {
                conid = cachedOrder.SymbolId;
            }
            else if (Client.trackedOrders.TryGetValue(NativeOrderId, out var trackedOrder))
            {
                conid = trackedOrder.Conid;
            }
            else
            {
                conid = null;
            }

            // Awaiting the gate outside the try means a cancelled or failed wait never reaches the
            // Release in finally, so the gate is released only when it was acquired. Holding it
            // across the flush and the amend stops other gated requests from running between the
            // two.
            await Client.RequestGate.WaitAsync(CancellationToken).ConfigureAwait(false);
            try
            {
                await Client.FlushOrdersAsync(CancellationToken, conid).ConfigureAwait(false);
                return await Client.AmendOrderCoreAsync(NativeOrderId, TargetPrice, ProtectionPrice, continuation, CancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Client.RequestGate.Release();
            }
        }
    }

    private sealed class ConidMatcher
    {
        public PositionSnapshot Target;

        internal bool IsSameConid(PositionSnapshot candidate)
        {
            // The conids must match and the candidate's SecType must differ from the string
            // returned by Resources.Messages.f(). The comparison here uses != and so is
            // case-sensitive.
            return candidate.Conid == Target.Conid && candidate.SecType != Resources.Messages.f();
        }
    }

    private sealed class OrderDealMatcher
    {
        public ProtoOAOrder Order;

        internal bool IsDealForOrder(ProtoOADeal deal)
        {
            // Both the order id and the symbol id must match, so a deal with the right order id
            // but another symbol is rejected.
            return deal.OrderId == Order.OrderId && deal.SymbolId == Order.TradeData.SymbolId;
        }

        internal bool IsPositionForSymbol(ProtoOAPosition position)
        {
            // A position with null TradeData yields a null symbol id, which never equals a long,
            // so it is rejected. Order.TradeData itself must not be null.
            return position.TradeData?.SymbolId == Order.TradeData.SymbolId;
        }
    }

    private sealed class PositionFilter
    {
        public long PositionId;

        public Func<ProtoOAPosition, bool> PositionPredicate;

        internal bool HasPositionId(ProtoOAPosition position)
        {
            return position.PositionId == PositionId;
        }
    }

    private sealed class EquityPointRange
    {
        public DateTime FromUtc;

        public DateTime ToUtc;

        internal bool IsInRange(LiveBrokerEquityPoint point)
        {
            // Both bounds are inclusive, so a point stamped exactly at FromUtc or ToUtc matches.
            // If FromUtc is later than ToUtc, nothing matches.
            return point.TimeUtc >= FromUtc && point.TimeUtc <= ToUtc;
        }
    }

    private sealed class CloseOrderMatcher
    {
        public long CloseOrderId;

        internal bool HasCloseOrderId(CloseOrder order)
        {
            return order.CloseOrderId == CloseOrderId;
        }
    }

    private sealed class OrderSnapshot
    {
        public long OrderId12;

        public Func<LiveBrokerOwnedEntryDto, bool> OrderIdPredicate;

        internal bool HasOwnedOrderId(LiveBrokerOwnedEntryDto entry)
        {
            return entry.OrderId == OrderId12;
        }
    }

    private sealed class BrokerSession
    {
        public long NativeOrderId;

        public ProtoOAOrder Order;

        public double? Price;

        public double? StopPrice;

        internal bool HasNativeOrderId(Trading.OrderOwnership request)
        {
            return request.NativeOrderId == NativeOrderId;
        }

        /// <summary>
        /// Only accepted orders are checked. Any other status passes. An accepted order must pass
        /// PriceFieldsMatch against the stored order's type and the Price and StopPrice captured
        /// here.
        /// </summary>
        internal bool MatchesOpenOrderProtection(ProtoOAOrder order)
        {
            if (order.OrderStatus != ProtoOAOrderStatus.OrderStatusAccepted)
            {
                return true;
            }

            return PriceFieldsMatch(order, Order.OrderType, Price, StopPrice);
        }
    }

    private sealed class ExecutionFeeCapture
    {
        public LiveBrokerExecutionFee FeeTemplate;

        internal LiveBrokerExecutionFee NormalizeFee(long orderId, LiveBrokerExecutionFee existing)
        {
            // A mismatch in Adjustment always throws. Currencies cause a throw only when both are
            // known and differ, so a null currency on either side is tolerated.
            if (existing.Adjustment != FeeTemplate.Adjustment
                || (existing.Currency != null && FeeTemplate.Currency != null && existing.Currency != FeeTemplate.Currency))
            {
                throw new InvalidDataException(Resources.Messages.MJ());
            }

            // The template wins when it carries a currency. For example, existing "USD" with
            // template null keeps existing, and existing null with template "USD" returns the
            // template.
            return FeeTemplate.Currency == null ? existing : FeeTemplate;
        }
    }

    private sealed class LookupContext
    {
        public InteractiveBrokersClient Client;

        public ContractRequest Request;

        internal bool MatchesRequest(PositionSnapshot contract)
        {
            return Client.MatchesContractQuery(contract, Request);
        }
    }

    private sealed class ContractResolution
    {
        public IReadOnlyList<PositionSnapshot> Contracts;

        public LookupContext RequestFilter;

        /// <summary>
        /// A candidate needs four things: asset class Forex, a SecType equal to f() ignoring case,
        /// no entry in Contracts with the same conid and a different SecType, and a normalized
        /// ticker equal to the requested base symbol. A missing candidate currency falls back to
        /// the request's quote currency.
        /// </summary>
        internal bool MatchesContract(PositionSnapshot candidate)
        {
            NonCfdContractMatcher matcher = new NonCfdContractMatcher { Contract = candidate };

            return candidate.AssetClass == AssetClass.Forex
                && string.Equals(candidate.SecType, Resources.Messages.f(), StringComparison.OrdinalIgnoreCase)
                && !Contracts.Any(matcher.IsSameNonCfdContract)
                && NormalizeInstrumentSymbol(candidate.DisplayTicker, candidate.Currency ?? RequestFilter.Request.QuoteCurrency) == RequestFilter.Request.BaseSymbol;
        }
    }

    private sealed class NonCfdContractMatcher
    {
        public PositionSnapshot Contract;

        internal bool IsSameNonCfdContract(PositionSnapshot candidate)
        {
            // This is the counterpart of the f() test in MatchesContract. Here the same conid with
            // a SecType other than f() counts, ignoring case.
            return candidate.Conid == Contract.Conid && !string.Equals(candidate.SecType, Resources.Messages.f(), StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class SecTypeFilter
    {
        public string SecType;

        public IReadOnlyList<string> SecTypes;

        internal bool IsAllowedSecType(string secType)
        {
            // The single SecType and the list are both checked. Matching either one is enough, and
            // both comparisons ignore case.
            return string.Equals(secType, SecType, StringComparison.OrdinalIgnoreCase) || SecTypes.Contains(secType, StringComparer.OrdinalIgnoreCase);
        }
    }

    private sealed class IdentityMatcher
    {
        public long? Conid;

        public string Ticker;

        internal bool MatchesIdentity((string, long) identity)
        {
            // Conid must be set, because Value throws InvalidOperationException when it is null.
            return identity.Item2 == Conid.Value && string.Equals(identity.Item1, Ticker, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ContractSpecMatcher
    {
        public ContractRequest Spec;

        public string Ticker;

        internal bool HasSameSecType(PositionSnapshot contract)
        {
            return string.Equals(contract.SecType, Spec.SecType, StringComparison.OrdinalIgnoreCase);
        }

        internal bool HasSameAssetClass(PositionSnapshot contract)
        {
            return contract.AssetClass == Spec.AssetClass;
        }

        internal bool HasSameDisplayTicker(PositionSnapshot contract)
        {
            // Only the contract's ticker is normalized, so Ticker must already be in normalized
            // form or equal symbols can fail to match.
            return string.Equals(NormalizeSymbolKey(contract.DisplayTicker), Ticker, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class EquityCutoffFilter
    {
        public DateTime ToUtc;

        public Func<LiveBrokerEquityPoint, bool> EquityPointPredicate;

        internal bool IsAtOrBeforeCutoff(LiveBrokerEquityPoint point)
        {
            // The cutoff is inclusive, so a point exactly at ToUtc is kept.
            return point.TimeUtc <= ToUtc;
        }
    }

    private sealed class JsonStringPropertyMatcher
    {
        public string Name;

        internal bool HasMatchingStringProperty(JsonElement element)
        {
            // The ValueKind checks come first because TryGetProperty throws on a non-object
            // JsonElement and GetString throws on a non-string one. The property name comes from
            // Resources.Messages.Go().
            return element.ValueKind == JsonValueKind.Object
                && element.TryGetProperty(Resources.Messages.Go(), out JsonElement property)
                && property.ValueKind == JsonValueKind.String
                && string.Equals(property.GetString(), Name, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class EquityTimeMismatch
    {
        public DateTime TimeUtc;

        internal bool IsNotAtTime(LiveBrokerEquityPoint point)
        {
            // The comparison is exact to the tick, so only points stamped at precisely TimeUtc are
            // excluded.
            return point.TimeUtc != TimeUtc;
        }
    }

    private sealed partial class ProtectedOrderSubmission
    {
        public InteractiveBrokersClient Broker;

        public BrokerEntryProtection EntryProtection;

        public ProtoOATradeSide Side;

        public ProtoOAOrderType OrderType;

        public double? LimitPrice;

        public double? StopPrice;

        public CancellationToken CancelToken;

        public long Conid;

        public bool? EnableExtendedHours;

        public long Volume;

        public string Label;

        public string Comment;

        public Func<ProtoOAPosition, bool> PositionPredicate;

        public Func<ProtoOAOrder, bool> OrderPredicate;

        /// <summary>
        /// PositionId is compared with the Conid field of this submission.
        /// </summary>
        internal bool MatchesPositionId(ProtoOAPosition position)
        {
            return position.PositionId == Conid;
        }
    }
}
