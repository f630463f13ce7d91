/*
 * Relays a replica trading venue to a connected Open API client. Static helpers check request
 * limits and rescale prices to a fixed five-digit precision. Venue event handlers clone each
 * event, stamp its payload type and account id, and publish it without waiting. Every outbound
 * message goes through SendPayloadAsync to WriteMessageAsync and the shared messageWriter, so
 * nothing can be sent until that writer is set. OpenStreamAsync supplies the connection stream,
 * wrapped in TLS only when a server certificate is configured.
 */
using WELVORO.CTrader.Replica;
using WELVORO.Engine.Native;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using System.Net.Security;
using System.Security.Authentication;

namespace App.Trading;

internal sealed partial class OpenApiClient :
    IAsyncDisposable
{
    /// <summary>
    /// Turns a missing trader snapshot into an InvalidDataException, so callers can use the result
    /// without a null check.
    /// </summary>
    internal static ProtoOATrader RequireTrader(ProtoOATrader? trader) =>
        trader ?? throw new InvalidDataException("Replica venue returned a null trader snapshot.");

    /// <summary>
    /// Picks the deal row limit. A missing max_rows uses defaultLimit, zero or negative is
    /// rejected, and larger requests are capped. With defaultLimit 500, a request for 1000 gives
    /// 500 and a request for 200 gives 200.
    /// </summary>
    internal static int ClampMaxRows(ProtoOADealListReq request, int defaultLimit)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A non-positive default is a configuration error, so it gets InvalidOperationException
        // rather than an argument exception.
        if (defaultLimit <= 0)
            throw new InvalidOperationException("DealListReq max_rows must be greater than zero.");
        if (!request.HasMaxRows)
            return defaultLimit;
        if (request.MaxRows <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                request.MaxRows,
                "DealListReq max_rows must be a positive row count.");
        }
        return Math.Min(request.MaxRows, defaultLimit);
    }

    /// <summary>
    /// Works like ClampMaxRows for trendbar counts. A missing count gives defaultLimit, and
    /// otherwise the smaller of count and defaultLimit is returned.
    /// </summary>
    internal static int ClampTrendbarCount(ProtoOAGetTrendbarsReq request, int defaultLimit)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (defaultLimit <= 0)
            throw new InvalidOperationException("GetTrendbarsReq count must be greater than zero.");
        if (!request.HasCount)
            return defaultLimit;
        // Rejects zero and anything above int.MaxValue before the int cast below, so the cast
        // cannot wrap to a negative limit.
        if (request.Count == 0 || request.Count > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                request.Count,
                "GetTrendbarsReq count must fit within a managed int32 result set.");
        }
        return Math.Min((int)request.Count, defaultLimit);
    }

    private Task SendExecutionEvent(
        ProtoOAExecutionEvent executionEvent,
        long accountId,
        string clientMsgId,
        CancellationToken cancellationToken)
    {
        // Unlike the event handlers, this overwrites fields on the caller's own object instead of
        // on a clone.
        executionEvent.PayloadType = ProtoOAPayloadType.ProtoOaExecutionEvent;
        executionEvent.CtidTraderAccountId = accountId;
        return SendPayloadAsync(
            executionEvent,
            ProtoOAPayloadType.ProtoOaExecutionEvent,
            clientMsgId,
            cancellationToken);
    }

    private Task SendErrorAsync(
        string clientMessageID,
        string errorCode,
        string description,
        CancellationToken cancellationToken)
    {
        var response = new ProtoOAErrorRes
        {
            PayloadType = ProtoOAPayloadType.ProtoOaErrorRes,
            CtidTraderAccountId = ResolveAccountId(0),
            ErrorCode = errorCode,
            Description = description
        };
        logger?.LogWarning("Sending cTrader error response. error_code={ErrorCode} description={Description}", errorCode, description);
        return SendPayloadAsync(
            response,
            ProtoOAPayloadType.ProtoOaErrorRes,
            clientMessageID,
            cancellationToken);
    }

    private Task SendHeartbeatAsync(
        string clientMessageID,
        CancellationToken cancellationToken) =>
        WriteMessageAsync(
            new ProtoHeartbeatEvent
            {
                PayloadType = ProtoPayloadType.HeartbeatEvent
            },
            ProtoPayloadType.HeartbeatEvent,
            clientMessageID,
            cancellationToken);

    private Task SendPayloadAsync(
        IMessage message,
        ProtoOAPayloadType payloadType,
        string clientMsgId,
        CancellationToken cancellationToken) =>
        WriteMessageAsync(
            message,
            (ProtoPayloadType)(int)payloadType,
            clientMsgId,
            cancellationToken);

    private Task WriteMessageAsync(
        IMessage message,
        ProtoPayloadType payloadType,
        string clientMsgId,
        CancellationToken cancellationToken) =>
        (this.messageWriter ?? throw new InvalidOperationException(
            "OpenAPI writer is not connected.")).WriteAsync(
                message,
                payloadType,
                clientMsgId,
                cancellationToken);

    private long ResolveAccountId(long incomingAccountId)
    {
        // Zero or negative incoming ids fall back to venue.AccountId. For example, -1 with a venue
        // account of 42 gives 42.
        long accountId = incomingAccountId > 0 ? incomingAccountId : venue.AccountId;
        if (accountId <= 0)
            throw new InvalidDataException(
                $"Resolved trader account id {accountId} is not a valid positive account id.");
        return accountId;
    }

    private void OnSpotEvent(object? sender, ProtoOASpotEvent payload)
    {
        if (!this.accountIds.Contains(payload.SymbolId))
            return;

        // Prices are rewritten on a clone, so the payload shared with other venue subscribers
        // keeps its raw values.
        var clone = payload.Clone();
        var symbol = this.GetSymbolAsync(payload.SymbolId, CancellationToken.None).GetAwaiter().GetResult();

        if (clone.HasBid)
        {
            // The checked cast throws OverflowException if the converted price is negative.
            clone.Bid = checked((ulong)ToProviderPrice(
                (long)clone.Bid, symbol));
        }
        if (clone.HasAsk)
        {
            clone.Ask = checked((ulong)ToProviderPrice(
                (long)clone.Ask, symbol));
        }

        clone.PayloadType = ProtoOAPayloadType.ProtoOaSpotEvent;
        clone.CtidTraderAccountId = ResolveAccountId(clone.CtidTraderAccountId);
        // Fire-and-forget: the handler does not wait for the send, and PublishPayloadAsync absorbs
        // disposal and I/O failures.
        _ = PublishPayloadAsync(clone,
            ProtoOAPayloadType.ProtoOaSpotEvent);
    }

    /// <summary>
    /// A trendbar stores low plus unsigned deltas. Each absolute price is rebuilt, converted, and
    /// turned back into a delta from the converted low. For example, low 100 with DeltaHigh 5
    /// converts price 105.
    /// </summary>
    private static ProtoOATrendbar DenormalizeTrendbar(ProtoOATrendbar trendbar, ProtoOASymbol symbol)
    {
        long low = ToProviderPrice(trendbar.Low, symbol);
        long open = ToProviderPrice(trendbar.Low + (long)trendbar.DeltaOpen, symbol);
        long high = ToProviderPrice(trendbar.Low + (long)trendbar.DeltaHigh, symbol);
        long close = ToProviderPrice(trendbar.Low + (long)trendbar.DeltaClose, symbol);
        return new ProtoOATrendbar
        {
            UtcTimestampInMinutes = trendbar.UtcTimestampInMinutes,
            Low = low,
            DeltaOpen = checked((ulong)(open - low)),
            DeltaHigh = checked((ulong)(high - low)),
            DeltaClose = checked((ulong)(close - low)),
            Volume = trendbar.Volume
        };
    }

    internal static long ToProviderPrice(long rawPrice, ProtoOASymbol? symbol)
    {
        if (symbol is null)
            throw new InvalidDataException("Symbol metadata is required to convert a price.");

        // Converts the raw value at the symbol's digits, re-encodes it at five digits, then
        // converts back and compares. Any precision lost at five digits raises an error instead of
        // being silently rounded.
        decimal price = NativeEngine.ConvertProviderPrice(rawPrice, symbol.Digits);
        long providerPrice = NativeEngine.ToProviderRelativePrice(price, 5);
        if (NativeEngine.ConvertProviderPrice(providerPrice, 5) != price)
        {
            throw new InvalidDataException(
                $"Price {price} converted from raw value {rawPrice} "
                + $"at symbol digits {symbol.Digits} cannot be represented at provider precision.");
        }
        return providerPrice;
    }

    private void OnExecutionEvent(object? sender, ProtoOAExecutionEvent payload)
    {
        var clone = payload.Clone();
        clone.PayloadType = ProtoOAPayloadType.ProtoOaExecutionEvent;
        clone.CtidTraderAccountId = ResolveAccountId(clone.CtidTraderAccountId);
        _ = PublishPayloadAsync(clone,
            ProtoOAPayloadType.ProtoOaExecutionEvent);
    }

    private void OnOrderError(object? sender, ProtoOAOrderErrorEvent payload)
    {
        // Order errors with a blank error code are dropped and never forwarded.
        if (string.IsNullOrWhiteSpace(payload.ErrorCode))
            return;

        var clone = payload.Clone();
        clone.PayloadType = ProtoOAPayloadType.ProtoOaOrderErrorEvent;
        clone.CtidTraderAccountId = ResolveAccountId(clone.CtidTraderAccountId);
        _ = PublishPayloadAsync(clone,
            ProtoOAPayloadType.ProtoOaOrderErrorEvent);
    }

    private async Task PublishPayloadAsync(
        IMessage message,
        ProtoOAPayloadType payloadType)
    {
        try
        {
            await SendPayloadAsync(
                message,
                payloadType,
                Guid.NewGuid().ToString(),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
        }
        catch (IOException)
        {
        }
    }

    private async Task<Stream> OpenStreamAsync(CancellationToken cancellationToken)
    {
        var networkStream = client.GetStream();
        // With no certificate configured, the raw network stream is used unencrypted.
        if (serverCertificate == null)
            return networkStream;

        // With leaveInnerStreamOpen set to false, disposing the SslStream also disposes the
        // network stream.
        var sslStream = new SslStream(networkStream, false);
        // Client certificates are not required, and only TLS 1.2 and 1.3 are allowed. A failed or
        // cancelled handshake propagates to the caller.
        await sslStream.AuthenticateAsServerAsync(
            new SslServerAuthenticationOptions
            {
                ServerCertificate = serverCertificate,
                ClientCertificateRequired = false,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
            },
            cancellationToken).ConfigureAwait(false);
        return sslStream;
    }
}
