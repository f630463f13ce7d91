/*
 * Sends one raw HTTP request to the web gateway and returns its status code, success flag and body
 * text. Unless the caller already holds the gateway conversation, it waits on a pacer chosen by
 * method and path and then takes a conversation lease. If the pacer still asks for a wait once the
 * lease is held, the lease is given up, the wait is slept and the loop starts over. An optional
 * beforeSend callback runs inside the conversation scope, which is restored afterwards.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using WELVORO.Core.LiveBroker;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    private async Task<(HttpStatusCode, bool, string)> SendRawRequestAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken, bool conversationHeld, Func<CancellationToken, Task>? beforeSend)
    {
        // A caller that already holds the conversation gets no pacer and no lease, so this method
        // adds no pacing or locking of its own.
        RequestPacer? pacer = conversationHeld ? null : GetRequestPacer(method, path);
        while (true)
        {
            if (pacer != null)
            {
                TimeSpan remaining = pacer.GetRemainingInterval();
                if (remaining > TimeSpan.Zero)
                {
                    await Task.Delay(remaining, cancellationToken);
                }
            }

            IDisposable? lease = conversationHeld ? null : await AcquireWebGatewayConversationLockTransferAsync(cancellationToken);
            try
            {
                if (pacer != null)
                {
                    TimeSpan? wait = await pacer.TryWaitForIntervalAsync(cancellationToken);
                    // A non-null wait sends control back to the loop start, and the lease is
                    // dropped before sleeping so other requests are not held up during the delay.
                    if (wait.HasValue)
                    {
                        lease?.Dispose();
                        await Task.Delay(wait.GetValueOrDefault(), cancellationToken);
                        continue;
                    }
                }

                // A caller that claims to hold the conversation must be running inside its scope,
                // or nothing is sent.
                if (conversationHeld && CurrentRequestScope.Value != WebGatewayConversationKey)
                {
                    throw new InvalidOperationException(Resources.Messages.oQ());
                }

                if (beforeSend != null)
                {
                    string? previousConversationKey = CurrentRequestScope.Value;
                    CurrentRequestScope.Value = WebGatewayConversationKey;
                    try
                    {
                        await beforeSend(cancellationToken);
                    }
                    finally
                    {
                        // The scope is restored in finally, so a failing beforeSend does not leave
                        // the caller marked as holding the conversation.
                        CurrentRequestScope.Value = previousConversationKey;
                    }
                }

                // Without a leading slash, HttpClient treats the path as relative to its base
                // address rather than replacing the base path.
                string relativePath = path.TrimStart('/');
                using HttpRequestMessage request = new HttpRequestMessage(method, relativePath);
                if (body != null)
                {
                    // Serializing as object writes the properties of the body's runtime type,
                    // using default options.
                    string json = JsonSerializer.Serialize<object>(body, (JsonSerializerOptions?)null);
                    request.Content = new StringContent(json, Encoding.UTF8, Resources.Messages.DJ());
                }

                using HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken);
                string content = await ReadContentStringAsync(response.Content, cancellationToken);
                return (response.StatusCode, response.IsSuccessStatusCode, content);
            }
            finally
            {
                // The lease is held until the response body has been read.
                lease?.Dispose();
            }
        }
    }
}
