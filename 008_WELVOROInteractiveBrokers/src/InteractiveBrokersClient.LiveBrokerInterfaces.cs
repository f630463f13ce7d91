using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// Live broker client backed by a local Interactive Brokers Gateway.
/// </summary>
public sealed partial class InteractiveBrokersClient :
    ILiveBrokerAccountPositions,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    IInteractiveBrokersClient,
    IDisposable,
    IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerPositionUnrealizedPnlSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerExecutionFeeSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate
{
}
