/*
 * Helper objects for the TWS client. DelegateCache holds small functions that turn execution and
 * commission pairs into fee records, read fields from raw TWS rows held as object arrays, create
 * single-slot semaphores and lock objects, advance counters, check request-id ranges, and project
 * brackets, snapshots and owned entries. Their signatures take a key and, for the counters, a
 * current value, but none of the bodies read the key. The other nested classes carry state for
 * queries and callbacks. They filter orders and executions by the owner's AccountCode and
 * IsAllowedSecurityType, read summary rows by tag, register a tracker in ordersByRequestId, and
 * pair executions with entries in claimSlots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient,
    IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource,
    ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    private sealed partial class DelegateCache
    {
        internal LiveBrokerExecutionFee ToExecutionFee((ExecutionRecord, CommissionRecord) item)
        {
            // The commission amount is negated, so a commission of 1.25 becomes a fee of -1.25.
            // The currency is upper-cased with invariant rules, so "usd" becomes "USD"; a null
            // currency throws. The fee id is ComputeStableId applied to the execution's string id.
            return new LiveBrokerExecutionFee(ComputeStableId(item.Item1.Id), -item.Item2.Amount,
                item.Item2.Currency.ToUpperInvariant());
        }

        /// <summary>
        /// The requestId is ignored. Array.Empty returns one shared zero-length array, so no
        /// allocation happens per call.
        /// </summary>
        internal object[] CreateEmptyRow(int requestId)
        {
            return Array.Empty<object>();
        }

        internal bool HasKindTwo(object[] row)
        {
            // The row needs at least two elements, or indexing throws IndexOutOfRangeException.
            // The second element is converted with ValueReader.ToInt and compared against 2.
            return ValueReader.ToInt(row[1]) == 2;
        }

        internal decimal? ParseRowValue(object[] row)
        {
            // The row needs at least three elements; the third goes through ParseOptionalDecimal,
            // so the result can be null.
            return ParseOptionalDecimal(row[2]);
        }

        internal SemaphoreSlim CreateGate(string key)
        {
            // Initial and maximum count of 1 makes the semaphore a mutex that can be awaited;
            // releasing it while already free throws SemaphoreFullException. Each call returns a
            // new instance.
            return new SemaphoreSlim(1, 1);
        }

        internal SemaphoreSlim CreateGate2(string key)
        {
            return new SemaphoreSlim(1, 1);
        }

        internal SemaphoreSlim CreateGate3(string key)
        {
            return new SemaphoreSlim(1, 1);
        }

        internal bool HasPrice(double? price)
        {
            return price.HasValue;
        }

        internal decimal GetQuantity(ExecutionRecord execution)
        {
            return execution.Quantity;
        }

        internal decimal GetQuantity2(ExecutionRecord execution)
        {
            return execution.Quantity;
        }

        internal long IncrementSequence2(long key, long current)
        {
            // In the default unchecked context, 5 becomes 6 and long.MaxValue wraps to
            // long.MinValue.
            return current + 1L;
        }

        internal long IncrementSequence3(long key, long current)
        {
            return current + 1L;
        }

        internal object CreateLock(string key)
        {
            return new object();
        }

        internal object CreateLock2(string key)
        {
            return new object();
        }

        internal bool IsValidRequestId(long id)
        {
            // Accepts 1 through int.MaxValue, so a passing id can be cast to int without loss. For
            // example, 0 fails and 2147483648 fails.
            return id > 0L && id <= int.MaxValue;
        }

        internal long GetDealConid(DealRecord deal)
        {
            return deal.Conid;
        }

        internal long GetRowTimestamp(object[] row)
        {
            // The second element is read as text, with the resource message passed as ReadText's
            // second argument, and then handed to ParseCompactDateMillis.
            return ParseCompactDateMillis(ValueReader.ReadText(row[1], Resources.Messages.hy()));
        }

        internal SemaphoreSlim CreateGate4(string key)
        {
            return new SemaphoreSlim(1, 1);
        }

        internal int GetOrderRecordId(OrderRecord order)
        {
            return order.Id;
        }

        internal TaskCompletionSource<ProtoOAExecutionEvent> CreateCompletion(OrderRecord order)
        {
            // RunContinuationsAsynchronously keeps code awaiting this task from running inline on
            // the thread that sets the result.
            return new TaskCompletionSource<ProtoOAExecutionEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        internal bool IsFaulted(TaskCompletionSource<ProtoOAExecutionEvent> completion)
        {
            return completion.Task.IsFaulted;
        }

        internal bool IsRejectedCompletion(TaskCompletionSource<ProtoOAExecutionEvent> completion)
        {
            // IsCompletedSuccessfully is checked first, so Result is read only once a value
            // exists. A faulted, canceled or pending task therefore gives false instead of
            // throwing or blocking.
            return completion.Task.IsCompletedSuccessfully
                   && completion.Task.Result.ExecutionType == ProtoOAExecutionType.OrderRejected;
        }

        internal Task<ProtoOAExecutionEvent> GetTask(TaskCompletionSource<ProtoOAExecutionEvent> completion)
        {
            return completion.Task;
        }

        internal bool IsRejected(ProtoOAExecutionEvent executionEvent)
        {
            return executionEvent.ExecutionType == ProtoOAExecutionType.OrderRejected;
        }

        internal decimal GetQuantity3(ExecutionRecord execution)
        {
            return execution.Quantity;
        }

        internal long GetSnapshotOrderId(Trading.OrderSnapshot snapshot)
        {
            return snapshot.OrderId;
        }

        internal long GetProtectionOrderId(LiveBrokerProtectionOrder order)
        {
            return order.OrderId;
        }

        internal bool HasDecimal(decimal? value)
        {
            return value.HasValue;
        }

        internal bool IsOutOfRequestIdRange(long id)
        {
            // This is the exact negation of IsValidRequestId: true for 0, for negatives and for
            // anything above int.MaxValue.
            return id <= 0L || id > int.MaxValue;
        }

        internal SemaphoreSlim CreateGate5(string key)
        {
            return new SemaphoreSlim(1, 1);
        }

        internal bool IsPresent(OrderBracket bracket)
        {
            // A null bracket gives false, and the accessors below dereference the bracket, so they
            // need a non-null one.
            return bracket != null;
        }

        internal OrderBracket Identity(OrderBracket bracket)
        {
            return bracket;
        }

        internal int GetSide(OrderBracket bracket)
        {
            return bracket.Side;
        }

        internal long GetCreatedTicks(OrderBracket bracket)
        {
            return bracket.CreatedUtcTicks;
        }

        internal long GetBracketEntryOrderId(OrderBracket bracket)
        {
            return bracket.EntryOrderId;
        }

        internal long GetBracketEntryOrderId2(OrderBracket bracket)
        {
            return bracket.EntryOrderId;
        }

        internal long GetSnapshotEntryOrderId(Trading.OrderSnapshot snapshot)
        {
            return snapshot.EntryOrderId;
        }

        internal int GetSide2(OrderBracket bracket)
        {
            return bracket.Side;
        }

        internal LiveBrokerOwnedEntry ToOwnedEntry(OrderBracket bracket)
        {
            // The new entry starts with a filled volume of zero. For example, a bracket with
            // EntryOrderId 42 gives entry (42, 0).
            return new LiveBrokerOwnedEntry(bracket.EntryOrderId, 0L);
        }

        internal long GetOwnedOrderId(LiveBrokerOwnedEntry entry)
        {
            return entry.OrderId;
        }

        internal bool IsPrimaryRoleOrder(Trading.OrderSnapshot snapshot)
        {
            // Both the role and the order type must equal their resource strings. The string ==
            // operator compares ordinally and is case-sensitive.
            return snapshot.Role == Resources.Messages.CU() && snapshot.OrderType == Resources.Messages.Cu();
        }

        internal bool IsSecondaryRoleOrder(Trading.OrderSnapshot snapshot)
        {
            return snapshot.Role == Resources.Messages.CV() && snapshot.OrderType == Resources.Messages.Cv();
        }

        internal long IdentityId(long id)
        {
            return id;
        }

        internal object[] CreateFalseFlagRow2(int requestId)
        {
            return new object[] { false };
        }

        internal long GetLegEntryOrderId(AddLeg leg)
        {
            return leg.EntryOrderId;
        }

        internal string GetLegOcaGroup(AddLeg leg)
        {
            return leg.ExistingOcaGroup;
        }

        internal bool HasText(string value)
        {
            // Null, empty and whitespace-only strings all give false.
            return !string.IsNullOrWhiteSpace(value);
        }

        internal bool HasVolume(ReplacementOrder order)
        {
            // Only a strictly positive volume counts, so zero and negative volumes are excluded.
            return order.Volume > 0L;
        }

        internal int GetRoleRank(ReplacementOrder order)
        {
            // Orders whose role matches the same resource string used by IsPrimaryRoleOrder rank
            // 0, and every other role ranks 1. Sorting ascending by this rank puts those orders
            // first.
            return order.Role == Resources.Messages.CU() ? 0 : 1;
        }

        internal decimal GetQuantity4(ExecutionRecord execution)
        {
            return execution.Quantity;
        }

        internal bool HasStopPrice(LiveBrokerProtectionOrder order)
        {
            return order.StopPrice.HasValue;
        }

        internal bool HasLimitPrice(LiveBrokerProtectionOrder order)
        {
            return order.LimitPrice.HasValue;
        }

        internal long GetVolume(LiveBrokerProtectionOrder order)
        {
            return order.Volume;
        }

        internal decimal? GetStopPrice(LiveBrokerProtectionOrder order)
        {
            return order.StopPrice;
        }

        internal long GetVolume2(LiveBrokerProtectionOrder order)
        {
            return order.Volume;
        }

        internal decimal? GetLimitPrice(LiveBrokerProtectionOrder order)
        {
            return order.LimitPrice;
        }

        internal bool IsOutOfRangeOwnedEntry(LiveBrokerOwnedEntry entry)
        {
            // Same range rule as IsOutOfRequestIdRange, applied to the entry's OrderId.
            return entry.OrderId <= 0L || entry.OrderId > int.MaxValue;
        }

        internal long GetOwnedOrderId2(LiveBrokerOwnedEntry entry)
        {
            return entry.OrderId;
        }

        internal SemaphoreSlim CreateGate6(string key)
        {
            return new SemaphoreSlim(1, 1);
        }

        internal long GetBracketEntryOrderId3(OrderBracket bracket)
        {
            return bracket.EntryOrderId;
        }

        internal long GetSnapshotEntryOrderId2(Trading.OrderSnapshot snapshot)
        {
            return snapshot.EntryOrderId;
        }

        internal long GetOwnedOrderId3(LiveBrokerOwnedEntry entry)
        {
            return entry.OrderId;
        }

        internal long GetOwnedOrderId4(LiveBrokerOwnedEntry entry)
        {
            return entry.OrderId;
        }

        internal long GetOwnedOrderId5(LiveBrokerOwnedEntry entry)
        {
            return entry.OrderId;
        }

        internal LiveBrokerOwnedEntryDto ToDto(LiveBrokerOwnedEntry entry)
        {
            // Copies both OrderId and FilledVolume, and FromDto copies them back, so an entry and
            // its DTO convert both ways without losing either value.
            return new LiveBrokerOwnedEntryDto { OrderId = entry.OrderId, FilledVolume = entry.FilledVolume };
        }

        internal LiveBrokerOwnedEntryDto ToDto2(LiveBrokerOwnedEntry entry)
        {
            return new LiveBrokerOwnedEntryDto { OrderId = entry.OrderId, FilledVolume = entry.FilledVolume };
        }

        internal long IncrementSequence4(long key, long current)
        {
            return current + 1L;
        }

        internal Task CompleteImmediately(CancellationToken cancellationToken)
        {
            // Returns an already completed task; the token is not observed, so cancellation has no
            // effect here.
            return Task.CompletedTask;
        }

        internal long GetOwnedOrderId6(LiveBrokerOwnedEntry entry)
        {
            return entry.OrderId;
        }

        internal long IdentityId2(long id)
        {
            return id;
        }

        internal bool HasVolume2(ReplacementOrder order)
        {
            return order.Volume > 0L;
        }

        internal SemaphoreSlim CreateGate7(string key)
        {
            return new SemaphoreSlim(1, 1);
        }

        internal long GetDtoOrderId(LiveBrokerOwnedEntryDto dto)
        {
            return dto.OrderId;
        }

        internal LiveBrokerOwnedEntry FromDto(LiveBrokerOwnedEntryDto dto)
        {
            return new LiveBrokerOwnedEntry(dto.OrderId, dto.FilledVolume);
        }

        internal object[] CreateFalseFlagRow3(int requestId)
        {
            return new object[] { false };
        }
    }

    /// <summary>
    /// Summary rows are kept by tag. Element 1 of a row is compared with the owner's account code,
    /// and element 3 holds the value text.
    /// </summary>
    private sealed class AccountSummaryState
    {
        public InteractiveBrokersTwsClient Owner;
        public Dictionary<string, object[]> SummaryByTag;

        internal bool IsOwnAccountRow(object[] row)
        {
            // The second element is converted to invariant text and compared ordinally with
            // Owner.AccountCode.
            return ValueReader.ToInvariantString(row[1]) == Owner.AccountCode;
        }

        internal decimal? ReadValue(string tag)
        {
            // A missing tag gives null rather than throwing.
            if (!SummaryByTag.TryGetValue(tag, out var row))
            {
                return null;
            }

            // NumberStyles.Float allows a sign, a decimal point and an exponent but not thousands
            // separators. So "1234.5" parses, "1e3" gives 1000, and "1,234.5" fails and gives
            // null.
            if (decimal.TryParse(ValueReader.ToInvariantString(row[3]), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }

            return null;
        }

        internal object[] BuildRequest(int requestId)
        {
            // The request array holds the request id, the owner's account code and a resource
            // string, in that order.
            return new object[] { requestId, Owner.AccountCode, Resources.Messages.cl() };
        }
    }

    private sealed class ReconcileContext
    {
        public HashSet<long> activeIds;
        public InteractiveBrokersTwsClient owner;
        public Func<TrackedOrder, bool> activeOrderFilter;

        internal bool IsClosedActiveOrder(TrackedOrder order)
        {
            // An order qualifies only when all four checks pass. The activeIds lookup runs first,
            // so ids not in the set skip the status and account checks.
            return activeIds.Contains(order.Id)
                   && IsTerminalOrderStatus(order.Status)
                   && order.Account == owner.AccountCode
                   && owner.IsAllowedSecurityType(order.SecurityType);
        }
    }

    private sealed class OrderQuery
    {
        public InteractiveBrokersTwsClient Owner;
        public long FromTicks;
        public long ToTicks;

        internal bool Matches(TrackedOrder order)
        {
            // Both tick bounds are inclusive. With FromTicks 100 and ToTicks 200, Updated values
            // of 100 and 200 match but 201 does not.
            return order.Account == Owner.AccountCode
                   && Owner.IsAllowedSecurityType(order.SecurityType)
                   && order.Updated >= FromTicks
                   && order.Updated <= ToTicks;
        }
    }

    private sealed class OrderMatch
    {
        public string Reference;

        internal bool Matches(OrderRecord order)
        {
            // The comparison is ordinal and case-sensitive; a null Reference matches only orders
            // whose Reference is also null.
            return order.Reference == Reference;
        }
    }

    private sealed class DealFilter
    {
        public InteractiveBrokersTwsClient Owner;
        public long AccountId;
        public long Ctid;
        public Func<ExecutionRecord, bool> filter;

        internal bool Matches(ExecutionRecord execution)
        {
            // Besides the account and security-type checks, the execution Timestamp must lie
            // inclusively between the AccountId field as the lower bound and the Ctid field as the
            // upper bound.
            return execution.Account == Owner.AccountCode
                   && Owner.IsAllowedSecurityType(execution.SecurityType)
                   && execution.Timestamp >= AccountId
                   && execution.Timestamp <= Ctid;
        }
    }

    private sealed class PositionSubscriptionState
    {
        public int RequestId;
        public InteractiveBrokersTwsClient Owner;
        public LiveSymbolTracker Tracker;
        public TwsObject Request;
        public Func<string, bool> unclaimedFilter;

        /// <summary>
        /// This has a side effect: it records the id and maps it to the Tracker, replacing any
        /// Tracker already held under that id. Calling it twice leaves both ids mapped.
        /// </summary>
        internal object[] BuildRequestArgs(int id)
        {
            RequestId = id;
            Owner.ordersByRequestId[id] = Tracker;
            return new object[] { id, Request };
        }

        internal bool IsPending(string key)
        {
            // True when the key is absent from the owner's claimSlots.
            return !Owner.claimSlots.ContainsKey(key);
        }
    }

    private sealed class ExecutionFeeRequest
    {
        public InteractiveBrokersTwsClient owner;
        public HashSet<long> executionIds;

        internal bool IsRequested(ExecutionRecord execution)
        {
            // The raw execution id is turned into a stable id with ComputeStableId before the
            // lookup, so executionIds must hold stable ids, not raw ids.
            return execution.Account == owner.AccountCode
                   && owner.IsAllowedSecurityType(execution.SecurityType)
                   && executionIds.Contains(ComputeStableId(execution.Id));
        }

        internal bool HasCommission(ExecutionRecord execution)
        {
            // Looks up the raw execution id in claimSlots, not the stable id.
            return owner.claimSlots.ContainsKey(execution.Id);
        }

        internal (ExecutionRecord, CommissionRecord) PairWithCommission(ExecutionRecord execution)
        {
            // The claimSlots indexer throws KeyNotFoundException for a missing id, so
            // HasCommission must return true for the execution before this is called.
            return (execution, owner.claimSlots[execution.Id]);
        }
    }

    private sealed partial class ExecutionResultHolder
    {
        public ProtoOATradeSide side;
        /// <summary>
        /// Nullable, so an unset value is kept apart from an explicit false.
        /// </summary>
        public bool? optionalFlag;
        public bool flag;
        public string note;
    }
}
