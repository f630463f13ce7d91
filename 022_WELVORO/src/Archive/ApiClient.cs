using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Configuration;
using WELVORO.Massive;
using Microsoft.Extensions.Logging;

namespace Archive;

// REST client for the Massive API with per-credential request pacing.
internal sealed partial class ApiClient : IDisposable
{
    private const int ArchiveChunkBytes = 32 * 1024 * 1024;
    private const int DefaultPageSize = 2048;
    private const int MaxPageSize = 256;
    private const int MaxAttemptsCeiling = 5;
    /// <summary>
    /// Upper bound on any wait this client accepts: both TryGetRetryDelay and IsTransientFailure
    /// refuse to retry when the requested delay is longer than this.
    /// </summary>
    private static readonly TimeSpan CacheLifetime;
    private static readonly Encoding TextEncoding;
    /// <summary>
    /// Static, so every ApiClient in the process shares it, holding one RequestThrottle per
    /// credential fingerprint.
    /// </summary>
    private static readonly ConcurrentDictionary<string, RequestThrottle> UsageByCredential = new();

    private readonly string credentialFingerprint;
    private readonly HttpClient httpClient;
    private readonly string apiKey;
    private readonly RequestThrottle usageLimiter;
    private readonly int effectiveRequestsPerMinute;
    private readonly MassiveRestUsage.UsageTracker restUsageState;
    private readonly ILogger<ApiClient> logger;
    // Cap on retry attempts before a retryable response is returned.
    private readonly int maxRetryAttempts;
    private readonly int archiveRequestAttempts;
    /// <summary>
    /// Holds the handler-built client's timeout, because the constructor replaces the client's own
    /// Timeout with an infinite one.
    /// </summary>
    private readonly TimeSpan originalTimeout;
    private readonly TimeSpan archiveInitialRetryDelay;
    private readonly TimeSpan archiveMaxRetryDelay;
    private readonly TimeSpan archiveRequestTimeout;
    private bool disposed;

    // Surfaces what the historical-archive request budget resolved to.
    internal int ArchiveRequestAttempts
    {
        get
        {
            return this.archiveRequestAttempts;
        }
    }

    // Fingerprint of the resolved key, exposed without ever revealing the credential text itself.
    internal string CredentialFingerprint
    {
        get
        {
            return this.credentialFingerprint;
        }
    }

    // Resolves the API key and joins the shared per-credential REST budget keyed by its
    // fingerprint, so clients using the same credential pool their pacing.
    public ApiClient(MassiveApiConfiguration configuration, HttpMessageHandler handler = null,
        ILogger<ApiClient> logger = null)
    {
        ArgumentNullException.ThrowIfNull(configuration, Resources.Messages.aS());
        this.logger = logger;
        // Key resolution comes first because the fingerprint, the shared usage tracker and the
        // throttle below are all keyed by it.
        this.apiKey = MassiveApiKeyResolver.Resolve(configuration);
        this.credentialFingerprint = MassiveApiKeyResolver.ComputeKeyFingerprint(this.apiKey);
        this.restUsageState = MassiveRestUsage.GetTracker(this.CredentialFingerprint);
        // Throttle-backoff budget, clamped so a misconfigured value can't disable the backoff or overload Massive.
        this.maxRetryAttempts = Math.Clamp(configuration.MaxRetryAttempts, 1, 5);
        // Extended historical-archive budget, clamped to 1–100 so a misconfigured value can
        // neither disable the attempts nor spin up an unbounded retry loop.
        this.archiveRequestAttempts = Math.Clamp(configuration.ArchiveRequestMaxAttempts, 1, 100);
        // Each archive delay and the timeout must be finite and within (0, 86400] seconds;
        // otherwise ToTimeSpanSeconds throws ArgumentOutOfRangeException naming the setting.
        this.archiveInitialRetryDelay = ToTimeSpanSeconds(configuration.ArchiveRequestInitialRetryDelaySeconds, Resources.Messages.Gq());
        this.archiveMaxRetryDelay = ToTimeSpanSeconds(configuration.ArchiveRequestMaxRetryDelaySeconds, Resources.Messages.GR());
        this.archiveRequestTimeout = ToTimeSpanSeconds(configuration.ArchiveRequestTimeoutSeconds, Resources.Messages.Gr());
        if (this.archiveMaxRetryDelay < this.archiveInitialRetryDelay)
        {
            // If the operator caps retry delay below the first retry delay, treat the cap as
            // the starting point for every pass rather than letting the sequence regress.
            this.archiveMaxRetryDelay = this.archiveInitialRetryDelay;
        }
        // The effective rate may differ from the configured RestRequestsPerMinute; the difference
        // is only logged below, not rejected.
        this.effectiveRequestsPerMinute = configuration.GetEffectiveRestRequestsPerMinute();
        // GetOrAdd: the first entrant for a credential creates the budget; later ones adopt it.
        this.usageLimiter = UsageByCredential.GetOrAdd(
            this.CredentialFingerprint,
            DelegateCache.Instance.CreateUsage,
            this.restUsageState);
        if (this.effectiveRequestsPerMinute != configuration.RestRequestsPerMinute)
        {
            this.logger?.LogInformation(
                message: Resources.Messages.GS(),
                args: [this.effectiveRequestsPerMinute, configuration.RestRequestsPerMinute]);
        }
        var uri = UriParser.ParseWebUri(configuration.BaseUrl, Resources.Messages.Gs());
        this.httpClient = HttpClientFactory.CreateHttpClient(handler);
        this.originalTimeout = this.httpClient.Timeout;
        // With Timeout infinite, HttpClient never cancels a request by itself, so any time limit
        // has to come from a cancellation token.
        this.httpClient.Timeout = Timeout.InfiniteTimeSpan;
        // Any trailing '/' is trimmed before the resource suffix is appended, so a base URL with
        // or without one gives the same BaseAddress.
        this.httpClient.BaseAddress = new Uri(
            uriString: $"{uri.AbsoluteUri.TrimEnd('/')}{Resources.Messages.dZ()}",
            uriKind: UriKind.Absolute);
        // Added to DefaultRequestHeaders, so every request from this client carries the same
        // Accept value.
        this.httpClient.DefaultRequestHeaders.Accept.Add(item: new(mediaType: Resources.Messages.GT()));
    }

