namespace WELVORO.Core.Configuration;

/// <summary>
/// Configuration object for Massive.com API connections.
/// This is separate from ApiConfig to allow for Massive-specific settings
/// and to support both Polygon.io legacy and Massive.com endpoints.
/// </summary>
public sealed class MassiveApiConfiguration
{
    /// <summary>
    /// Base URL for Massive REST API.
    /// Default: https://api.massive.com.
    /// Set to https://api.polygon.io for Polygon.io legacy endpoints.
    /// </summary>
    public string BaseUrl { get; set; } = "https://api.massive.com";

    /// <summary>
    /// WebSocket URL for the Massive.com stocks real-time subscription arm.
    /// Default: wss://socket.massive.com/stocks.
    /// </summary>
    public string WebSocketUrl { get; set; } = "wss://socket.massive.com/stocks";

    /// <summary>
    /// Delayed WebSocket URL for Massive.com free tier or delayed data.
    /// Default: wss://delayed.massive.com/stocks
    /// </summary>
    public string DelayedWebSocketUrl { get; set; } = "wss://delayed.massive.com/stocks";

    /// <summary>
    /// Base URL for Massive.com Flat Files S3 API.
    /// Default: https://files.massive.com
    /// </summary>
    public string FlatFilesBaseUrl { get; set; } = "https://files.massive.com";

    /// <summary>
    /// API Key for Massive.com authentication.
    /// If not set, will attempt to read from files configured by ApiKeyFilePath (or defaults).
    /// </summary>
    public string? ApiKey { get; set; }

    /// <summary>
    /// Path to a file that contains the mandatory Massive REST/WebSocket API key. The file may
    /// contain the key itself or a small JSON object with an ApiKey property.
    /// </summary>
    public string? ApiKeyFilePath { get; set; }

    /// <summary>
    /// Dev helper file where WELVORO can store the Massive key pasted into the UI.
    /// Defaults to the WELVORO user profile when unset.
    /// </summary>
    public string? SavedRestApiKeyFilePath { get; set; }

    /// <summary>
    /// Optional local .env file that contains both S3 credential names. This intentionally
    /// has no implicit default; flat-file access requires a configured local source.
    /// </summary>
    public string? LegacyFlatFilesBundlePath { get; set; }

    /// <summary>
    /// S3 Access Key ID for Massive.com Flat Files.
    /// If not set, will attempt to read from the configured .env bundle, then AWS_ACCESS_KEY_ID
    /// environment variable or default credential files.
    /// </summary>
    public string? FlatFilesAccessKeyId { get; set; }

    /// <summary>
    /// S3 Secret Access Key for Massive.com Flat Files.
    /// If not set, will attempt to read from the configured .env bundle, then AWS_SECRET_ACCESS_KEY
    /// environment variable or default credential files.
    /// </summary>
    public string? FlatFilesSecretAccessKey { get; set; }

    /// <summary>
    /// Optional local file containing the Flat Files S3 access key id.
    /// </summary>
    public string? FlatFilesAccessKeyIdFilePath { get; set; }

    /// <summary>
    /// Optional local file containing the Flat Files S3 secret access key.
    /// </summary>
    public string? FlatFilesSecretAccessKeyFilePath { get; set; }

    /// <summary>
    /// S3 Bucket name for Massive.com Flat Files.
    /// </summary>
    public string FlatFilesBucketName { get; set; } = "flatfiles";

    /// <summary>
    /// AWS Region for Massive.com Flat Files S3 API.
    /// </summary>
    public string FlatFilesRegion { get; set; } = "us-east-1";

    /// <summary>
    /// Maximum concurrent Flat Files object downloads for large multi-object plans.
    /// </summary>
    public int FlatFilesMaxParallelDownloads { get; set; } = 16;

    /// <summary>
    /// Minimum source bytes assigned to one parallel range GET when the object has at least
    /// two downloadable chunks; objects at or below this size use sequential reads.
    /// </summary>
    public long FlatFilesDownloadChunkSizeBytes { get; set; } = 32 * 1024 * 1024;

