/*
 * Sends one REST request to Binance and returns the parsed JSON body, which the caller must
 * dispose. Signed calls get a timestamp offset by sequenceCounter, an extra fixed parameter, an
 * HMAC-SHA256 signature over the query string and an API key header. GET requests answered with
 * status 429 or 418 are retried up to three times after a bounded wait. A signed GET failing with
 * Binance code -1021 on the first attempt runs RunSessionAsync and retries.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Binance;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using App.Serialization;

namespace WELVORO.Binance;

public sealed partial class BinanceClient :
    ILiveBrokerAccountValuesSource,
    ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerDepthStream,
    ILiveBrokerTradePrintStream,
    ILiveBrokerTimeInForceCapability,
    ILiveBrokerExecutionInventoryAdjustmentSource,
    IDisposable
{
    private async Task<JsonDocument> SendRequestAsync(HttpMethod method, string endpoint, Dictionary<string, string>? parameters, bool signed, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(this.isClosed, this);
        if (signed) ValidateCredentials();

        // Each pass rebuilds the query so the timestamp and signature are fresh. The loop ends
        // only by returning or throwing.
        for (var attempt = 0; ; attempt++)
        {
            // Copying keeps the signing keys out of the caller's dictionary.
            var query = parameters == null ? new Dictionary<string, string>() : new Dictionary<string, string>(parameters);
            if (signed)
            {
                query["timestamp"] = (new DateTimeOffset(clock()).ToUnixTimeMilliseconds() + Interlocked.Read(in sequenceCounter)).ToString(System.Globalization.CultureInfo.InvariantCulture);
                query[global::Resources.StringTable.ResourceText367()] = global::Resources.StringTable.ResourceText362();
            }

            var queryString = BuildQueryString(query);
            // The signature covers the finished query string, so it must be appended after every
            // other parameter.
            if (signed) queryString += "&signature=" + ComputeHmacSha256Hex(queryString, apiConfiguration.ApiSecret);

            using var request = new HttpRequestMessage(method, endpoint + (queryString.Length == 0 ? "" : "?" + queryString));
            if (signed) request.Headers.TryAddWithoutValidation("X-MBX-APIKEY", apiConfiguration.ApiKey.Trim());

            using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode is System.Net.HttpStatusCode.TooManyRequests or (System.Net.HttpStatusCode)418 &&
                attempt < 3 &&
                method == HttpMethod.Get)
            {
                // With no Retry-After delta, the wait doubles: 2 s, 4 s and 8 s for attempts 0, 1
                // and 2.
                var delay = response.Headers.RetryAfter?.Delta
                            ?? TimeSpan.FromSeconds(Math.Pow(2, attempt + 1));
                // The exception's Binance code is 0 because no body has been read yet.
                if (delay > TimeSpan.FromSeconds(60))
                    throw new BinanceApiException("Binance request blocked by rate limits; refusing to wait longer than 60 seconds.",
                        0,
                        (int)response.StatusCode);
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                continue;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // A missing code property reads as 0. The document is disposed before either
                // retrying or throwing.
                var code = (int)JsonElementExtensions.GetInt64Property(document.RootElement, "code", 0L);
                document.Dispose();
                // Only attempt 0 qualifies, so this recovery runs at most once per call.
                if (code == -1021 && signed && attempt == 0 && method == HttpMethod.Get)
                {
                    await RunSessionAsync(cancellationToken).ConfigureAwait(false);
                    continue;
                }

                throw new BinanceApiException(
                    $"Binance request failed for {endpoint} with HTTP {(int)response.StatusCode} and Binance code {code}.",
                    code,
                    (int)response.StatusCode);
            }

            return document;
        }
    }
}
