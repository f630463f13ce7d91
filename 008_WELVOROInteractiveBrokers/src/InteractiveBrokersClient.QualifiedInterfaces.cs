using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Runtime.Loader;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using OpenAPI.Net;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using WELVOROLiveBroker = WELVORO.Core.LiveBroker;
using Google.Protobuf;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// InteractiveBrokersClient provides broker connectivity, account sync and order management capabilities.
/// </summary>
public sealed partial class InteractiveBrokersClient : WELVOROLiveBroker.ILiveBrokerAccountPositions, WELVOROLiveBroker.ILiveBrokerAccountValuesSource, WELVOROLiveBroker.ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, WELVOROLiveBroker.ILiveBrokerPositionProtectionCapabilities, WELVOROLiveBroker.ILiveBrokerPositionUnrealizedPnlSource, WELVOROLiveBroker.ILiveBrokerProtectionOrderSource, WELVOROLiveBroker.ILiveBrokerNativeProtectionExecutionSource, WELVOROLiveBroker.ILiveBrokerExecutionFeeSource, WELVOROLiveBroker.ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, WELVOROLiveBroker.ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, WELVOROLiveBroker.ILiveBrokerOwnedExitOrderProbe, WELVOROLiveBroker.ILiveBrokerProtectionResizePolicy, WELVOROLiveBroker.ILiveBrokerCapabilityGate
{
}
