/*
 * Opens or reuses the account WebSocket while holding balanceLock. An injected userStreamStarter,
 * when set, replaces the built-in logic entirely. Otherwise one profile fetches a listenKey over
 * HTTP, connects with it, and starts a receive loop plus a keep-alive task. Every other profile
 * connects to one of two fixed stream URLs, sends an HMAC-SHA256 signed logon and requires a 200
 * status reply before starting the receive loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using App.Serialization;
using Resources;

namespace WELVORO.Binance;

public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource, IDisposable
{
    private async Task ConnectWebSocketAsync2(CancellationToken cancellationToken, bool forceReconnect)
    {
        // The whole connect runs under the lock, so a second caller waits and, unless forcing,
        // then finds the open socket and returns early.
        await this.balanceLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (this.userStreamStarter != null)
            {
                await this.userStreamStarter(cancellationToken, forceReconnect).ConfigureAwait(false);
                // isStarted is set only if the injected starter completes without throwing.
                this.isStarted = true;
                return;
            }
            if (!forceReconnect && this.isStarted && this.marketSocket2?.State == WebSocketState.Open)
            {
                return;
            }
            // isStarted is cleared before teardown, so any failure further down leaves the client
            // marked as not started.
            this.isStarted = false;
            this.marketSocket2?.Abort();
            this.marketSocket2?.Dispose();
            var socket = CreateSocket();
            var profile = BinanceApiConfiguration.ProfileFromBaseUrl(this.apiConfiguration.ResolveBaseUrl());
            if (profile == StringTable.ResourceText385())
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, StringTable.ResourceText386());
                request.Headers.TryAddWithoutValidation(StringTable.ResourceText333(), this.apiConfiguration.ApiKey);
                using var httpResponse = await this.httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (!httpResponse.IsSuccessStatusCode)
                {
                    // Only the HTTP status code is carried in the exception; the response body is
                    // not read.
                    throw new BinanceApiException(StringTable.ResourceText387(), 0, (int)httpResponse.StatusCode, null, false, null);
                }
                using var document = JsonDocument.Parse(await httpResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
                var listenKey = document.RootElement.GetStringProperty(StringTable.ResourceText388(), StringTable.ResourceText26());
                // A missing or empty listenKey property is treated as a failure, like an error
                // status.
                if (string.IsNullOrEmpty(listenKey))
                {
                    throw new BinanceApiException(StringTable.ResourceText389(), 0, 0, null, false, null);
                }
                // The key is escaped before being appended, so reserved characters cannot alter
                // the URL.
                await socket.ConnectAsync(
                    new Uri(string.Concat(this.apiConfiguration.ResolveWebSocketUrl(), StringTable.ResourceText12(), Uri.EscapeDataString(listenKey))),
                    cancellationToken).ConfigureAwait(false);
                this.marketSocket2 = socket;
                this.isStarted = true;
                // Both tasks are started but not awaited, so they keep running after the lock is
                // released.
                _ = this.ReceiveUserMessagesAsync(socket);
                _ = this.MaintainListenKeyAsync(listenKey, socket);
                return;
            }

            var streamUrl = profile == StringTable.ResourceText390() ? StringTable.ResourceText392() : StringTable.ResourceText391();
            // Connect, logon send and reply receive share this token, which ends on caller
            // cancellation, client-wide cancellation or after 15 seconds.
            using var connectTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.cancellationSource.Token);
            connectTokenSource.CancelAfter(TimeSpan.FromSeconds(15));
            await socket.ConnectAsync(new Uri(streamUrl), connectTokenSource.Token).ConfigureAwait(false);
            // sequenceCounter is added to the clock milliseconds; for example, a clock value of
            // 1000 ms with a counter of 3 gives 1003.
            var timestamp = new DateTimeOffset(this.clock()).ToUnixTimeMilliseconds() + this.sequenceCounter;
            // Ordinal sorting fixes the parameter order, so the same values always produce the
            // same canonical string and signature.
            var parameters = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                [StringTable.ResourceText393()] = this.apiConfiguration.ApiKey,
            };
            parameters[StringTable.ResourceText368()] = timestamp.ToString(CultureInfo.InvariantCulture);
            var canonical = string.Join(StringTable.ResourceText16(), parameters.Select(parameter => string.Concat(parameter.Key, "=", parameter.Value)));
            var signature = ComputeHmacSha256Hex(canonical, this.apiConfiguration.ApiSecret);
            var logon = JsonSerializer.SerializeToUtf8Bytes(new TripleRecord<string, string, SignedRequest<string, long, string>>(
                StringTable.ResourceText394(), StringTable.ResourceText395(), new SignedRequest<string, long, string>(this.apiConfiguration.ApiKey, long.Parse(parameters[StringTable.ResourceText368()], CultureInfo.InvariantCulture), signature)));
            await socket.SendAsync(logon.AsMemory(), WebSocketMessageType.Text, true, connectTokenSource.Token).ConfigureAwait(false);
            using var response = await ReceiveJsonAsync(socket, connectTokenSource.Token).ConfigureAwait(false);
            // A reply without the status property reads as 0, so it fails this check like any
            // non-200 status.
            if (response.RootElement.GetInt64Property(StringTable.ResourceText59(), 0L) != 200L)
            {
                socket.Dispose();
                throw new BinanceApiException(StringTable.ResourceText396(), 0, 0, null, false, null);
            }
            this.marketSocket2 = socket;
            this.isStarted = true;
            _ = this.ReceiveUserMessagesAsync(socket);
        }
        finally
        {
            // Releasing in finally frees the lock on every return and on every exception.
            this.balanceLock.Release();
        }
    }
}
