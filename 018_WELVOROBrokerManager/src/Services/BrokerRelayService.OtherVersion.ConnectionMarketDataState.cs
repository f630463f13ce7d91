/*
 * Runs a loop that calls B on each timer tick, logging any failure so that the next tick still
 * runs, and sends typed values as live broker events through a connection's session. A failed send
 * calls A on the given state while holding that state's lock, then returns false.
 */
using System.Text.Json;

using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private sealed partial class ib
    {
        private sealed partial class ic
        {
            private Dictionary<long, (DepthSnapshot, hy)> zy = new();
            private Dictionary<long, (MarketByOrderSnapshot, hy)> zz = new();
            private Dictionary<long, List<TradePrint>> aaa = new();
        }

        private async Task A(CancellationToken cancellationToken)
        {
            // The using declaration disposes the timer however the method exits.
            using var timer = new PeriodicTimer(wg);
            try
            {
                // Only cancellation of this token is swallowed below, so shutdown ends the loop
                // quietly.
                while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
                {
                    try
                    {
                        B();
                    }
                    catch (Exception ex)
                    {
                        zo.uz.LogWarning(ex, hd.jz.Hu(), zp.Key);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
        }

        private async Task<bool> A<T>(
            string eventName,
            string leaseId,
            T value,
            hx connection,
            ic state)
        {
            var brokerEvent = new LiveBrokerWsEvent
            {
                Type = hd.jz.FM(),
                EventName = eventName,
                LeaseId = leaseId,
                Payload = LiveBrokerJson.SerializeToNode(value)
            };

            // The send ignores the caller's cancellation by passing CancellationToken.None.
            var outcome = await connection.Session
                .A(leaseId, brokerEvent, CancellationToken.None)
                .ConfigureAwait(false);

            if (outcome == BrokerRelaySendOutcome.Sent)
            {
                return true;
            }

            // Locking on state serializes this call with any other code that locks the same
            // object.
            lock (state)
            {
                state.A();
            }

            zo.uz.LogDebug(hd.jz.HV(), eventName, leaseId, zp.Key, outcome);
            // Every outcome other than Sent lands here and yields false.
            return false;
        }
    }
}
