/*
 * Runs the client's background loop and turns any exception it throws into a logged warning, so
 * the returned task does not fault.
 */
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    private async Task RunBackgroundLoggedAsync()
    {
        try
        {
            // Passing CancellationToken.None means this wrapper never cancels the loop; the loop
            // ends only when it returns or throws.
            await RunBackgroundAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The exception is not rethrown, and with a null logger it is dropped without any
            // record.
            logger?.LogWarning(ex, Resources.Messages.QP());
        }
    }

}
