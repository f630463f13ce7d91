using System;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
namespace WELVORO.InteractiveBrokers;
/// <summary>Immutable symbol-search match surfaced from IB's live symbol-search endpoint.</summary>
public sealed record InteractiveBrokersSymbolSearchResult(string Symbol, string AssetClass, long Conid);
/// <summary>Broker-scoped network client for Interactive Brokers Client Portal Gateway operations.</summary>
public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
}
/// <summary>Exception raised when an IB Client Portal Gateway operation fails.</summary>
public sealed class InteractiveBrokersApiException : Exception
{
    /// <summary>
    /// Null when the failure came with no HTTP response status, so callers must check HasValue
    /// before using it.
    /// </summary>
    private readonly HttpStatusCode? statusCode;
    /// <summary>Gets the HTTP status code when the failure has one.</summary>
    public HttpStatusCode? StatusCode => statusCode;
    /// <summary>Initializes an integration failure message.</summary>
    public InteractiveBrokersApiException(string message, HttpStatusCode? statusCode = null, Exception innerException = null)
		: base(message, innerException)
    {
        this.statusCode = statusCode;
    }
}
/// <summary>Creates broker-aware IB clients from validated WELVORO configuration.</summary>
public static class InteractiveBrokersClientFactory
{
    /// <summary>Creates the configured IB transport client.</summary>
    public static IInteractiveBrokersClient Create(InteractiveBrokersConfiguration configuration, ILoggerFactory loggerFactory = null, string dataFolder = null)
    {
        // Checked before the mode branch, so a null configuration throws on both paths.
        ArgumentNullException.ThrowIfNull(configuration);
        // Every connection type that IsTws rejects goes to the Client Portal client, and socket
        // settings are never checked on that path.
        if (!InteractiveBrokersConnectionTypes.IsTws(configuration.ConnectionType))
        {
            return new InteractiveBrokersClient(configuration, loggerFactory?.CreateLogger<InteractiveBrokersClient>(), dataFolder, null);
        }
        // Socket settings are checked before the TWS client is built, so a bad host, port, client
        // id or timeout fails before any client exists.
        InteractiveBrokersConnectionTypes.ValidateSocket(configuration.TwsHost, configuration.TwsPort, configuration.TwsClientId, configuration.TwsConnectTimeoutSeconds);
        return new InteractiveBrokersTwsClient(configuration, loggerFactory?.CreateLogger<InteractiveBrokersTwsClient>(), dataFolder, (IInteractiveBrokersTwsTransport)null);
    }
}
