using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Localization;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    private static void ValidateRange(long fromTimestamp, long toTimestamp, string context)
    {
        const long maxFromTimestamp = 2_147_483_646_000L;
        if (fromTimestamp < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(fromTimestamp), fromTimestamp,
                $"{context} requires fromTimestamp >= 0.");
        }

        // Since fromTimestamp must not exceed toTimestamp, this also bounds fromTimestamp.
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

    private Task<TResponse> SendAsync<TResponse>(
        IMessage request,
        ProtoOAPayloadType expectedPayload,
        CancellationToken ct,
        int requestTimeoutSeconds = 15,
        int maxAttempts = 3)
        where TResponse : IMessage, new()
        => SendAsync<TResponse>(request, expectedPayload, ct, requestTimeoutSeconds, maxAttempts, allowSessionRefresh: true);

    internal static int ParseProtoField(ByteString bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        try
        {
            const int maxValue = 3600;
            var input = new CodedInputStream(bytes.ToByteArray());
            uint? tag = null;
            ulong? varint = null;

            while ((tag = input.ReadTag()) != 0)
            {
                switch (WireFormat.GetTagFieldNumber(tag.GetValueOrDefault()))
                {
                    case 6:
                        if (WireFormat.GetTagWireType(tag.GetValueOrDefault()) != WireFormat.WireType.Varint)
                        {
                            throw new InvalidDataException("Encoded int32 field 1 must be a varint.");
                        }

                        varint = input.ReadUInt64();
                        // Runs for each occurrence, so a repeated field keeps the last value. A
                        // negative int32 is sent as a sign-extended varint, so it reads as a huge
                        // ulong and is rejected here.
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

            // Empty input reads tag 0 at once and ends here with an exception.
            if (varint == null)
            {
                throw new InvalidDataException("Missing int32 value field 1 in payload.");
            }

            // Cannot overflow, because every accepted value was already checked to be at most
            // 3600.
            return checked((int)varint.Value);
        }
        catch (InvalidProtocolBufferException ex)
        {
            // Malformed input is wrapped so callers only need to catch InvalidDataException.
            throw new InvalidDataException("Invalid protobuf payload while extracting int32 value field 1.", ex);
        }
    }

    private static bool IsRetryable(CTraderApiException apiException)
    {
        if (!string.Equals(apiException.ErrorCode, "SESSION_REFRESH_ONLY_EVERY_24H", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var retryAfterSeconds = apiException.RetryAfterSeconds;
        // Same 1 to 3600 second bound that ParseProtoField enforces.
        return retryAfterSeconds > 0 && retryAfterSeconds <= 3600;
    }

    private string? BuildEndpointKey(ProtoOAPayloadType expectedPayload)
    {
        if (!IsTransientError(expectedPayload))
        {
            return null;
        }

        // The environment is part of the key so demo and live limits never share state.
        var envKey = configuration.IsDemo ? "DEMO" : "LIVE";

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
        var lockKey = $"{envKey}|{configuration.AccountId}{StringTable.LoadString404()}";

        // One permit means requests with the same key run one at a time.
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

    private void MarkRetryAfter(ProtoOAPayloadType expectedPayload, int retryAfterSeconds)
    {
        var retryKey = BuildDiagnosticText(expectedPayload);
        // Zero or negative waits set no deadline.
        if (retryKey == null || retryAfterSeconds <= 0)
        {
            return;
        }

        var retryUntil = DateTime.UtcNow.AddSeconds(retryAfterSeconds);
        // Keeps the later deadline, so a shorter retry-after never cuts an existing wait short.
        // For example, with a stored deadline 60 s ahead and a new value of 10 s, the 60 s
        // deadline stays.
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

        // These five list and history payloads share one account-wide key. Every other payload
        // gets a key of its own. This list must stay in step with RequiresThrottle and
        // GetRetryDelay.
        var sharesAccountLimit = expectedPayload is
            ProtoOAPayloadType.ProtoOaDealListReq
            or ProtoOAPayloadType.ProtoOaGetTrendbarsReq
            or ProtoOAPayloadType.ProtoOaCashFlowHistoryListReq
            or ProtoOAPayloadType.ProtoOaGetTickdataReq
            or ProtoOAPayloadType.ProtoOaOrderListReq;

        return sharesAccountLimit
            ? $"{envKey}|{configuration.AccountId}{StringTable.LoadString403()}"
            : $"{envKey}|{configuration.AccountId}|{expectedPayload}";
    }

    private string BuildSessionKey()
    {
        var envKey = configuration.IsDemo ? "DEMO" : "LIVE";
        // Host is lowercased so differently cased host names share one session key.
        return $"{ResolveHost().ToLowerInvariant()}|{ResolvePort()}|{envKey}|{configuration.AccountId}{StringTable.LoadString403()}";
    }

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
