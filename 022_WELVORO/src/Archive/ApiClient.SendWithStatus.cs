/*
 * Sends a GET request with throttling, a per-attempt timeout and optional gzip, then returns the
 * parsed JSON body with any provider status taken from an error payload. Each loop pass throttles,
 * sends and inspects the status code. Failures either throw or yield a retry delay, and successful
 * responses are still checked for an error payload in the body, which may also be retried. Archive
 * attempts get their own timeout and never retry server errors here, so they are reported to the
 * caller.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Massive;
using Microsoft.Extensions.Logging;

namespace Archive;

/// <summary>
/// Thin HTTP client for Massive API requests.
/// </summary>
internal sealed partial class ApiClient : IDisposable
{
    /// <summary>
    /// The caller owns the returned JsonDocument and must dispose it; when allowErrorPayload
    /// accepts an error body, the document comes back together with its provider status.
    /// </summary>
    private async Task<(JsonDocument Document, string? ProviderStatus)> SendWithStatusAsync(
        string path,
        IReadOnlyDictionary<string, string>? query,
        bool compressed,
        CancellationToken cancellationToken,
        bool allowErrorPayload,
        int? archiveAttempt,
        bool requireResults)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        var uri = BuildUri(path, query);

        // The loop has no bound of its own and leaves only by return or throw; retries stop when
        // TryGetRetryDelay declines for the current attempt number.
        for (var attempt = 1; ; attempt++)
        {
            // Throttling runs on every pass, so retries count against the per-minute budget too.
            await usageLimiter.ThrottleAsync(effectiveRequestsPerMinute, cancellationToken).ConfigureAwait(false);

            // The linked source times out this attempt alone while still honouring the caller's
            // cancellation.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(archiveAttempt.HasValue ? archiveRequestTimeout : originalTimeout);
            var requestToken = timeoutCts.Token;

            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            if (compressed)
            {
                request.Headers.AcceptEncoding.ParseAdd("gzip");
            }

            HttpStatusCode statusCode;
            TimeSpan retryDelay;

            // Reading headers first lets failures be judged before the body is read, and the body
            // is read only where it is used.
            using (var response = await httpClient.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        requestToken)
                    .ConfigureAwait(false))
            {
                statusCode = response.StatusCode;

                if (statusCode == HttpStatusCode.TooManyRequests)
                {
                    // A 429 is recorded in the shared usage state before any retry decision.
                    restUsageState.RecordRateLimit();
                }

                if (!response.IsSuccessStatusCode)
                {
                    var retryAfter = GetRetryAfter(response.Headers);
                    var archiveFailure = archiveAttempt.HasValue && IsServerError(statusCode);

                    // Archive server errors throw without reading the body while archive attempts
                    // remain or Retry-After exceeds CacheLifetime; on the last attempt with a
                    // short wait they fall through to the next check.
                    if (archiveFailure
                        && (archiveAttempt < archiveRequestAttempts || retryAfter > CacheLifetime))
                    {
                        throw new MassiveApiException(
                            $"Massive responded for '{StripQuery(path)}' with {(int)statusCode}.",
                            statusCode,
                            null,
                            null,
                            false,
                            false,
                            null)
                        {
                            RetryAfter = retryAfter,
                        };
                    }

                    // Any failure that will not be retried reads the body so the exception carries
                    // the error content.
                    if (archiveFailure
                        || !IsRetryableStatus(statusCode)
                        || !TryGetRetryDelay(response.Headers, attempt, out retryDelay))
                    {
                        var errorContent = await ReadContentAsync(
                                response,
                                requestToken,
                                compressed)
                            .ConfigureAwait(false);

                        throw CreateException(statusCode, errorContent, retryAfter);
                    }
                }
                else
                {
                    var content = await ReadContentAsync(
                            response,
                            requestToken,
                            compressed)
                        .ConfigureAwait(false);

                    // An empty or whitespace body parses as an empty object rather than failing.
                    var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(content) ? "{}" : content);

                    if (!TryParseError(document.RootElement, statusCode, out var payloadError))
                    {
                        return (document, null);
                    }

                    if (allowErrorPayload && HasErrorDetails(payloadError, document.RootElement, requireResults))
                    {
                        return (document, payloadError.ProviderStatus);
                    }

                    // The document is disposed here because it is neither returned nor kept for a
                    // retry.
                    document.Dispose();

                    // Of the payload errors, only rate-limit ones are retried.
                    if (!payloadError.IsRateLimitError
                        || !TryGetRetryDelay(response.Headers, attempt, out retryDelay))
                    {
                        throw payloadError;
                    }
                }
            }

            // retryDelay is always assigned here, since this point is reached only after
            // TryGetRetryDelay succeeded.
            logger?.LogWarning(
                "Massive retry (status {Status}) attempt {Attempt} of {MaxRetries} after {Delay}s",
                (int)statusCode,
                attempt + 1,
                maxRetryAttempts,
                retryDelay.TotalSeconds);

            // The wait uses the caller's token, so the per-attempt timeout does not cut it short.
            await Task.Delay(retryDelay, cancellationToken).ConfigureAwait(false);
        }
    }
}
