using System.Runtime.CompilerServices;
using System.Threading.Channels;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;

#pragma warning disable CS8632
#pragma warning disable CA2000

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Pairs a price level edge with its tick increment; a list of these forms the tick rules by
    /// price level.
    /// </summary>
    private sealed partial record BrokerPriceIncrementRule(decimal LowerEdge, decimal Increment);
}