    /// <summary>
    /// Maximum day-sized Flat Files jobs active in one foreground group.
    /// </summary>
    public int FlatFilesMaxConcurrentDays { get; set; } = 8;

    /// <summary>
    /// Optimizes converter-isolated `.csv.gz` filtering while downloading by using faster
    /// GZip compression for the filtered intermediates.
    /// </summary>
    public bool FilteredArchiveFastCompression { get; set; }

    /// <summary>
    /// Uses a direct S3 response body and one free-space check per day instead of
    /// many ranged GETs and repeated disk polling.
    /// </summary>
    public bool FilteredArchiveFastTransfer { get; set; }

    /// <summary>
    /// Experimental converter cache mode. Retains accepted gzipped CSVs for
    /// provenance and corruption repair.
    /// </summary>
    public bool FlatFilesRetainOrdinarySources { get; set; } = false;

    /// <summary>
    /// Minimum wall time without a newly read body byte that counts as a Flat Files stall.
    /// </summary>
    public int FlatFilesDownloadStallTimeoutSeconds { get; set; } = 45;

    /// <summary>
    /// Default asset family for download operations.
    /// </summary>
    public string DefaultAssetFamily { get; set; } = "equities";

    /// <summary>
    /// Default adjustment mode for download operations.
    /// </summary>
    public string DefaultAdjustmentMode { get; set; } = "split_adjusted";

    /// <summary>
    /// Whether the API key has WebSocket entitlement.
    /// </summary>
    public bool HasWebSocketEntitlement { get; set; } = true;

    /// <summary>
    /// Whether to use the delayed WebSocket endpoint (for free tier users or to save connections)
    /// </summary>
    public bool UseDelayedWebSocket { get; set; } = true;

    /// <summary>
    /// Number of minutes a delayed WebSocket endpoint on an unrecognized host lags real time.
    /// </summary>
    public int DelayedDataLagMinutes { get; set; } = 15;

    /// <summary>
    /// Selected Massive live stocks transport: websocket or rest.
    /// </summary>
    public string LiveTransport { get; set; } = MassiveLiveTransportIds.WebSocket;

    /// <summary>
    /// When UseDelayedWebSocket is set, the override is ignored and DelayedWebSocketUrl is always
    /// returned.
    /// </summary>
    public string GetSelectedWebSocketUrl(string? realTimeUrlOverride = null) =>
        UseDelayedWebSocket ? DelayedWebSocketUrl : realTimeUrlOverride ?? WebSocketUrl;

    /// <summary>
    /// Returns how many minutes the selected stream lags real time, or null when it is treated as
    /// real time. A known host decides this regardless of UseDelayedWebSocket; the flag and
    /// DelayedDataLagMinutes apply only to unrecognized hosts or unparsable URLs.
    /// </summary>
    public int? GetWebSocketDelayMinutes(string? realTimeUrlOverride = null)
    {
        // An unparsable URL falls back to the flag, and a negative configured lag is clamped to 0.
        if (!Uri.TryCreate(GetSelectedWebSocketUrl(realTimeUrlOverride), UriKind.Absolute, out var uri))
            return UseDelayedWebSocket ? Math.Max(0, DelayedDataLagMinutes) : null;

        // IdnHost gives the ASCII form of the host, and the trailing dot is removed, so
        // "Delayed.Massive.com." still matches the comparisons below.
        var host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
        // Known delayed hosts always report 15, even when DelayedDataLagMinutes holds another
        // value.
        if (host == "delayed.massive.com" || host == "delayed.polygon.io")
            return 15;

        // Known real-time hosts report no delay even if UseDelayedWebSocket is set, for example
        // when DelayedWebSocketUrl points at socket.massive.com.
        if (host == "socket.massive.com" || host == "socket.polygon.io")
            return null;

        // An unrecognized host follows the flag, so a custom delayed endpoint reports
        // DelayedDataLagMinutes, for example 20, while a custom real-time endpoint reports null.
        return UseDelayedWebSocket ? Math.Max(0, DelayedDataLagMinutes) : null;
    }

