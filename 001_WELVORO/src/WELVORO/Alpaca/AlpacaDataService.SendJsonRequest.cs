/*
 * Sends a GET request to the API and returns the parsed JSON body, throttled by one of two rate
 * limiters and retried on transient failures. Each attempt waits on the limiter, sends the request
 * and then returns, retries or throws. On the market data client, successful responses also reset
 * the limiter's interval from a response header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Orders;

namespace WELVORO.Alpaca;
public sealed partial class AlpacaDataService : IDisposable {
    private async Task<JsonDocument> SendJsonRequestAsync(HttpClient client, string path, IReadOnlyDictionary<string, string> query, CancellationToken cancellation, Action<HttpResponseMessage> responseInspector = null) {
        // Only the client that is the same instance as marketDataHttp uses dataRateLimiter; any
        // other client uses tradingRateLimiter.
        var isPrimaryClient = ReferenceEquals(client, marketDataHttp);
        var limiter = isPrimaryClient ? dataRateLimiter : tradingRateLimiter;
        for (int i = 0; i < 5; ++i) {
            // The limiter is awaited before every attempt, retries included.
            await limiter.WaitAsync(cancellation).ConfigureAwait(false);
            using var request = new HttpRequestMessage(HttpMethod.Get, BuildRequestUri(path, query));
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) {
                if (isPrimaryClient) {
                    // Two values are taken so a repeated header can be told apart from a single
                    // one.
                    var values = response.Headers.TryGetValues(Resources.Messages.nb(), out var headerValues)
                        ? headerValues.Take(2).ToArray()
                        : Array.Empty<string>();
                    // Only a single header value is passed on; zero or two values pass null.
                    limiter.SetRequestLimit(ComputeRequestIntervalMs(values.Length == 1 ? values[0] : null));
                }
                responseInspector?.Invoke(response);
                // A length of zero parses fixed text instead of reading the body; an unknown
                // (null) length still streams.
                if (response.Content.Headers.ContentLength == 0) {
                    return JsonDocument.Parse(Resources.Messages.Cb());
                }

                Stream stream = null;
                try {
                    stream = await ContentReader.ReadStreamAsync(response.Content, cancellation).ConfigureAwait(false);
                    return await JsonDocument.ParseAsync(stream, cancellationToken: cancellation).ConfigureAwait(false);
                } finally {
                    if (stream != null) await stream.DisposeAsync();
                }
            }

            var status = response.StatusCode;
            var retryable = status == HttpStatusCode.RequestTimeout
                || status == HttpStatusCode.TooManyRequests
                || status == HttpStatusCode.InternalServerError
                || status == HttpStatusCode.BadGateway
                || status == HttpStatusCode.ServiceUnavailable
                || status == HttpStatusCode.GatewayTimeout;
            if (retryable && i + 1 < 5) {
                // Backoff is 2^i seconds, so 1, 2, 4 and 8 seconds across the four possible
                // retries.
                var delay = TimeSpan.FromSeconds(Math.Pow(2, i));
                // A Retry-After delta wins over a date; a date already past becomes a negative
                // delay, clamped to zero next.
                if (response.Headers.RetryAfter?.Delta is { } delta) delay = delta; else if (response.Headers.RetryAfter?.Date is { } date) delay = date - DateTimeOffset.UtcNow;
                if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
                if (delay > TimeSpan.FromMinutes(5)) throw new HttpRequestException(Resources.Messages.nB(), null, response.StatusCode);
                response.Dispose();
                await Task.Delay(delay, cancellation).ConfigureAwait(false);
                continue;
            }

            // Reached for non-retryable statuses and for a retryable status on the fifth attempt.
            var responseText = await ContentReader.ReadStringAsync(response.Content, cancellation).ConfigureAwait(false);
            throw CreateApiException(responseText, response.StatusCode);
        }
        throw new InvalidOperationException(Resources.Messages.nC());
    }
}
