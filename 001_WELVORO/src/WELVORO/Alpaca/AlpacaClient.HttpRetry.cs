/*
 * Sends Alpaca HTTP requests with a bounded retry loop and wraps failures in a single exception
 * type. SendHttpRequestAsync checks cancellation, delegates to SendWithRetryAsync, and logs and
 * rethrows anything that escapes as an AlpacaApiException. SendWithRetryAsync builds a fresh
 * request from the factory on each attempt and retries only reads. It returns the status, success
 * flag and body once a response is final or its retry limit is spent.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient:
    ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    IDisposable,
    ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerLatestQuoteSource,
    ILiveBrokerCapabilityGate,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy
{
    #region C

private async Task<ApiResponse> SendWithRetryAsync(

Func<HttpRequestMessage> requestFactory,

CancellationToken cancellationToken)

{

    // Counts retries already made; a non-throttled read stops once this reaches 4, so it is sent
    // at most five times.
    int attempt = 0;

    // Taken once, so the throttled budget covers every attempt and delay, not just the latest one.
    long startTimestamp = Stopwatch.GetTimestamp();

    while (true)

    {

    using HttpRequestMessage request = requestFactory();

    using HttpResponseMessage response = await this.httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

    // Any method other than GET, HEAD or OPTIONS counts as a write; writes return after one send
    // whatever the status.
    bool isWrite = request.Method != null && request.Method != HttpMethod.Get && request.Method != HttpMethod.Head && request.Method != HttpMethod.Options;

    bool isThrottled = !isWrite && response.StatusCode == HttpStatusCode.TooManyRequests;

    TimeSpan elapsed = Stopwatch.GetElapsedTime(startTimestamp);

    bool isFinal = response.IsSuccessStatusCode || !IsRetryableStatus(response.StatusCode);

    // When retries run out, the last retryable response is returned as an ApiResponse rather than
    // thrown.
    if (isFinal || isWrite ||
        (isThrottled ? elapsed >= ThrottledReadRetryBudget : attempt >= 4))

        {

        string content = await global::Orders.ContentReader.ReadStringAsync(response.Content, cancellationToken).ConfigureAwait(false);

        return new ApiResponse(response.StatusCode, response.IsSuccessStatusCode, content);

        }

    // Throttled reads pass the remaining budget to ResolveRetryDelay, while other retries derive
    // the delay from the Retry-After header.
    TimeSpan delay = isThrottled
        ? ResolveRetryDelay(response, attempt, ThrottledReadRetryBudget - elapsed)
        : ComputeRetryAfterDelay(response.Headers.RetryAfter, attempt);

    logger?.LogWarning(Resources.Messages.LY(), (int)response.StatusCode, (int)delay.TotalMilliseconds, attempt + 1, 4);

    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);

    attempt++;

    }

}

#endregion

#region A

private async Task<ApiResponse> SendHttpRequestAsync(

Func<HttpRequestMessage> requestFactory,

string resource,

string operation,

CancellationToken cancellationToken)

{

    // Cancellation before sending throws here, unwrapped, and is never logged as a failure.
    cancellationToken.ThrowIfCancellationRequested();

    try

      {

    return await SendWithRetryAsync(requestFactory, cancellationToken).ConfigureAwait(false);

      }catch(Exception exception)

      {

    string message = string.Concat(Resources.Messages.aa(), resource, Resources.Messages.Lx());

    LogFailure(operation, message, exception);

    throw new AlpacaApiException(message, exception, true);

      }

}

#endregion
}
