/*
 * Sends one TWS object through the shared session as a single request, then maps each returned row
 * through a cached delegate into an object array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
namespace WELVORO.InteractiveBrokers
{
    public sealed partial class InteractiveBrokersTwsClient
        : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable,
        ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource,
        ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource,
        ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders,
        ILiveBrokerPositionProtectionCapabilities,
        ILiveBrokerNativeProtectionExecutionSource,
        ILiveBrokerProtectionOrderSource,
        ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
        ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
        ILiveBrokerOwnedExitOrderProbe,
        ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate,
        ILiveBrokerTradePrintStream
    {
        /// <summary>
        /// Nothing is cached here; each call builds a fresh mapper and sends its own request,
        /// passing the caller's token straight through.
        /// </summary>
        private async Task<IReadOnlyList<object>> ProcessTwsObjectAsync(TwsObject twsObject, CancellationToken cancellationToken)
        {
            // The mapper holds the object, so its BuildArgs method can be handed to the session to
            // build the request arguments.
            var rowMapper = new RowMapper
            {
                Payload = twsObject
            };
            // ConfigureAwait(false) skips resuming on the caller's context; ToArray materializes
            // all mapped rows at once, so an empty response yields an empty array.
            return (await session.RequestAsync(Resources.Messages.Kk(), rowMapper.BuildArgs, Resources.Messages.JF(), Resources.Messages.iF(), cancellationToken, null, false, null, 60, null, true).ConfigureAwait(false))
                .Select(DelegateCache.Instance.GetRowItemOne).ToArray();
        }
    }
}
