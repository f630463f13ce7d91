/*
 * Holds a close-position routine and a set of small helper classes that each capture a few values
 * and expose one matching, selecting or argument-building method. CloseAsync connects and
 * initializes the client, then fetches positions and picks one. It checks the requested volume and
 * trade side against that position and passes an exit plan to RunReductionAsync. The filter
 * classes compare records field by field against their captured values. The selectors keep the
 * newer of two records, and the request classes build object arrays whose first element is the
 * request id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using Resources;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource,
    ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    private sealed partial class ClosePositionClosure
    {
        /// <summary>
        /// The steps run in a fixed order: connect, initialize, read positions, then reduce.
        /// onSubmitted is not called here but handed straight to RunReductionAsync, and its result
        /// is returned as is.
        /// </summary>
        internal async Task<ProtoOAExecutionEvent> CloseAsync(Action onSubmitted)
        {
            await Client.ConnectAsync(CancelToken).ConfigureAwait(false);
            await Client.InitializeAsync(CancelToken).ConfigureAwait(false);

            IReadOnlyList<ProtoOAPosition> positions = await Client.GetPositionsAsync(CancelToken).ConfigureAwait(false);
            // The ??= stores the predicate in PositionFilter on the first call, so later calls
            // reuse whatever delegate is already there. If no position matches, an
            // InvalidOperationException is thrown before any volume check.
            ProtoOAPosition position = positions.FirstOrDefault(PositionFilter ??= MatchesPosition) ?? throw new InvalidOperationException(Messages.Re());

            // When Volume is null, the whole open volume is closed. Otherwise it is used as
            // the requested volume.
            long volume = Volume ?? position.TradeData.Volume;

            // The volume must lie in 1..open volume. With an open volume of 1000, a request of
            // 1000 closes everything, while 0 or 1500 throws.
            if (volume <= 0L || volume > position.TradeData.Volume)
            {
                throw new ArgumentOutOfRangeException(Messages.hb());
            }

            ProtoOATradeSide side = position.TradeData.TradeSide;

            // A null TradeSide skips this check, so a position on either side is accepted.
            if (TradeSide.HasValue && TradeSide.Value != side)
            {
                throw new InvalidOperationException(Messages.qm());
            }

            // The closing order takes the opposite side, so a Buy position is closed with a Sell.
            ProtoOATradeSide closeSide = side == ProtoOATradeSide.Buy ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy;
            // The plan carries both the requested volume and the position's full open volume. It
            // has no owned entries and keeps the position's label and comment.
            LiveBrokerOwnedExitPlan<ProtoOATradeSide> plan = new(PositionId, closeSide, volume, position.TradeData.Volume, 0L,
                Array.Empty<LiveBrokerOwnedEntry>(), position.TradeData.Label, position.TradeData.Comment, null);

            return await Client.RunReductionAsync(plan, true, onSubmitted, CancelToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Holds the keys for three separate matches: order records by reference and conid, tracked
    /// orders by account and perm id, and executions by order id plus ExpectedRecord's fields.
    /// </summary>
    private sealed class OrderFilterContext
    {
        public string Reference;
        public long Conid;
        public InteractiveBrokersTwsClient Owner;
        public long PermId;
        public long OrderId;
        public TrackedOrder ExpectedRecord;
        public string Account;

        internal bool Matches(OrderRecord record)
        {
            return record.Reference == Reference && record.Conid == Conid;
        }

        internal bool Matches(TrackedOrder order)
        {
            // The PermId > 0 check means an unassigned perm id of zero never matches, even
            // against orders that also carry zero.
            return order.Account == Owner.AccountCode && order.PermId == PermId && PermId > 0L;
        }

        /// <summary>
        /// ExpectedRecord must be set before this runs. All five fields must be equal, so an
        /// execution with the right order id but another client id is rejected.
        /// </summary>
        internal bool Matches(ExecutionRecord execution)
        {
            return execution.OrderId == OrderId
                && execution.ClientId == ExpectedRecord.ClientId
                && execution.Account == Account
                && execution.Conid == ExpectedRecord.Conid
                && execution.Reference == ExpectedRecord.Reference;
        }
    }

    private sealed class MessageContext
    {
        public int NativeId;
        public int ClientId;

        /// <summary>
        /// A native id matches only together with its client id, so equal native ids from two
        /// clients stay apart.
        /// </summary>
        internal bool Matches(TrackedOrder order)
        {
            return order.NativeId == NativeId && order.ClientId == ClientId;
        }
    }

    private sealed class OrderIdFilter
    {
        public long OrderId;

        internal bool Matches(ExecutionRecord execution)
        {
            return execution.OrderId == OrderId;
        }
    }

    private sealed class CloseOrderFilter
    {
        public TrackedOrder OrderRecord;
        public long EntryOrderId;
        public Func<LiveBrokerOwnedEntryDto, bool> EntryPredicate;

        /// <summary>
        /// MatchesCloseOrder and IsCloseOrderOf run the same comparison against OrderRecord's
        /// native id, which must not be null.
        /// </summary>
        internal bool MatchesCloseOrder(CloseOrder closeOrder)
        {
            return closeOrder.CloseOrderId == OrderRecord.NativeId;
        }

        internal bool IsCloseOrderOf(CloseOrder closeOrder)
        {
            return closeOrder.CloseOrderId == OrderRecord.NativeId;
        }

        internal bool MatchesEntryOrderId(LiveBrokerOwnedEntryDto entry)
        {
            return entry.OrderId == EntryOrderId;
        }
    }

    private sealed class SearchRequest
    {
        public ContractDescriptor Contract;
        public string SymbolText;

        internal object[] BuildRow(int requestId)
        {
            // When the contract type equals Messages.f(), the contract's own symbol is used.
            // Otherwise SymbolText is trimmed, so it must be non-null on that path.
            return new object[] { requestId, Contract.Type == Messages.f() ? Contract.Symbol : SymbolText.Trim() };
        }
    }

    private sealed class LatestRecordSelector
    {
        public OrderRecord CurrentRecord;

        /// <summary>
        /// The key argument is unused. A tie keeps the existing record: with Updated 5 against 5,
        /// existing wins, and only a strictly later CurrentRecord replaces it.
        /// </summary>
        internal OrderRecord PickLatest(int key, OrderRecord existing)
        {
            return CurrentRecord.Updated <= existing.Updated ? existing : CurrentRecord;
        }
    }

    private sealed class LatestObservedSelector
    {
        public TrackedOrder CurrentObserved;

        /// <summary>
        /// ObservedAt decides first. Updated breaks the choice only when both ObservedAt values are
        /// zero: ObservedAt 0 and 0 with Updated 7 against 3 picks the current order. An existing
        /// order with ObservedAt 10 beats a current one with 0 whatever Updated says.
        /// </summary>
        internal TrackedOrder PickLatestObserved(long key, TrackedOrder existing)
        {
            if (CurrentObserved.ObservedAt > existing.ObservedAt)
            {
                return CurrentObserved;
            }

            if (CurrentObserved.ObservedAt == 0L && existing.ObservedAt == 0L && CurrentObserved.Updated > existing.Updated)
            {
                return CurrentObserved;
            }

            return existing;
        }
    }

    private sealed class SymbolIdFilter
    {
        public long SymbolId;

        internal bool MatchesSymbol(MarketDataSubscription subscription)
        {
            return subscription.SymbolId == SymbolId;
        }
    }

    private sealed class PendingIdSet
    {
        public HashSet<long> SymbolIds;
        public Func<MarketDataSubscription, bool> SymbolPredicate;

        /// <summary>
        /// SymbolIds must be non-null. A subscription matches when its SymbolId is in the set.
        /// </summary>
        internal bool ContainsSymbol(MarketDataSubscription subscription)
        {
            return SymbolIds.Contains(subscription.SymbolId);
        }
    }

    private sealed class TrendbarRequestContext
    {
        public ContractDetails Contract;
        public string BarSize;
    }

    private sealed class BarRequest
    {
        public string EndTime;
        public string Duration;
        public string BarType;
        public TrendbarRequestContext Context;

        internal object[] BuildArguments(int requestId)
        {
            // EndTime, Duration, BarSize and BarType go in as given, and the four trailing values
            // are fixed for every request.
            return new object[] { requestId, Context.Contract.Request, EndTime, Duration, Context.BarSize, BarType, 0, 2, false, null };
        }
    }

    private sealed class CtidFilter
    {
        public long ExpectedHash;

        /// <summary>
        /// Reads a nested member two levels deep and compares it as a long.
        /// ContractState.MatchesKey runs the same path against ExpectedKey.
        /// </summary>
        internal bool MatchesHash(object row)
        {
            return ValueReader.ToLong(ValueReader.ReadMember(ValueReader.ReadMember(row, Messages.iS()), Messages.hq())) == ExpectedHash;
        }
    }

    private sealed class ContractState
    {
        public long ExpectedKey;

        internal bool MatchesKey(object row)
        {
            return ValueReader.ToLong(ValueReader.ReadMember(ValueReader.ReadMember(row, Messages.iS()), Messages.hq())) == ExpectedKey;
        }
    }

    private sealed partial class OrderContext
    {
        public InteractiveBrokersTwsClient Client;
        public BrokerEntryProtection Protection;
        public CancellationToken CancelToken;
        public long SymbolId;
        public bool? EnableExtendedHours;
        public ProtoOATradeSide TradeSide;
        public long Volume;
        public ProtoOAOrderType OrderType;
        public double? LimitPrice;
        public double? StopPrice;
        public string Label;
        public string Comment;
        public Func<ProtoOAPosition, bool> PositionPredicate;

        internal bool MatchesPosition(ProtoOAPosition position)
        {
            return position.PositionId == SymbolId;
        }
    }
}
