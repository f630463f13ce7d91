namespace WELVORO.Api.Models;

    // ========================================================================
    // Binance downloads
    // ========================================================================

    /// <summary>Response body for GET /downloads/binance/symbols.</summary>
    public sealed record BinanceDownloadListContract(
        string runId,
        string exchange,
        string profile,
        DateTime queuedAtUtc,
        DateTime? completedAtUtc,
        int symbolsReceived,
        int symbolsProcessed,
        int symbolsCompletedSuccessfully,
        int symbolsFailed,
        string? message,
        long secondsFetched,
        string? completedRunId,
        Dictionary<string, string> updatedModules);

    /// <summary>Status response for GET /downloads/binance/symbols/status/{runId}.</summary>
    public sealed record BinanceDownloadStatusContract(
        string runId,
        string exchange,
        string profile,
        DateTime startedAtUtc,
        DateTime? completedAtUtc,
        int symbolsReceived,
        int symbolsPersisted,
        int symbolsCompletedSuccessfully,
        int symbolsFailed,
        string? message,
        long secondsFetched,
        string? completedRunId,
        Dictionary<string, string> updatedModules,
        List<DownloadSymbolResultDto>? symbolResults = null);

    // ========================================================================
    // SecurityMaster downloads
    // ========================================================================

    /// <summary>Response for POST /downloads/securitymaster/files.</summary>
    public sealed record SecurityMasterFilesContract(
        bool accepted,
        int totalFilesLoaded,
        string? message,
        string? errorCode,
        string? sourceDirectory,
        string? completedRunId,
        SecurityMasterCountsDto? counts);

    /// <summary>Response for POST /downloads/ctrader/securities.</summary>
    public sealed record CTraderSecurityMasterContract(
        bool accepted,
        int totalSecuritiesLoaded,
        string? message,
        string? errorCode,
        string? sourceDirectory,
        string? completedRunId,
        SecurityMasterCountsDto? counts);
