/*
 * Serves one accepted TCP connection that speaks the cTrader Open API protobuf protocol on behalf
 * of a replica venue. RunAsync opens the stream and builds a message writer over it. It then reads
 * framed ProtoMessage envelopes in a loop and hands each one to DispatchAsync, which picks a
 * handler by payload type; each handler parses the payload and sends a typed response. The stream
 * and writer fields are set only inside RunAsync, so the handlers depend on RunAsync having
 * started. Requests are handled strictly one at a time, because each dispatch is awaited before
 * the next read.
 */
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using WELVORO.CTrader;
using WELVORO.CTrader.Replica;
using WELVORO.Data;
using Google.Protobuf;
using Localization;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;

namespace App.Trading;

internal sealed partial class OpenApiClient : IAsyncDisposable
{
    private readonly TcpClient client;
    private readonly ICTraderReplicaVenue venue;
    private readonly CTraderReplicaOpenApiServerOptions options;
    private readonly X509Certificate2? serverCertificate;
    private readonly ILogger? logger;
    private readonly ConcurrentDictionary<long, ProtoOASymbol> symbolsById = new();
    private readonly HashSet<long> accountIds = [];
    /// <summary>
    /// Linked with the caller's token in RunAsync, so cancelling this source stops the read loop on
    /// its own.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Assigned in RunAsync, but the local it copies is disposed when RunAsync returns, so
    /// afterwards this field refers to a disposed stream.
    /// </summary>
    private Stream? stream;
    private CTraderOpenApiMessageWriter? messageWriter;

    public OpenApiClient(
        TcpClient tcpClient,
        ICTraderReplicaVenue venue,
        CTraderReplicaOpenApiServerOptions options,
        X509Certificate2? serverCertificate,
        ILogger? logger)
    {
        // Only the certificate and logger may be null; a null certificate is reported as tls=False
        // in the connect log.
        client = tcpClient ?? throw new ArgumentNullException(nameof(tcpClient));
        this.venue = venue ?? throw new ArgumentNullException(nameof(venue));
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        this.serverCertificate = serverCertificate;
        this.logger = logger;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // Either token ending stops the loop, and every read and dispatch observes the combined
        // token.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cancellation.Token);

        // The await using disposes the stream on every exit path from RunAsync, including
        // exceptions.
        await using var stream = await OpenStreamAsync(linkedCts.Token);
        this.stream = stream;
        messageWriter = new CTraderOpenApiMessageWriter(stream);

        logger?.LogInformation(WelvoroCTraderLogEvent(WelvoroCTraderLogEvents.Connect), "CTrader replica connect: peer={Peer} tls={Tls}", client.Client.RemoteEndPoint, serverCertificate != null);

        // Connected only reflects the socket's last operation, so a peer that has gone away is
        // usually noticed through a failed read instead.
        while (!linkedCts.IsCancellationRequested && client.Connected)
        {
            ProtoMessage message;
            try
            {
                message = await ReadMessageAsync(stream, linkedCts.Token);
            }
            catch (Exception ex) when (!linkedCts.IsCancellationRequested)
            {
                logger?.LogDebug(WelvoroCTraderLogEvent(WelvoroCTraderLogEvents.Error), ex, "CTrader replica read loop ended");
                break;
            }

            // Handler exceptions are not caught here, so one failing request ends RunAsync with
            // that exception and skips the disconnect log.
            await DispatchAsync(message, linkedCts.Token);
        }

        logger?.LogInformation(WelvoroCTraderLogEvent(WelvoroCTraderLogEvents.Disconnect), "CTrader replica disconnect: peer={Peer}", client.Client.RemoteEndPoint);
    }

