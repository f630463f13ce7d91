/*
 * Works out how much position an exit should reduce and hands a broker-owned reduction plan to the
 * broker. TouchActiveSession refreshes the stored connection sessions that match a live entry and
 * symbol. GetFilledVolume totals filled opposite-side entry exposure from local engine orders and
 * from broker-reported position entries, counting each order id once. ReducePosition reads owned
 * entries and the pre-exit holder volume while holding the session's EngineGate, then releases it.
 * It then records a pending reduction request keyed by the engine order id and passes the send to
 * ExitAfterBrokerIdentity.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Contracts;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine;
using WELVORO.Optimization;
using WELVORO.Screener;
using ModelContextProtocol.Client;
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : WELVORO.Api.Services.AccountFigures.IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Touches every stored session that shares this entry's connection key, is active, has not
    /// expired as of now and is on the given symbol id, and returns true if at least one matched;
    /// with no sessions stored it returns false before computing the key.
    /// </summary>
    private bool TouchActiveSession(LiveSessionEntry session, long symbolId)
    {
        string ConnectionKey;
        DateTime Now;
        bool Exists;
        if (this.Sessions.IsEmpty)
            return false;
        ConnectionKey = GetConnectionKey(session);
        Now = DateTime.UtcNow;
        Exists = false;
        {
            IEnumerator<ConnectionSession> Streams = this.Sessions.Values.GetEnumerator();
            try
            {
                while (true)
                {
                    while (Streams.MoveNext())
                    {
                        ConnectionSession Current;
                        Current = Streams.Current;
                        if (Current.ConnectionKey != ConnectionKey)
                            continue;
                        if (!Current.Active)
                            continue;
                        // Expiry is inclusive: a session whose ExpiresAtUtc equals the current
                        // time is treated as expired.
                        if (Current.ExpiresAtUtc <= Now)
                            continue;
                        if (Current.SymbolId != symbolId)
                            continue;
                        Exists = true;
                        // The loop keeps going after a match, so all matching sessions are
                        // touched, not just the first.
                        Current.Touch();
                    }
                    break;
                }
            }
            finally
            {
                if (Streams != null)
                {
                    while (true)
                    {
                        while (Streams is not null)
                        {
                            Streams.Dispose();
                            break;
                        }
                        break;
                    }
                }
            }
        }
        return Exists;
    }

    /// <summary>
    /// Returns the filled quantity, in native units, of entry orders on this symbol whose direction
    /// differs from `direction`, plus matching broker-reported entries; 0 when nothing qualifies.
    /// </summary>
    private static decimal GetFilledVolume(LiveSessionEntry session, BacktestEngine engine, Symbol symbol, OrderDirection direction)
    {
        int CloseDirection;
        LiveBrokerQuantityContract Quantity;
        DateTime? MuteStartedAtUtc;
        VirtualAllocation BrokerAllocation;
        HashSet<long> CountedOrders;
        decimal Exposure;
        VirtualAllocation? Allocation;
        Order Order;
        TrackedOrder TrackedOrder;
        DateTime OrderOpenedAtUtc;
        long? OrderId;
        // CloseDirection is the sign of the exposure being counted: a Buy counts short (-1)
        // exposure, a Sell counts long (+1).
        if (direction == OrderDirection.Buy)
            CloseDirection = -1;
        else
            CloseDirection = 1;
        Quantity = session.QuantityContract;
        Allocation = session.BrokerBackedVirtualAllocation;
        if (!Allocation.HasValue)
        {
            MuteStartedAtUtc = null;
        }
        else
        {
            BrokerAllocation = Allocation.GetValueOrDefault();
            if (BrokerAllocation.SignedQuantityLots == 0m)
            {
                MuteStartedAtUtc = null;
            }
            else
            {
                // The time cutoff applies only when a broker-backed allocation exists, is nonzero
                // and lies on the counted side; it starts two seconds before the allocation
                // opened. Example: allocation opened at t=5s gives cutoff t=3s, so an order opened
                // at t=2s is skipped and one at t=3s is counted.
                if (Math.Sign(BrokerAllocation.SignedQuantityLots) != CloseDirection)
                    MuteStartedAtUtc = null;
                else
                    MuteStartedAtUtc = BrokerAllocation.OpenedAtUtc - TimeSpan.FromSeconds(2);
            }
        }
        // The id set is shared by both passes, so an id already counted from a local order is not
        // added again from PositionEntryExposures, and duplicate broker ids among local orders
        // count once.
        CountedOrders = new HashSet<long>();
        Exposure = 0m;
        {
            IEnumerator<Order> LocalOrders = engine.Orders.AllOrders.GetEnumerator();
            try
            {
                while (true)
                {
                    while (LocalOrders.MoveNext())
                    {
                        Order = LocalOrders.Current;
                        if (Order.Symbol != symbol)
                            continue;
                        if (Order.Intent != OrderIntent.Entry)
                            continue;
                        if (Order.Direction == direction)
                            continue;
                        if (Order.FilledQuantity <= 0m)
                            continue;
                        // Only orders this session tracks with a positive broker order id count;
                        // untracked or unsent orders are skipped.
                        if (!session.TrackedOrders.TryGetValue(Order.Id, out TrackedOrder))
                            continue;
                        OrderId = TrackedOrder.CTraderOrderId;
                        if (!OrderId.HasValue)
                            continue;
                        if (OrderId.GetValueOrDefault() <= 0L)
                            continue;
                        // The open time falls back from last fill, to first fill, to submission
                        // time.
                        if (Order.LastFillTime.HasValue)
                            OrderOpenedAtUtc = Order.LastFillTime.GetValueOrDefault();
                        else if (Order.FilledTime.HasValue)
                            OrderOpenedAtUtc = Order.FilledTime.GetValueOrDefault();
                        else
                            OrderOpenedAtUtc = Order.SubmittedTime;
                        if (MuteStartedAtUtc.HasValue)
                        {
                            if (OrderOpenedAtUtc < MuteStartedAtUtc.Value)
                                continue;
                        }
                        if (!CountedOrders.Add(OrderId.Value))
                            continue;
                        Exposure += Order.FilledQuantity;
                    }
                    break;
                }
            }
            finally
            {
                if (LocalOrders != null)
                {
                    while (true)
                    {
                        while (LocalOrders is not null)
                        {
                            LocalOrders.Dispose();
                            break;
                        }
                        break;
                    }
                }
            }
        }
        // Broker-reported entries are added only when a quantity contract exists to convert their
        // transport volume; without one only local orders count.
        if (Quantity != null)
        {
            {
                IEnumerator<KeyValuePair<long, (int SourceSign, long Volume)>> Entries = session.PositionEntryExposures.GetEnumerator();
                try
                {
                    while (true)
                    {
                        while (Entries.MoveNext())
                        {
                            KeyValuePair<long, (int SourceSign, long Volume)> Entry = Entries.Current;
                            long EntryOrderId = Entry.Key;
                            int SourceSign = Entry.Value.SourceSign;
                            long Volume = Entry.Value.Volume;
                            if (SourceSign != CloseDirection)
                                continue;
                            if (Volume <= 0L)
                                continue;
                            if (!CountedOrders.Add(EntryOrderId))
                                continue;
                            Exposure += Quantity.ConvertTransportToNative(Volume);
                        }
                        break;
                    }
                }
                finally
                {
                    if (Entries != null)
                    {
                        while (true)
                        {
                            while (Entries is not null)
                            {
                                Entries.Dispose();
                                break;
                            }
                            break;
                        }
                    }
                }
            }
        }
        return Exposure;
    }

    /// <summary>
    /// Builds a broker-owned exit plan for this order and returns the task from
    /// ExitAfterBrokerIdentity without awaiting it; every throw here happens before the pending
    /// request is recorded.
    /// </summary>
    private Task<ProtoOAExecutionEvent> ReducePosition(LiveSessionEntry session, Order order, ProtoOATradeSide closingSide, long volume, string label, string comment, CancellationToken cancellationToken)
    {
        ReductionState State = new ReductionState();
        LiveBrokerOwnedEntry[] Entries;
        long? HolderVolumeBeforeExit;
        long[] EntryOrderIds;
        long OppositeHeldVolume;
        object EngineGate;
        bool LockTaken;
        BacktestEngine Engine;
        Symbol SessionSymbol;
        int CloseDirection;
        int ExchangeSign;
        decimal HeldLots;
        decimal? BrokerBackedLots;
        bool? AlgorithmClose;

        State.CancellationToken = cancellationToken;
        // Fails at once when the broker client lacks owned-position reduction, before the engine
        // lock is taken.
        if (!LiveBrokerCapabilities.TryGet<ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>>((object)session.BrokerClient, out State.Reducer))
            throw LiveBrokerExitNotSentException.Because(new NotSupportedException("Broker-owned consumer position-entry reduction is unavailable."), false);

        EngineGate = session.EngineGate;
        LockTaken = false;
        try
        {
            // Owned entries and the pre-exit holder volume are read under EngineGate so both come
            // from one engine state; the finally releases the lock even when a throw occurs
            // inside.
            Monitor.Enter(EngineGate, ref LockTaken);
            Engine = session.Engine ?? throw LiveBrokerExitNotSentException.Because(new System.IO.InvalidDataException("WELVORO simulation state is unavailable."), false);
            SessionSymbol = GetSessionSymbol(session);
            CloseDirection = order.Direction == OrderDirection.Buy ? -1 : 1;
            try
            {
                Entries = CollectOwnedEntries(session, Engine, SessionSymbol, order.Direction, CloseDirection);
            }
            catch (System.IO.InvalidDataException ex)
            {
                throw LiveBrokerExitNotSentException.Because(ex, false);
            }
            HolderVolumeBeforeExit = ResolvePositionVolume(session, Engine, SessionSymbol, CloseDirection);
        }
        finally
        {
            if (LockTaken)
                Monitor.Exit(EngineGate);
        }

        EntryOrderIds = Entries.Select(entry => entry.OrderId).ToArray();

        // ExchangeSign is -1 when the closing side is Sell and +1 otherwise, and selects which
        // held lots count as opposite volume.
        ExchangeSign = closingSide == ProtoOATradeSide.Sell ? -1 : 1;
        HeldLots = this.GetHeldLots(session, ExchangeSign);
        BrokerBackedLots = GetBrokerBackedLots(session);
        // Broker-backed lots are added only on the same sign. Example: ExchangeSign -1, held 1.5,
        // broker-backed -0.5 gives 2.0; broker-backed +0.5 would be ignored.
        if (BrokerBackedLots.HasValue && Math.Sign(BrokerBackedLots.GetValueOrDefault()) == ExchangeSign)
            HeldLots += Math.Abs(BrokerBackedLots.GetValueOrDefault());

        // With no positive held lots the volume is 0 and no quantity contract is required.
        if (HeldLots > 0m)
            OppositeHeldVolume = RequireQuantityContract(session).ConvertLotsToTransport(HeldLots, session.Symbol.ToString());
        else
            OppositeHeldVolume = 0L;

        // Stored under the engine order id, replacing any earlier pending request for that order,
        // and written before the exit is started.
        session.PendingReductionRequests[order.Id] = new LiveBrokerOwnedPositionReductionRequest
        {
            SymbolId = session.BrokerSymbolId,
            ClosingSide = (int)closingSide,
            Volume = volume,
            EntryOrderIds = EntryOrderIds.ToList(),
            HolderVolumeBeforeExit = HolderVolumeBeforeExit,
            Entries = Entries.Select(entry => entry.ToDto()).ToList(),
            OppositeHeldVolume = OppositeHeldVolume,
            Label = label,
            Comment = comment
        };

        // AlgorithmClose has three states: null when the session does not track platform closes,
        // otherwise whether this order is a platform close.
        if (!TracksPlatformClose(session))
            AlgorithmClose = null;
        else
            AlgorithmClose = IsPlatformClose(session, order);

        // The plan must be set on State before its ExecuteAsync is handed over, since that
        // delegate runs with State's reducer, plan and cancellation token.
        State.Plan = new LiveBrokerOwnedExitPlan<ProtoOATradeSide>(session.BrokerSymbolId, closingSide, volume, HolderVolumeBeforeExit, OppositeHeldVolume, Entries, label, comment, AlgorithmClose);
        return this.ExitAfterBrokerIdentity(session, session.BrokerSymbolId, new Func<Task<ProtoOAExecutionEvent>>(State.ExecuteAsync));
    }
}