    /// <summary>
    /// Both conditions must hold: the transport must normalize to the WebSocket id, and the selected
    /// URL must resolve to a known delay.
    /// </summary>
    public bool UsesDelayedLiveWebSocket(string? realTimeUrlOverride = null) =>
        MassiveLiveTransportIds.Normalize(LiveTransport) == MassiveLiveTransportIds.WebSocket &&
        GetWebSocketDelayMinutes(realTimeUrlOverride).HasValue;

    /// <summary>
    /// No override is passed, so the lag comes from WebSocketUrl or DelayedWebSocketUrl. With a 15
    /// minute lag, 14:30 wall time maps to 14:15 feed time; a null lag leaves the time unchanged.
    /// </summary>
    public DateTime GetWebSocketFeedTimeUtc(DateTime wallTimeUtc) =>
        wallTimeUtc.AddMinutes(-(GetWebSocketDelayMinutes() ?? 0));

    /// <summary>
    /// Polling interval in seconds for DelayedWebSocket live bars backed by Massive REST
    /// aggregates.
    /// </summary>
    public int LiveAggregatePollingIntervalSeconds { get; set; } = 15;

    /// <summary>
    /// Whether the API key has Flat Files entitlement
    /// </summary>
    public bool HasFlatFilesEntitlement { get; set; }

    /// <summary>
    /// Whether to enable Flat Files access when no explicit value is supplied.
    /// </summary>
    public bool EnableFlatFiles { get; set; }

    /// <summary>
    /// Whether to prefer Flat Files over REST API for historical data
    /// </summary>
    public bool PreferFlatFiles { get; set; }

    /// <summary>
    /// Sustained REST request budget in requests per minute.
    /// A non-empty MASSIVE_RATE_LIMIT_PER_MINUTE environment variable overrides it.
    /// </summary>
    public int RestRequestsPerMinute { get; set; } = 4;

    /// <summary>
    /// The environment variable takes precedence over the property, but the property is still
    /// validated first, so a non-positive RestRequestsPerMinute throws even when a valid override
    /// is set.
    /// </summary>
    public int GetEffectiveRestRequestsPerMinute()
    {
        var requestsPerMinute = RestRequestsPerMinute;

        if (requestsPerMinute <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(RestRequestsPerMinute),
                "REST request budget must be a positive number of requests per minute.");
        }

        var configured = Environment.GetEnvironmentVariable("MASSIVE_RATE_LIMIT_PER_MINUTE");
        // An unset, empty or whitespace-only variable falls back to the property.
        if (string.IsNullOrWhiteSpace(configured))
            return requestsPerMinute;

        // Values such as "0", "-3", "abc" or a number beyond int range throw rather than fall
        // back. Surrounding whitespace is accepted, so " 60 " gives 60.
        if (!int.TryParse(configured, out var configuredRequestsPerMinute) || configuredRequestsPerMinute <= 0)
        {
            throw new InvalidOperationException(
                $"Invalid MASSIVE_RATE_LIMIT_PER_MINUTE value '{configured}'. Expected a positive integer.");
        }

        return configuredRequestsPerMinute;
    }

    /// <summary>
    /// Maximum retry attempts for failed small API requests (ordinary reference/news/indicator REST).
    /// S3 archive byte transfers use ArchiveRequestMaxAttempts instead.
    /// </summary>
    public int MaxRetryAttempts { get; set; } = 5;

    /// <summary>
    /// Transient S3 archive retry policy.
    /// </summary>
    public int ArchiveRequestMaxAttempts { get; set; } = 12;
    /// <summary>
    /// These are seconds held as doubles, so fractional values such as 0.5 are accepted.
    /// </summary>
    public double ArchiveRequestInitialRetryDelaySeconds { get; set; } = 2d;
    public double ArchiveRequestMaxRetryDelaySeconds { get; set; } = 60d;
    public double ArchiveRequestTimeoutSeconds { get; set; } = 75d;
}