    private Task DispatchAsync(ProtoMessage message, CancellationToken cancellationToken)
    {
        // Null when the request carries no id; the value is passed along so each reply can be
        // correlated with its request.
        string? clientMsgId = message.HasClientMsgId ? message.ClientMsgId : null;

        switch (message.PayloadType)
        {
            case (uint)ProtoOAPayloadType.ProtoOaApplicationAuthReq:
                return HandleAppAuthAsync(message, clientMsgId, cancellationToken);

            case (uint)ProtoOAPayloadType.ProtoOaAccountAuthReq:
                return HandleAccountAuthAsync(message, clientMsgId, cancellationToken);

            case (uint)ProtoOAPayloadType.ProtoOaNewOrderReq:
                return HandleNewOrderAsync(message, clientMsgId, cancellationToken);

            case (uint)ProtoOAPayloadType.ProtoOaCancelOrderReq:
                return HandleCancelOrderAsync(message, clientMsgId, cancellationToken);

            case (uint)ProtoOAPayloadType.ProtoOaAmendOrderReq:
                return HandleAmendOrderAsync(message, clientMsgId, cancellationToken);

            case (uint)ProtoOAPayloadType.ProtoOaAmendPositionSltpReq:
                return HandleAmendPositionSltpAsync(message, clientMsgId, cancellationToken);

            case (uint)ProtoOAPayloadType.ProtoOaClosePositionReq:
                return HandleClosePositionAsync(message, clientMsgId, cancellationToken);

            case (uint)ProtoOAPayloadType.ProtoOaAssetListReq:
                return HandleAssetListAsync(message, clientMsgId, cancellationToken);

            case (uint)ProtoOAPayloadType.ProtoOaSymbolsListReq:
                return HandleSymbolsListAsync(message, cancellationToken, clientMsgId);

            case (uint)ProtoOAPayloadType.ProtoOaSymbolByIdReq:
                return HandleSymbolByIdAsync(message, cancellationToken, clientMsgId);

            case (uint)ProtoOAPayloadType.ProtoOaTraderReq:
                return HandleGetTraderAsync(message, clientMsgId, cancellationToken);

            case (uint)ProtoOAPayloadType.ProtoOaReconcileReq:
                return HandleReconcileAsync(message, clientMsgId, cancellationToken);

            case (uint)ProtoOAPayloadType.ProtoOaSubscribeSpotsReq:
                return HandleSubscribeSpotsAsync(message, cancellationToken, clientMsgId);

            case (uint)ProtoOAPayloadType.ProtoOaUnsubscribeSpotsReq:
                return HandleUnsubscribeSpotsAsync(message, clientMsgId, cancellationToken);

            case (uint)ProtoOAPayloadType.ProtoOaDealListReq:
                return HandleDealListAsync(message, clientMsgId, cancellationToken);

            case (uint)ProtoOAPayloadType.ProtoOaGetTrendbarsReq:
                return HandleGetTrendbarsAsync(message, clientMsgId, cancellationToken);

            case (uint)ProtoOAPayloadType.ProtoOaCashFlowHistoryListReq:
                return HandleCashFlowHistoryAsync(message, clientMsgId, cancellationToken);

            case (uint)ProtoOAPayloadType.ProtoOaGetTickdataReq:
                return HandleGetTickDataAsync(message, clientMsgId, cancellationToken);

            case (uint)ProtoOAPayloadType.ProtoOaGetAccountsByAccessTokenReq:
                return HandleAccountListRequest(message, clientMsgId, cancellationToken);

            case (uint)ProtoOAPayloadType.ProtoOaOrderListReq:
                return HandleOrderListAsync(message, clientMsgId, cancellationToken);

            // Heartbeats are answered straight away, without parsing the payload.
            case (uint)ProtoPayloadType.HeartbeatEvent:
                return SendHeartbeatAsync(clientMsgId, cancellationToken);

            // Unknown payload types get an error reply that includes the numeric type, and the
            // connection stays open.
            default:
                return SendErrorAsync(
                    clientMsgId,
                    StringTable.StringEntry145(),
                    $"{StringTable.StringEntry146()}{message.PayloadType}{StringTable.StringEntry101()}",
                    cancellationToken);
        }
    }

    /// <summary>
    /// The numeric values become EventId ids and the member names become event names, so renaming
    /// or renumbering a member changes what log filters see.
    /// </summary>
    private enum WelvoroCTraderLogEvents
    {
        Connect = 1,
        Disconnect = 2,
        Error = 3,
    }

    /// <summary>
    /// For example, Disconnect yields EventId(2, "Disconnect").
    /// </summary>
    private static EventId WelvoroCTraderLogEvent(WelvoroCTraderLogEvents logEvent) => new((int)logEvent, logEvent.ToString());

    private Task HandleAppAuthAsync(ProtoMessage message, string? clientMsgId, CancellationToken cancellationToken)
    {
        // The parsed request is discarded, so any well-formed application auth request gets a
        // success reply; parsing only serves to make a malformed payload throw.
        ProtoOAApplicationAuthReq.Parser.ParseFrom(message.Payload);
        return SendPayloadAsync(
            new ProtoOAApplicationAuthRes { PayloadType = ProtoOAPayloadType.ProtoOaApplicationAuthRes },
            ProtoOAPayloadType.ProtoOaApplicationAuthRes,
            clientMsgId,
            cancellationToken);
    }

    private Task HandleAccountAuthAsync(ProtoMessage message, string? clientMsgId, CancellationToken cancellationToken)
    {
        var request = ProtoOAAccountAuthReq.Parser.ParseFrom(message.Payload);
        return SendPayloadAsync(
            new ProtoOAAccountAuthRes
            {
                PayloadType = ProtoOAPayloadType.ProtoOaAccountAuthRes,
                CtidTraderAccountId = ResolveAccountId(request.CtidTraderAccountId),
            },
            ProtoOAPayloadType.ProtoOaAccountAuthRes,
            clientMsgId,
            cancellationToken);
    }

    private Task HandleAccountListRequest(ProtoMessage message, string? clientMsgId, CancellationToken cancellationToken)
    {
        var request = ProtoOAGetAccountListByAccessTokenReq.Parser.ParseFrom(message.Payload);
        // This request carries only an access token, so 0 is passed in place of a requested
        // account id.
        long accountId = ResolveAccountId(0L);
        // The access token is echoed back unchanged, and the permission scope is always
        // ScopeTrade.
        var response = new ProtoOAGetAccountListByAccessTokenRes
        {
            PayloadType = ProtoOAPayloadType.ProtoOaGetAccountsByAccessTokenRes,
            AccessToken = request.AccessToken,
            PermissionScope = ProtoOAClientPermissionScope.ScopeTrade,
        };
        // The list always holds exactly one account.
        response.CtidTraderAccount.Add(new ProtoOACtidTraderAccount
        {
            CtidTraderAccountId = checked((ulong)accountId),
            IsLive = options.IsLiveAccount,
            TraderLogin = accountId,
        });

        return SendPayloadAsync(
            response,
            ProtoOAPayloadType.ProtoOaGetAccountsByAccessTokenRes,
            clientMsgId,
            cancellationToken);
    }
}
