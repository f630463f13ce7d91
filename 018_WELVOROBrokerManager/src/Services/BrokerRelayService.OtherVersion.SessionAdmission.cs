/*
 * Manages relay sessions for one broker relay service: admitting a broker identity, wiring a
 * connected broker client's events into a session, and holding spot prices per symbol.
 * DisconnectAllOtherSessions and ReserveNextCTraderAdmissionUtc each change shared state under a
 * lock, and admission slots come from a clock aligned to cTrader's admission window.
 * WireClientEvents sends minute bars and spot restorations straight out, pushes faults and
 * transport loss to the thread pool, and queues execution, order-error and position messages for
 * the session observer. Spot events go through EnqueueSpot, which buffers them for any symbol that
 * AcquireSpotHolds has placed on hold.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.CTrader.Api.Connect;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    /// <summary>
    /// Removes every session other than the given identity and subtracts its
    /// buffered ticks from the shared total.
    /// </summary>
    private void DisconnectAllOtherSessions(string brokerId)
    {
        lock (vh)
        {
            // The keys are copied into a list first, so entries are removed only after the
            // enumeration ends. The identity comparison ignores case, so a key differing from
            // brokerId only by letter case is kept.
            List<string> observedBrokerIds = [.. vi
                .Where(entry => !entry.Key.Equals(brokerId, StringComparison.OrdinalIgnoreCase))
                .Select(entry => entry.Key)];

            foreach (string observedBrokerId in observedBrokerIds)
            {
                var disconnectedSession = vi[observedBrokerId];
                vi.Remove(observedBrokerId);
                vl -= disconnectedSession.Ticks.Length;
            }
        }
    }

    /// <summary>
    /// Allowed inputs are startTicks ≥ 0, endTicks ≥ startTicks, iterations from 1 to 8192
    /// inclusive, and iterationBudget ≥ 0, so a zero budget passes. For example, (0, 0, 8192, 0)
    /// passes, while iterations 8193 throws.
    /// </summary>
    private static void ValidateConnectWaitPolicy(long startTicks, long endTicks, int iterations, int iterationBudget)
    {
        if (startTicks < 0 || endTicks < startTicks)
            throw new ArgumentOutOfRangeException("The overall broker connect timeout must be positive.");
        if (iterations <= 0 || iterations > 8192)
            throw new ArgumentOutOfRangeException("The broker connect wait requires at least one iteration.");
        if (iterationBudget < 0)
            throw new ArgumentOutOfRangeException("Each broker connect wait must have a positive iteration budget.");
    }

    /// <summary>
    /// Reserves the next cTrader admission slot, aligned to the admission window
    /// plus the clock allowance, and records the observed failure, if any.
    /// </summary>
    private DateTime ReserveNextCTraderAdmissionUtc(string brokerId, CTraderConnectException? final)
    {
        long attemptWindow = CTraderConnect.AdmissionWindow.Ticks;
        DateTime candidateUtc = CTraderAdmissionUtcNow();
        // Rounds the current time down to a window boundary and adds one whole window, so the slot
        // is always strictly later. With a window of 10 ticks, 23 gives 30 and 30 gives 40; the
        // clock allowance is then added.
        DateTime attemptUtc = new(
            candidateUtc.Ticks - (candidateUtc.Ticks % attemptWindow) + attemptWindow,
            DateTimeKind.Utc);
        attemptUtc += CTraderConnect.AdmissionClockAllowance;

        lock (vn)
        {
            if (final is not null)
            {
                // A failure replaces any earlier entry for this broker and is tagged with a value
                // from Interlocked.Increment, so later failures get larger numbers.
                vp[brokerId] = (
                    Interlocked.Increment(ref vq),
                    final);
            }
            else
            {
                // Without a failure, TryAdd leaves an existing entry for the broker unchanged and
                // only adds a default one.
                vp.TryAdd(
                    brokerId,
                    default);
            }

            // The stored slot only moves forward, so concurrent or later calls never get an
            // earlier time than a previous call, even if the clock reading goes back.
            if (attemptUtc > vo)
                vo = attemptUtc;

            return vo;
        }
    }

    /// <summary>
    /// Aligns the session's observed upstream transport generation with the
    /// broker client's current transport health, once.
    /// </summary>
    private static void AlignObservedUpstreamTransportGeneration(RelaySession session)
    {
        if (session.BrokerClient is not IRelayUpstreamTransportHealthSource transportHealthSource)
            return;

        // Health is read outside the lock; only the compare-and-set runs under UpstreamStateSync.
        var transportHealth = transportHealthSource.GetTransportHealth();
        lock (session.UpstreamStateSync)
        {
            // Zero marks the generation as unset, so only the first alignment takes effect and
            // later calls leave it alone.
            if (session.ObservedUpstreamTransportGeneration == 0)
                session.ObservedUpstreamTransportGeneration = transportHealth.Generation;
        }
    }

    /// <summary>
    /// Subscribes the session to the broker client's events.
    /// </summary>
    private void WireClientEvents(RelaySession session)
    {
        if (session.BrokerClient is ILiveBrokerMinuteBarStream minuteBarStream)
        {
            // Each handler is stored on the session before subscribing; C# removes an event
            // handler only when given the same delegate instance.
            session.MinuteBarHandler = (_, bar) => SendData(session, bar);
            minuteBarStream.MinuteBarReceived += session.MinuteBarHandler;
        }

        if (session.BrokerClient is ILiveBrokerMarketDataContinuitySource continuitySource)
        {
            session.MarketDataFaultHandler = (_, fault) =>
            {
                // Fault and transport-loss handling start on the thread pool, and the returned
                // task is not awaited, so the client's event-raising thread does not wait for it.
                Task.Run(() => HandleMarketDataFaultAsync(session, fault));
            };

            continuitySource.MarketDataStreamFaulted += session.MarketDataFaultHandler;
        }

        if (session.BrokerClient is IRelayUpstreamTransportHealthSource healthSource)
        {
            session.SpotSubscriptionRestoredHandler = (_, restoration) =>
            {
                SendData(session, restoration);
            };

            healthSource.SpotSubscriptionRestored += session.SpotSubscriptionRestoredHandler;

            session.TransportLostHandler =
                (_, transportLost) => Task.Run(() => HandleTransportLostAsync(
                    session,
                    new InvalidOperationException($"The broker transport closed by {transportLost.Reason}.")));
            healthSource.TransportLost += session.TransportLostHandler;
        }

        // Position changes are subscribed only when the client supports account positions and
        // reports that it pushes them.
        if (LiveBrokerCapabilities.TryGet<ILiveBrokerAccountPositions>(session.BrokerClient, out var accountPositions)
            && accountPositions.PushesAccountPositions)
        {
            accountPositions.AccountPositionChanged += session.AccountPositionChangedHandler =
                (_, position) => EnqueueSessionObserverMessage(session, position);
        }

        session.SpotHandler = (_, message) => EnqueueSpot(session, message);
        session.ExecutionHandler = (_, message) => EnqueueSessionObserverMessage(session, message);
        session.OrderErrorHandler = (_, message) => EnqueueSessionObserverMessage(session, message);

        session.BrokerClient.ExecutionEventReceived += session.ExecutionHandler;
        session.BrokerClient.OrderErrorEventReceived += session.OrderErrorHandler;
        session.BrokerClient.SpotEventReceived += session.SpotHandler;

        // The observer starts only after every subscription above is in place.
        BeginSessionObserver(session);
    }

    /// <summary>
    /// Buffers a spot event while its symbol is held, otherwise hands it to the
    /// session observer. An overflowing hold faults the session.
    /// </summary>
    private void EnqueueSpot(RelaySession session, ProtoOASpotEvent spot)
    {
        const int maxBufferedSpots = 4096;
        bool overflowed = false;

        lock (session.SpotHoldSync)
        {
            // A hold entry exists while any lease covers the symbol. Spots for held symbols are
            // kept in arrival order.
            if (session.SpotHolds.TryGetValue(spot.SymbolId, out var hold))
            {
                // Up to 4096 spots are buffered per held symbol; the 4097th is not stored and
                // marks overflow.
                if (hold.Buffered.Count < maxBufferedSpots)
                    hold.Buffered.Add(spot);
                else
                    overflowed = true;
            }
            else
            {
                EnqueueSessionObserverMessage(session, new SessionObserverMessage { Spot = spot });
            }
        }

        if (overflowed)
        {
            // FailSession runs after SpotHoldSync has been released.
            FailSession(
                session,
                "spot-hold-overflow",
                new InvalidOperationException($"The held spot buffer for symbol {spot.SymbolId} exceeded {maxBufferedSpots} events."));
        }
    }

    /// <summary>
    /// Places a hold on the given symbols so their spot events are buffered
    /// until the returned lease releases them.
    /// </summary>
    private SpotHoldLease AcquireSpotHolds(RelaySession session, IReadOnlyCollection<long> symbolIds)
    {
        lock (session.SpotHoldSync)
        {
            // Holds are counted, so overlapping leases stack. Two leases on symbol 5 give Count 2,
            // and a duplicate id within one call increments its count twice.
            foreach (long symbolId in symbolIds)
            {
                if (!session.SpotHolds.TryGetValue(symbolId, out var hold))
                {
                    hold = new SpotHold();
                    session.SpotHolds[symbolId] = hold;
                }

                hold.Count++;
            }
        }

        // The lease gets the same symbolIds collection that was counted here.
        return new SpotHoldLease(this, session, symbolIds);
    }
}