    /// <summary>
    /// Calls SendWithStatusAsync with all three flags false and no extra argument, then keeps only
    /// the JsonDocument from the returned tuple; the caller receives the document and should
    /// dispose it.
    /// </summary>
    public async Task<JsonDocument> SendJsonAsync(
        string path,
        IReadOnlyDictionary<string, string> query = null,
        CancellationToken cancellationToken = default)
    {
        var result =
            await this.SendWithStatusAsync(
                    path,
                    query,
                    false,
                    cancellationToken,
                    false,
                    null,
                    false)
                .ConfigureAwait(continueOnCapturedContext: false);
        return result.Item1;
    }

    /// <summary>
    /// Unlike SendJsonAsync, this goes through SendRequestAsync with its final flag set to true and
    /// returns the full RequestResult unchanged.
    /// </summary>
    internal async Task<RequestResult> ExecuteAsync(
        string path,
        IReadOnlyDictionary<string, string> query,
        CancellationToken cancellationToken)
    {
        var result =
            await this.SendRequestAsync(
                    path,
                    query,
                    cancellationToken,
                    true)
                .ConfigureAwait(continueOnCapturedContext: false);
        return result;
    }

    /// <summary>
    /// Doubles the initial archive delay per attempt and clamps at the maximum: with 2 s initial
    /// and 60 s max, attempts 1, 2 and 3 give 2, 4 and 8 s, and attempt 6 (64 s) returns 60 s. The
    /// exponent cap of 30 keeps the product finite, and attempt 0 yields half the initial delay.
    /// </summary>
    internal TimeSpan ComputeBackoff(int attempt)
    {
        var seconds = this.archiveInitialRetryDelay.TotalSeconds * Math.Pow(2d, Math.Min(attempt - 1, 30));
        if (seconds >= this.archiveMaxRetryDelay.TotalSeconds)
        {
            return this.archiveMaxRetryDelay;
        }
        return TimeSpan.FromSeconds(seconds);
    }

    internal static bool IsTransientFailure(Exception exception)
    {
        // Network, I/O and timeout exceptions count as transient; OperationCanceledException also
        // covers TaskCanceledException, so cancellation requested by the caller is classed
        // transient too.
        if (exception is HttpRequestException ||
            exception is IOException ||
            exception is OperationCanceledException ||
            exception is TimeoutException)
        {
            return true;
        }
        var apiException = exception as MassiveApiException;
        // Anything other than a MassiveApiException, and any rate-limit error, is not transient
        // here.
        if (apiException == null || apiException.IsRateLimitError)
        {
            return false;
        }
        // A server-demanded wait beyond the cap is not worth retrying.
        var retryAfter = apiException.RetryAfter;
        if (retryAfter.HasValue && retryAfter.GetValueOrDefault() > CacheLifetime)
        {
            return false;
        }
        // Only 500, 502, 503 and 504 remain retryable; any other status code, or none at all,
        // returns false.
        var statusCode = apiException.StatusCode;
        return statusCode.HasValue && IsServerError(statusCode.GetValueOrDefault());
    }

