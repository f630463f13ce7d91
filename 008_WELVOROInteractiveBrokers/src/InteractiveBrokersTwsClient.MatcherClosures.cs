/*
 * Nested helper objects for the client, each holding the few values that a predicate, projection
 * or async step needs so that the method can be passed to LINQ queries or callbacks elsewhere in
 * the client. The matchers compare broker order and execution records from the client's shared
 * stores (brokerOrdersById, orderLinkStore, pendingOrders) against an account, contract, side,
 * client id or reference. The amend and remainder helpers convert amounts from GetFilledAmount
 * with ToExactLong and subtract base or closed volumes, clamping at zero. ExitPlanExecutor checks
 * an exit plan before handing it to RunReductionAsync.
 */
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Trading;
using ResourceLookup = Resources;

namespace WELVORO.InteractiveBrokers;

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
    /// <summary>
    /// Pairs a position side with its OrderContext; Session.Client supplies the stores and account
    /// code that the match reads.
    /// </summary>
    private sealed class ClientSession
    {
        public string Side;
        public OrderContext Session;

        /// <summary>
        /// True only for an order on this position's contract, side and account whose status passes
        /// IsTerminalOrderStatus and which orderLinkStore does not already hold. An order missing from
        /// brokerOrdersById counts as no match.
        /// </summary>
        internal bool IsMatchingOpenOrder(long orderId)
        {
            if (!Session.Client.brokerOrdersById.TryGetValue(orderId, out var order)
                || order.Conid != Session.SymbolId
                || order.Side != Side
                || order.Account != Session.Client.AccountCode
                || !IsTerminalOrderStatus(order.Status)
                || Session.Client.orderLinkStore.TryGetEntryIdForClose(order.Id, out long _))
                return false;

            // Even an order that passes every check above is rejected when pendingOrders, keyed by
            // its native id, holds a record whose role is either of the two resource roles; an
            // order with no pending record is accepted.
            return !(Session.Client.pendingOrders.TryGetValue(order.NativeId, out var record)
                     && (record.Role == ResourceLookup.Messages.CU() || record.Role == ResourceLookup.Messages.CV()));
        }
    }

    private sealed class OrderMatchContext
    {
        public OrderRecord TargetOrder;
        public string TargetRole;
        public OrderRecord Candidate;
        public InteractiveBrokersTwsClient Client;

        internal bool IsSameFamily(OrderRecord record)
        {
            // Every field must be equal, Quantity included; the role is compared against
            // TargetRole rather than against the target order's own role, so the caller chooses
            // which role counts as the same family.
            return record.FamilyId == TargetOrder.FamilyId
                   && record.Side == TargetOrder.Side
                   && record.Conid == TargetOrder.Conid
                   && record.Role == TargetRole
                   && record.Quantity == TargetOrder.Quantity
                   && record.ParentId == TargetOrder.ParentId;
        }

        internal bool IsSameNative(ExecutionRecord execution)
        {
            // Reference must be exactly equal, so an execution with an empty reference does not
            // match a candidate that has one, unlike NativeOrderMatcher.
            return execution.NativeId == Candidate.Id
                   && execution.Account == Client.AccountCode
                   && execution.ClientId == Client.configuration.TwsClientId
                   && execution.Conid == Candidate.Conid
                   && execution.Reference == Candidate.Reference;
        }
    }

    private sealed class RowMapper
    {
        public TwsObject Payload;

        internal object[] BuildArgs(int requestId)
        {
            // The request id comes first, followed by the payload.
            return new object[] { requestId, Payload };
        }
    }

    private sealed partial class AmendRequest
    {
        public InteractiveBrokersTwsClient Client;
        public bool UseLimit;
        public double? LimitPrice;
        public bool UseStop;
        public double? StopPrice;
        public CancellationToken CancelToken;
        public long PositionId;
        public IReadOnlyList<long> OrderIds;
        public IReadOnlyList<LiveBrokerOwnedEntry> Entries;
        public long? ParentOrderId;

        internal bool IsPosition(ProtoOAPosition position)
        {
            return position.PositionId == PositionId;
        }

        internal OrderBracket FindRecord(long orderId)
        {
            // Returns null rather than throwing when orderLinkStore holds no bracket for the id.
            return Client.orderLinkStore.TryGetLink(orderId, out OrderBracket bracket) ? bracket : null;
        }

        internal LiveBrokerOwnedEntry ToOwnedEntry(OrderBracket bracket)
        {
            // The entry order's filled amount is converted with ToExactLong and the factor
            // 1000000000; ToOwnedEntryById builds the same value.
            return new LiveBrokerOwnedEntry(bracket.EntryOrderId, ToExactLong(Client.GetFilledAmount((int)bracket.EntryOrderId), 1000000000L));
        }

        internal LiveBrokerOwnedEntry ToOwnedEntryById(OrderBracket bracket)
        {
            return new LiveBrokerOwnedEntry(bracket.EntryOrderId, ToExactLong(Client.GetFilledAmount((int)bracket.EntryOrderId), 1000000000L));
        }

        internal bool HasActiveChildren(OrderBracket bracket)
        {
            // True when BuildOrderSnapshots for this position, limited to the bracket's entry
            // order, returns at least one snapshot.
            return Client.BuildOrderSnapshots(PositionId, (IReadOnlyCollection<long>)new long[] { bracket.EntryOrderId }).Length != 0;
        }

        internal long ToTicks(long orderId)
        {
            return ToExactLong(Client.GetFilledAmount((int)orderId), 1000000000L);
        }

        /// <summary>
        /// Applies the same test as IsPosition.
        /// </summary>
        internal bool IsPositionMatch(ProtoOAPosition position)
        {
            return position.PositionId == PositionId;
        }
    }

    private sealed class ProtectionRemainderCalculator
    {
        /// <summary>
        /// Maps an order id to the volume subtracted from that order's converted filled amount.
        /// </summary>
        public Dictionary<long, long> BaseVolumes;
        public AmendRequest Query;

        internal long CalculateRemainder(global::Trading.OrderSnapshot snapshot)
        {
            // Example: a converted filled amount of 5 with a base of 3 gives 2, while a base of 7
            // gives 0 rather than -2. The indexer throws for an order id missing from BaseVolumes,
            // which is why GroupOrderFilter checks ContainsKey first.
            return Math.Max(0L, ToExactLong(Query.Client.GetFilledAmount((int)snapshot.OrderId), 1000000000L) - BaseVolumes[snapshot.OrderId]);
        }
    }

    private sealed class UnfilledOrderFilter
    {
        public HashSet<long> OpenOrderIds;

        internal bool IsStillOpen(LiveBrokerOwnedEntry entry)
        {
            // An entry is kept when it has any filled volume, or when it has none but its order id
            // is still in OpenOrderIds; an unfilled entry whose order is gone is dropped.
            return entry.FilledVolume > 0L || OpenOrderIds.Contains(entry.OrderId);
        }
    }

    private sealed class EntryOrderMatcher
    {
        public long EntryOrderId;

        internal bool IsEntryMatch(global::Trading.OrderSnapshot snapshot)
        {
            return snapshot.EntryOrderId == EntryOrderId;
        }
    }

    private sealed class GroupOrderFilter
    {
        public IGrouping<long, AddLeg> Group;
        public ProtectionRemainderCalculator Calculator;

        internal bool IsInGroup(global::Trading.OrderSnapshot snapshot)
        {
            // Requiring the id in BaseVolumes keeps a later CalculateRemainder call on the same
            // snapshot from reading a missing key.
            return snapshot.EntryOrderId == Group.Key && Calculator.BaseVolumes.ContainsKey(snapshot.OrderId);
        }
    }

    private sealed class VolumeRemainderProjector
    {
        public long ClosedVolume;

        internal ReplacementOrder ToLegSummary(AddLeg leg)
        {
            // Example: a leg volume of 10 with ClosedVolume 4 gives 6, and with ClosedVolume 12
            // gives 0. Role and price are carried over unchanged.
            return new ReplacementOrder(leg.Role, leg.Price, Math.Max(0L, leg.Volume - ClosedVolume));
        }
    }

    private sealed class NativeOrderMatcher
    {
        public int NativeOrderId;
        public InteractiveBrokersTwsClient Client;
        public long Conid;
        public string Reference;

        internal bool IsNativeMatch(ExecutionRecord execution)
        {
            // A null or empty execution reference is accepted, so executions reported without a
            // reference still match on native id, account, client id and contract alone.
            return execution.NativeId == NativeOrderId
                   && execution.Account == Client.AccountCode
                   && execution.ClientId == Client.configuration.TwsClientId
                   && execution.Conid == Conid
                   && (string.IsNullOrEmpty(execution.Reference) || execution.Reference == Reference);
        }
    }

    private sealed class PositionSideMatcher
    {
        public ProtoOAPosition Position;

        internal bool IsBuyMatch(LiveBrokerProtectionOrder order)
        {
            // A buy order matches a sell position and a sell order matches a buy position, so only
            // orders on the side opposite the held trade pass.
            return order.IsBuy == (Position.TradeData.TradeSide == ProtoOATradeSide.Sell);
        }
    }

    private sealed class PositionIdMatcher2
    {
        public long PositionId;

        internal bool IsPositionMatch(ProtoOAPosition position)
        {
            return position.PositionId == PositionId;
        }
    }

    private sealed class BarsFetchAwaiter
    {
        public string Expected;
        public int Code;

        internal bool MatchesExpected(string value)
        {
            // Uses ordinal string equality; a null Expected matches only a null value.
            return value == Expected;
        }

        internal object[] ToArgs(int requestId)
        {
            // requestId is not placed in the array, which holds only Code, unlike
            // RowMapper.BuildArgs.
            return new object[] { Code };
        }
    }

    private sealed class ExitPlanExecutor
    {
        public LiveBrokerOwnedExitPlan<ProtoOATradeSide> ExitPlan;
        public InteractiveBrokersTwsClient Client;
        public CancellationToken CancelToken;

        internal async Task<ProtoOAExecutionEvent> ExecuteExitPlanAsync(Action onSubmitted)
        {
            // Checks run in order: null plan, crypto-only configuration, plan fields, then
            // entries; each failure throws before any reduction is submitted.
            ArgumentNullException.ThrowIfNull(ExitPlan, ResourceLookup.Messages.qw());
            if (Client.configuration.CryptoOnly)
                throw new NotSupportedException(ResourceLookup.Messages.RJ());

            if (ExitPlan.SymbolId <= 0L
                || ExitPlan.CloseVolume <= 0L
                || ExitPlan.OppositeHeldVolume < 0L
                || ExitPlan.ClosingSide is not (ProtoOATradeSide.Buy or ProtoOATradeSide.Sell))
                throw new ArgumentException(ResourceLookup.Messages.Rj());

            var entryCount = ExitPlan.Entries.Count;
            // Entries must number from 1 to 500, contain no entry flagged by IsInvalidOwnedEntry
            // and have distinct order ids; for example, two entries both with order id 5 give a
            // distinct count of 1 against 2 entries and are rejected.
            if (entryCount == 0
                || entryCount > 500
                || ExitPlan.Entries.Any(DelegateCache.Instance.IsInvalidOwnedEntry)
                || ExitPlan.Entries.Select<LiveBrokerOwnedEntry, long>(DelegateCache.Instance.SelectOwnedEntryOrderId).Distinct().Count() != ExitPlan.Entries.Count)
                throw new ArgumentException(ResourceLookup.Messages.Rj());

            // onSubmitted and the token are passed through to RunReductionAsync unchanged.
            return await Client.RunReductionAsync(ExitPlan, false, onSubmitted, CancelToken).ConfigureAwait(false);
        }
    }

    private sealed partial class CloseRequest
    {
        public LiveBrokerOwnedExitPlan<ProtoOATradeSide> ExitPlan;
        public InteractiveBrokersTwsClient Client;
        public ContractDetails Context;
        public Action Continuation;
        public CancellationToken CancelToken;
        public bool IsFinal;

        internal bool IsSymbolMatch(ProtoOAPosition position)
        {
            return position.PositionId == ExitPlan.SymbolId;
        }
    }
}
