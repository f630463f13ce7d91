/*
 * Sends typed cTrader Open API requests and turns each reply into a response object or an
 * exception. SendAsync may hold a per-account throttle, calls SendInternalAsync, and then calls
 * ExchangeAsync. ExchangeAsync tags the request with a fresh client message id, waits for the
 * reply carrying that id, and parses either the expected payload or an error payload. A
 * session-refresh error with a retry-after is recorded as a deadline in LastSubscribeTimes and
 * sent again; an error whose message contains a sign-in hint triggers one token refresh and
 * re-authorization. The key builders combine demo/live, the account id and StringTable suffixes,
 * so limits are shared per environment and account.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Localization;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    /// <summary>
    /// Rejects a range before it is requested: a negative start, an end above the fixed upper
    /// bound, or a start after the end. The context text prefixes each message. Equal bounds pass,
    /// so from == to == 0 is accepted.
    /// </summary>
    private static void ValidateRange(long fromTimestamp, long toTimestamp, string context)
    {
        // Despite its name, this bound is checked against toTimestamp. Because from <= to is also
        // enforced, it bounds the start as well.
        const long maxFromTimestamp = 2_147_483_646_000L;
        if (fromTimestamp < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(fromTimestamp), fromTimestamp,
                $"{context} requires fromTimestamp >= 0.");
        }

        if (toTimestamp > maxFromTimestamp)
        {
            throw new ArgumentOutOfRangeException(nameof(toTimestamp), toTimestamp,
                $"{context} requires toTimestamp <= {maxFromTimestamp}.");
        }

        if (fromTimestamp > toTimestamp)
        {
            throw new ArgumentException(
                $"{context} requires fromTimestamp <= toTimestamp.",
                nameof(fromTimestamp));
        }
    }

    /// <summary>
    /// Convenience overload with a 15 s timeout, three attempts and session refresh allowed.
    /// </summary>
    private Task<TResponse> SendAsync<TResponse>(
        IMessage request,
        ProtoOAPayloadType expectedPayload,
        CancellationToken ct,
        int requestTimeoutSeconds = 15,
        int maxAttempts = 3)
        where TResponse : IMessage, new()
        => SendAsync<TResponse>(request, expectedPayload, ct, requestTimeoutSeconds, maxAttempts, allowSessionRefresh: true);

    /// <summary>
    /// Sends one request on the active connection and waits for the response it expects, matched
    /// by client message id. Requests of one throttle key run one at a time and are spaced by
    /// SendInternalAsync. An error response becomes a CTraderApiException; one that carries a
    /// retry-after is waited out and sent again while attempts remain, and an authorization
    /// failure renews the access token once when allowSessionRefresh is set.
    /// </summary>
    private async Task<TResponse> SendAsync<TResponse>(
        IMessage request,
        ProtoOAPayloadType expectedPayload,
        CancellationToken ct,
        int requestTimeoutSeconds,
        int maxAttempts,
        bool allowSessionRefresh)
        where TResponse : IMessage, new()
    {
        // The response type expected for this request comes from ToErrorCode. A request type
        // without one fails here, before any throttle is taken or anything is sent.
        uint responsePayload = ToErrorCode(expectedPayload)
            ?? throw new ArgumentOutOfRangeException(nameof(expectedPayload), expectedPayload, "No response is known for this request.");
        // There is no loop condition. The loop ends only by returning a response or by an
        // exception that neither catch filter accepts, such as a retryable error on the last
        // attempt or a timeout.
        for (int attempt = 1; ; attempt++)
        {
            // The throttle is taken anew on each attempt and released in the finally block.
            // Between attempts, other requests sharing the key can run.
            var throttle = GetThrottle(expectedPayload);
            if (throttle != null)
                await throttle.WaitAsync(ct);
            try
            {
                await SendInternalAsync(expectedPayload, ct);
                return await ExchangeAsync<TResponse>(request, expectedPayload, responsePayload, requestTimeoutSeconds, ct);
            }
            catch (CTraderApiException ex) when (attempt < maxAttempts && IsRetryable(ex))
            {
                // Only records the retry-after deadline; no delay is taken here. With maxAttempts
                // = 3, a third retryable error escapes the filter and reaches the caller.
                MarkRetryAfter(expectedPayload, ex.RetryAfterSeconds);
            }
            catch (CTraderApiException ex) when (allowSessionRefresh && IsTransientError(expectedPayload)
                && expectedPayload != ProtoOAPayloadType.ProtoOaAccountAuthReq && ContainsSignInHint(ex.Message))
            {
                // One renewal per call: the retried request is sent without another refresh.
                allowSessionRefresh = false;
                // The refreshed access from RefreshAccessAsync is passed straight into
                // re-authorization. The throttle stays held during this step, and the loop then
                // resends the original request.
                await AuthorizeAccountAsync(await RefreshAccessAsync(ct), ct);
            }
            finally
            {
                // Runs on success, on a caught error and on an escaping one, so the semaphore's
                // single slot is never left taken.
                throttle?.Release();
            }
        }
    }

    private async Task<TResponse> ExchangeAsync<TResponse>(
        IMessage request,
        ProtoOAPayloadType requestPayload,
        uint responsePayload,
        int requestTimeoutSeconds,
        CancellationToken ct)
        where TResponse : IMessage, new()
    {
        // The connection is read once, so the subscription and the send both use the same
        // connection object.
        var connection = activeConnection
            ?? throw new CTraderTransportDisconnectedException($"{requestPayload} was not sent: no open cTrader connection.");
        // Format "N" gives 32 hex digits without dashes. This id is the only thing that ties a
        // reply to this request.
        var clientMessageId = Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously stops the awaiting code from running inline inside the
        // connection's message callback.
        var reply = new TaskCompletionSource<ProtoMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed before sending, so a fast reply cannot pass unseen.
        using var subscription = connection.ObserveMessages<ProtoMessage>().Subscribe(
            message =>
            {
                if (message.ClientMsgId == clientMessageId)
                    reply.TrySetResult(message);
            },
            error => reply.TrySetException(new CTraderTransportDisconnectedException($"{requestPayload} failed: the connection closed.", error)));
        // The reply wait only starts after the send completes, but the subscription above already
        // captures early replies.
        await connection.SendAsync(request, requestPayload, clientMessageId);

        ProtoMessage response;
        try
        {
            // The timeout is clamped to at least 1 s, so 0 or a negative value waits one second.
            // Cancellation through ct is not caught here and surfaces as an
            // OperationCanceledException.
            response = await reply.Task.WaitAsync(TimeSpan.FromSeconds(Math.Max(1, requestTimeoutSeconds)), ct);
        }
        catch (TimeoutException ex)
        {
            // The message reports the unclamped value, so a requested 0 s is reported as 0 s even
            // though the wait lasted 1 s.
            throw new TimeoutException($"cTrader did not answer {requestPayload} within {requestTimeoutSeconds} s.", ex);
        }

        // Only the exact expected payload type is parsed into TResponse; anything else is treated
        // as an error or as unexpected.
        if (response.PayloadType == responsePayload)
        {
            var result = new TResponse();
            result.MergeFrom(response.Payload);
            return result;
        }

        switch ((ProtoOAPayloadType)response.PayloadType)
        {
            case ProtoOAPayloadType.ProtoOaErrorRes:
                var error = ProtoOAErrorRes.Parser.ParseFrom(response.Payload);
                int retryAfterSeconds;
                try
                {
                    // The retry-after is an extra field read straight from the raw error bytes. It
                    // is not taken from the parsed ProtoOAErrorRes.
                    retryAfterSeconds = ParseProtoField(response.Payload);
                }
                catch (InvalidDataException)
                {
                    // A missing, malformed or out-of-range retry-after becomes 0, which
                    // IsRetryable and MarkRetryAfter both ignore.
                    retryAfterSeconds = 0;
                }

                throw new CTraderApiException(error.ErrorCode, error.Description, retryAfterSeconds);
            case ProtoOAPayloadType.ProtoOaOrderErrorEvent:
                var orderError = ProtoOAOrderErrorEvent.Parser.ParseFrom(response.Payload);
                // Order error events never carry a retry-after, so they are never retried by
                // SendAsync.
                throw new CTraderApiException(orderError.ErrorCode, orderError.Description, 0);
            default:
                // Any other payload type is neither a success nor a known error. It becomes an
                // InvalidDataException, which no catch in SendAsync accepts.
                throw new InvalidDataException($"cTrader answered {requestPayload} with payload type {response.PayloadType}.");
        }
    }

    /// <summary>
    /// Scans a protobuf message for field number 6 as a varint and returns it. The field is ignored
    /// and skipped if other fields come first. For example, tag byte 48 ((6 &lt;&lt; 3) | varint)
    /// followed by 30 returns 30.
    /// </summary>
    internal static int ParseProtoField(ByteString bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        try
        {
            const int maxValue = 3600;
            var input = new CodedInputStream(bytes.ToByteArray());
            uint? tag = null;
            ulong? varint = null;

            // ReadTag returns 0 at the end of input. Empty bytes therefore skip the loop and end
            // in the missing-field exception.
            while ((tag = input.ReadTag()) != 0)
            {
                switch (WireFormat.GetTagFieldNumber(tag.GetValueOrDefault()))
                {
                    // If field 6 appears more than once, each value is checked, and the last one
                    // is returned.
                    case 6:
                        if (WireFormat.GetTagWireType(tag.GetValueOrDefault()) != WireFormat.WireType.Varint)
                        {
                            throw new InvalidDataException("Encoded int32 field 1 must be a varint.");
                        }

                        varint = input.ReadUInt64();
                        // Values above 3600 are rejected even though they would fit an int. This
                        // keeps the result within the range IsRetryable accepts.
                        if (varint.Value > maxValue)
                        {
                            throw new InvalidDataException($"Encoded int32 value exceeds max {maxValue}.");
                        }

                        break;

                    default:
                        input.SkipLastField();
                        break;
                }
            }

            if (varint == null)
            {
                throw new InvalidDataException("Missing int32 value field 1 in payload.");
            }

            // The value is at most 3600 at this point, so this checked cast cannot overflow.
            return checked((int)varint.Value);
        }
        catch (InvalidProtocolBufferException ex)
        {
            // Protobuf read errors are rewrapped as InvalidDataException, the one exception type
            // ExchangeAsync maps to a retry-after of 0.
            throw new InvalidDataException("Invalid protobuf payload while extracting int32 value field 1.", ex);
        }
    }

    private static bool IsRetryable(CTraderApiException apiException)
    {
        // The error code is compared case-insensitively. No other error code is retried by
        // SendAsync.
        if (!string.Equals(apiException.ErrorCode, "SESSION_REFRESH_ONLY_EVERY_24H", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var retryAfterSeconds = apiException.RetryAfterSeconds;
        // Only a retry-after of 1 to 3600 seconds allows a retry; 0 means none was sent or it
        // could not be read.
        return retryAfterSeconds > 0 && retryAfterSeconds <= 3600;
    }

    private string? BuildEndpointKey(ProtoOAPayloadType expectedPayload)
    {
        if (!IsTransientError(expectedPayload))
        {
            return null;
        }

        // Demo and live accounts get separate keys, even when they have the same account id.
        var envKey = configuration.IsDemo ? "DEMO" : "LIVE";

        // The reconcile request gets its own suffix. The five history/list requests share one key
        // per account.
        return expectedPayload switch
        {
            ProtoOAPayloadType.ProtoOaReconcileReq
                => $"{envKey}|{configuration.AccountId}{StringTable.LoadString402()}",
            ProtoOAPayloadType.ProtoOaDealListReq
                or ProtoOAPayloadType.ProtoOaGetTrendbarsReq
                or ProtoOAPayloadType.ProtoOaCashFlowHistoryListReq
                or ProtoOAPayloadType.ProtoOaGetTickdataReq
                or ProtoOAPayloadType.ProtoOaOrderListReq
                => $"{envKey}|{configuration.AccountId}{StringTable.LoadString403()}",
            _ => null
        };
    }

    private SemaphoreSlim? GetThrottle(ProtoOAPayloadType expectedPayload)
    {
        if (!RequiresThrottle(expectedPayload))
        {
            return null;
        }

        var envKey = configuration.IsDemo ? "DEMO" : "LIVE";
        // All five throttled request types share this one key per environment and account. For
        // example, a trendbar request waits while a deal-list request on the same account is in
        // flight.
        var lockKey = $"{envKey}|{configuration.AccountId}{StringTable.LoadString404()}";

        // Each semaphore has a single slot, so requests under one key run strictly one at a time.
        return KeyedSemaphores.GetOrAdd(lockKey, _ => new SemaphoreSlim(1, 1));
    }

    private static bool RequiresThrottle(ProtoOAPayloadType expectedPayload)
    {
        return expectedPayload is
            ProtoOAPayloadType.ProtoOaDealListReq
            or ProtoOAPayloadType.ProtoOaGetTrendbarsReq
            or ProtoOAPayloadType.ProtoOaCashFlowHistoryListReq
            or ProtoOAPayloadType.ProtoOaGetTickdataReq
            or ProtoOAPayloadType.ProtoOaOrderListReq;
    }

    /// <summary>
    /// Stores the earliest time the request may be sent again, keyed by BuildDiagnosticText.
    /// </summary>
    private void MarkRetryAfter(ProtoOAPayloadType expectedPayload, int retryAfterSeconds)
    {
        var retryKey = BuildDiagnosticText(expectedPayload);
        if (retryKey == null || retryAfterSeconds <= 0)
        {
            return;
        }

        var retryUntil = DateTime.UtcNow.AddSeconds(retryAfterSeconds);
        // Keeps the later deadline. For example, if now+60 s is stored and a new retry-after gives
        // now+30 s, now+60 s remains.
        LastSubscribeTimes.AddOrUpdate(
            retryKey,
            retryUntil,
            (_, current) => current > retryUntil ? current : retryUntil);
    }

    private string? BuildDiagnosticText(ProtoOAPayloadType expectedPayload)
    {
        if (!IsTransientError(expectedPayload))
        {
            return null;
        }

        var envKey = configuration.IsDemo ? "DEMO" : "LIVE";

        var sharesAccountLimit = expectedPayload is
            ProtoOAPayloadType.ProtoOaDealListReq
            or ProtoOAPayloadType.ProtoOaGetTrendbarsReq
            or ProtoOAPayloadType.ProtoOaCashFlowHistoryListReq
            or ProtoOAPayloadType.ProtoOaGetTickdataReq
            or ProtoOAPayloadType.ProtoOaOrderListReq;

        // The five history/list requests share the account-wide key. Other transient request types
        // get a per-type key such as "DEMO|<account>|ProtoOaReconcileReq".
        return sharesAccountLimit
            ? $"{envKey}|{configuration.AccountId}{StringTable.LoadString403()}"
            : $"{envKey}|{configuration.AccountId}|{expectedPayload}";
    }

    private string BuildSessionKey()
    {
        var envKey = configuration.IsDemo ? "DEMO" : "LIVE";
        // The host is lowercased, so host names that differ only in case map to the same session
        // key.
        return $"{ResolveHost().ToLowerInvariant()}|{ResolvePort()}|{envKey}|{configuration.AccountId}{StringTable.LoadString403()}";
    }

    /// <summary>
    /// The five history/list requests use CacheLifetime; every other request type uses
    /// MinRetryDelay.
    /// </summary>
    private static TimeSpan GetRetryDelay(ProtoOAPayloadType expectedPayload)
    {
        return expectedPayload is
            ProtoOAPayloadType.ProtoOaDealListReq
            or ProtoOAPayloadType.ProtoOaGetTrendbarsReq
            or ProtoOAPayloadType.ProtoOaCashFlowHistoryListReq
            or ProtoOAPayloadType.ProtoOaGetTickdataReq
            or ProtoOAPayloadType.ProtoOaOrderListReq
            ? CacheLifetime
            : MinRetryDelay;
    }
}