    /// <summary>
    /// Cuts everything from the first '?', turns an absolute URI with either accepted scheme into
    /// just its path, and appends a fixed marker when a query was removed. Relative input such as
    /// "/a/b?c=1" skips the URI step and becomes "/a/b" plus the marker.
    /// </summary>
    private static string StripQuery(string value)
    {
        var result = value;
        var queryIndex = result.IndexOf('?');
        var hadQuery = queryIndex >= 0;
        if (hadQuery)
        {
            result = result.Substring(0, queryIndex);
        }
        if (Uri.TryCreate(result, UriKind.Absolute, out var uri))
        {
            var scheme = uri.Scheme;
            if (scheme == Resources.Messages.GU() || scheme == Resources.Messages.Gt())
            {
                result = uri.AbsolutePath;
            }
        }
        return hadQuery ? result + Resources.Messages.Gu() : result;
    }

    /// <summary>
    /// Accepts finite values in (0, 86400] seconds, so zero, negatives, NaN, infinity and anything
    /// over a day are rejected.
    /// </summary>
    private static TimeSpan ToTimeSpanSeconds(double seconds, string parameterName)
    {
        if (double.IsFinite(seconds) && seconds > 0d && seconds <= 86400d)
        {
            return TimeSpan.FromSeconds(seconds);
        }
        throw new ArgumentOutOfRangeException(parameterName, Resources.Messages.GV());
    }

    /// <summary>
    /// Covers 429 plus the four server errors from IsServerError; 501 and other 5xx codes are not
    /// retried.
    /// </summary>
    private static bool IsRetryableStatus(HttpStatusCode statusCode)
    {
        return statusCode == HttpStatusCode.TooManyRequests || IsServerError(statusCode);
    }

    private static bool IsServerError(HttpStatusCode statusCode)
    {
        return statusCode == HttpStatusCode.InternalServerError ||
            statusCode is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;
    }

    /// <summary>
    /// Returns false once attempt reaches maxRetryAttempts, so with the budget at 3 only attempts 1
    /// and 2 can wait.
    /// </summary>
    private bool TryGetRetryDelay(HttpResponseHeaders headers, int attempt, out TimeSpan delay)
    {
        if (attempt >= this.maxRetryAttempts)
        {
            delay = TimeSpan.Zero;
            return false;
        }
        // Honor Retry-After: delta-seconds first, then HTTP-date; without it, 5 s per attempt.
        var retryAfter = GetRetryAfter(headers);
        // Fallback example: attempt 2 with no Retry-After header waits 10 s.
        delay = retryAfter ?? TimeSpan.FromSeconds(attempt * 5);
        // A Retry-After date already in the past gives a negative delay, and a wait longer than
        // CacheLifetime is refused; both end the retries.
        return delay >= TimeSpan.Zero && delay <= CacheLifetime;
    }

    /// <summary>
    /// Returns null when the header is absent or carries neither form; a date is turned into the
    /// time remaining from now, which can be negative.
    /// </summary>
    private static TimeSpan? GetRetryAfter(HttpResponseHeaders headers)
    {
        var delta = headers.RetryAfter?.Delta;
        if (delta.HasValue)
        {
            return delta;
        }
        {
            var date = headers.RetryAfter?.Date;
            if (!date.HasValue)
            {
                return default;
            }
            var now = DateTimeOffset.UtcNow;
            return date.GetValueOrDefault() - now;
        }
    }

    /// <summary>
    /// Thin wrapper over EnumerateCore: discardTornFirstPage moves ahead of cancellationToken in
    /// the positional call and a fixed true is inserted after it, so this order must be kept if
    /// either signature changes.
    /// </summary>
    internal IAsyncEnumerable<JsonElement> EnumerateElements(
        string path,
        IReadOnlyDictionary<string, string> query,
        CancellationToken cancellationToken,
        bool discardTornFirstPage = true,
        bool omitLiveAffirmation = false,
        Action<JsonElement, int, bool> observePage = null)
    {
        return this.EnumerateCore(
            path,
            query,
            discardTornFirstPage,
            cancellationToken,
            true,
            omitLiveAffirmation,
            observePage);
    }

    /// <summary>
    /// Builds an order-independent form of the URI: one named parameter is removed and the rest are
    /// sorted by key ignoring case, then by value ordinally, so "?b=2&amp;a=1" and "?a=1&amp;b=2"
    /// yield the same string.
    /// </summary>
    private static string CanonicalizeUri(Uri uri)
    {
        var uriBuilder = new UriBuilder(uri);
        var dictionary = ParseQuery(uriBuilder.Query);
        dictionary.Remove(Resources.Messages.Gv());
        uriBuilder.Query = string.Join(
            separator: '&',
            values: dictionary.OrderBy(
                    keySelector: pair => pair.Key,
                    comparer: StringComparer.OrdinalIgnoreCase)
                .ThenBy(
                    keySelector: pair => pair.Value,
                    comparer: StringComparer.Ordinal)
                .Select(DelegateCache.Instance.FormatQueryPair));
        return uriBuilder.Uri.AbsoluteUri;
    }
}
