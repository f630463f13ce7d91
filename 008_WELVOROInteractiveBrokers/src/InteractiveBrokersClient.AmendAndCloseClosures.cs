/*
 * Closes an open position by finding it in a freshly fetched position list, checking the requested
 * size against the contract and the open volume, and passing an opposite-side exit plan to the
 * shared owned-position reduction path. If no matching position with trade data is found, the
 * result is a synthesized rejection event rather than an exception. The client is connected and
 * its events drained before positions are read. The amend context holds the target order's native
 * id and optional new prices, and matches orders by that id alone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Trading;
using WELVORO.Core.LiveBroker;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using ResourceLookup = Resources;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerProtectionOrderSource, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerCapabilityGate, ILiveBrokerProtectionResizePolicy, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerNativeProtectionExecutionSource
{
    private sealed partial class PositionCloseContext
    {
        internal async Task<ProtoOAExecutionEvent> CloseAsync(Action continuation)
        {
            // Checked first so a disposed client fails before any connection or network call.
            Client.ThrowIfDisposed();
            // PositionId carries the requested close size. Null means close the whole position,
            // so only a supplied value must be above zero.
            if (PositionId.HasValue && PositionId.GetValueOrDefault() <= 0L)
            {
                throw new ArgumentOutOfRangeException(ResourceLookup.Messages.VolumeParameterName(), PositionId, ResourceLookup.Messages.VolumeMustBePositive());
            }

            await Client.ConnectAsync(CancelToken).ConfigureAwait(false);
            await Client.DrainEventsAsync(CancelToken).ConfigureAwait(false);
            IReadOnlyList<ProtoOAPosition> positions = await Client.GetPositionsAsync(CancelToken).ConfigureAwait(false);
            // Only the first position accepted by MatchesPosition is used; any later matches are
            // ignored.
            ProtoOAPosition position = positions.FirstOrDefault(MatchesPosition);
            // A missing position and a position without trade data are both treated as not found.
            if (position?.TradeData == null)
            {
                Client.ReportOrderError(ResourceLookup.Messages.PositionNotFoundCode(), null);
                ProtoOAExecutionEvent rejection = new ProtoOAExecutionEvent
                {
                    ExecutionType = ProtoOAExecutionType.OrderRejected,
                    ErrorCode = ResourceLookup.Messages.PositionNotFoundCode(),
                    Position = new ProtoOAPosition { PositionId = TargetPositionId },
                };
                // The rejection goes through ProcessExecution instead of being thrown, so the
                // caller receives an OrderRejected event carrying the targeted position id.
                return Client.ProcessExecution(rejection);
            }

            PositionSnapshot contract = await Client.GetContractAsync(position.TradeData.SymbolId, CancelToken).ConfigureAwait(false);
            // Without a requested size, the full open volume is used. For example, with open
            // volume 500 and PositionId null, 500 is validated and closed.
            long volume = InteractiveBrokersClient.ValidateVolume(PositionId ?? position.TradeData.Volume, contract);
            // Checked against the volume returned by ValidateVolume, not the raw request. For
            // example, a validated 600 against an open volume of 500 throws.
            if (volume > position.TradeData.Volume)
            {
                throw new ArgumentOutOfRangeException(
                    ResourceLookup.Messages.VolumeParameterName(),
                    PositionId,
                    $"{ResourceLookup.Messages.VolumeExceedsPositionPrefix()}{volume}{ResourceLookup.Messages.VolumeExceedsPositionSeparator()}{position.TradeData.Volume}{ResourceLookup.Messages.VolumeExceedsPositionSuffix()}");
            }

            ProtoOATradeSide side = position.TradeData.TradeSide;
            // Side is optional. When it is supplied it must equal the position's actual side, so a
            // stale or wrong direction is refused before any order is built.
            if (Side.HasValue && Side.Value != side)
            {
                throw new InvalidOperationException(ResourceLookup.Messages.SideMismatch());
            }

            // The exit trades the opposite side of the open position and carries over its label
            // and comment. Both the close volume and the full open volume are passed in.
            LiveBrokerOwnedExitPlan<ProtoOATradeSide> plan = new LiveBrokerOwnedExitPlan<ProtoOATradeSide>(
                TargetPositionId,
                InteractiveBrokersClient.OppositeTradeSide(side),
                volume,
                position.TradeData.Volume,
                0L,
                Array.Empty<LiveBrokerOwnedEntry>(),
                position.TradeData.Label,
                position.TradeData.Comment,
                null);
            // The caller's continuation and cancel token are passed through to the shared
            // reduction path unchanged.
            return await Client.ReduceOwnedPositionCoreAsync(plan, true, continuation, CancelToken).ConfigureAwait(false);
        }
    }

    private sealed partial class AmendOrderContext
    {
        public InteractiveBrokersClient Client;
        public CancellationToken CancellationToken;
        public long NativeOrderId;
        public double? TargetPrice;
        public double? ProtectionPrice;
        public Func<Trading.OrderOwnership, bool> OrderMatcher;

        internal bool MatchesOrder(Trading.OrderOwnership order)
        {
            // Only the native order id is compared. The target and protection prices play no part
            // in matching.
            return order.NativeOrderId == NativeOrderId;
        }
    }
}
