/*
 * Declares the contracts a broker relay session builds on: a three-way outcome for sends,
 * resolvers that turn a LiveBrokerConnectRequest into connection settings for each broker, sources
 * for deal and cash-flow history over a timestamp range, an upstream health source that can also
 * reconnect, and string constants naming relay monitor event types.
 */
#pragma warning disable CS1998
#pragma warning disable CS0108

using WELVORO.CTrader.Api;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;

namespace WELVORO.BrokerManager.Services;

/// <summary>
/// Being internal, this type can only be used inside its own assembly; it separates an unavailable
/// target from any other failed send.
/// </summary>
internal enum BrokerRelaySendOutcome
{
    Sent,
    TargetUnavailable,
    Failed
}

public interface IRelayBinanceConfigurationResolver
{
    BinanceApiConfiguration ResolveBinanceConfiguration(LiveBrokerConnectRequest request);
}

public interface IRelayCqgLoginResolver
{
    (string WebSocketUrl, string Username) ResolveCqgLogin(LiveBrokerConnectRequest request);
}

public interface IRelayRithmicLoginResolver
{
    (string WebSocketUrl, string SystemName, string Username) ResolveRithmicLogin(LiveBrokerConnectRequest request);
}

public interface IRelayDealHistoryPageSource
{
    Task<CTraderDealHistoryPage> GetDealHistoryPageAsync(
        long fromTimestamp,
        long toTimestamp,
        int pageSize,
        CancellationToken cancellationToken = default);
}

public interface IRelayCashFlowHistorySource
{
    Task<IReadOnlyList<ProtoOADepositWithdraw>> GetCashFlowHistoryAsync(
        long fromTimestamp,
        long toTimestamp,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Extends ILiveBrokerTransportHealthSource, so any implementation can also be passed wherever that
/// base interface is expected.
/// </summary>
public interface IRelayUpstreamTransportHealthSource : ILiveBrokerTransportHealthSource
{
    Task ReconnectIfDisconnectedAsync(CancellationToken cancellationToken = default);
}

public static class RelayMonitorEventTypes
{
    /// <summary>
    /// Being const, these values are compiled into calling assemblies, so changing one requires
    /// rebuilding code that uses it.
    /// </summary>
    public const string Snapshot = "snapshot";
    public const string ClientConnected = "client_connected";
    public const string ClientDisconnected = "client_disconnected";
    public const string LeaseConnected = "lease_connected";
    public const string LeaseDisconnected = "lease_disconnected";
    public const string SharedConnectionCreated = "shared_connection_created";
    public const string SharedConnectionDisposed = "shared_connection_disposed";
    public const string RequestReceived = "request_received";
    public const string ResponseSent = "response_sent";
    public const string UpstreamEvent = "upstream_event";
    public const string SessionError = "session_error";
}
