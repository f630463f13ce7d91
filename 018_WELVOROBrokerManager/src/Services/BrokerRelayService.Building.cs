/*
 * Pushes the relay's resize-protection-after-outside-trade choice from the shared connect request
 * down to the broker client, but only when the setting has a value and the client exposes the
 * resize-policy capability. A per-relay semaphore keeps concurrent callers from interleaving these
 * updates.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using WELVORO.BrokerManager.Options;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Simulation;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private static async Task ApplyResizeProtectionPolicyAsync(BrokerRelaySharedSubscriptionState sharedState, CancellationToken cancellationToken)
    {
        await sharedState.ResizePolicyGate.WaitAsync(cancellationToken);
        try
        {
            bool? resizeProtectionAfterOutsideTrade;
            // The setting is read under SyncRoot, and the awaited broker call then runs outside
            // that lock.
            lock (sharedState.SyncRoot)
            {
                resizeProtectionAfterOutsideTrade = sharedState.ConnectRequest.ResizeProtectionAfterOutsideTrade;
            }
            if (resizeProtectionAfterOutsideTrade.HasValue
                && LiveBrokerCapabilities.TryGet<ILiveBrokerProtectionResizePolicy>(sharedState.BrokerClient, out var resizePolicy))
            {
                await resizePolicy.SetResizeProtectionAfterOutsideTradeAsync(resizeProtectionAfterOutsideTrade.Value, cancellationToken);
            }
        }
        finally
        {
            sharedState.ResizePolicyGate.Release();
        }
    }
}
