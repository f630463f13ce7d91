/*
 * Exposes one public async operation that, after a disposal check, calls ConnectGatewayAsync with
 * its flag set to true and returns the gateway session info it produces.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Google.Protobuf;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{

    /// <summary>
    /// Apart from the disposal check, the result, failures and cancellation all come from
    /// ConnectGatewayAsync, which gets the caller's token unchanged.
    /// </summary>
    public async Task<InteractiveBrokersGatewaySessionInfo> LogoutAsync(CancellationToken ct = default(CancellationToken))
    {
        // Checked first, so a disposed client never reopens a gateway session.
        this.ThrowIfDisposed();
        // Without ConfigureAwait(false), the continuation resumes on the caller's synchronization
        // context if one exists.
        return await this.ConnectGatewayAsync(true, ct);
    }
}
