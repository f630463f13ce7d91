namespace WELVORO.Api.Models;

    /// <summary>Status response emitted by the bounded Binance crypto-download API actions.</summary>
    public sealed record CryptoDownloadStatusContract(
        string runId,
        string status,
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
