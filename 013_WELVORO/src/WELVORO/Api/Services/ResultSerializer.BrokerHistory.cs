using WELVORO.Api.Models;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

// The reads of the broker-history and artifact handlers: a stored result's orders and
// trades inside a window, newest first, and the completed artifact store as a stream.
public sealed partial class ResultSerializer
{
    /// <summary>The completed artifact store of a job: its stream, length and SHA-256.</summary>
    public sealed record ArtifactStoreTransfer(Stream Content, long ContentLength, string Sha256);

    /// <summary>
    /// The stored orders whose fill (else submission) lies in the window, newest first; one more
    /// than the limit, so the caller can tell the list was cut.
    /// </summary>
    public Task<List<BacktestOrderDto>> LoadOrdersForHistoryAsync(string jobId, DateTime fromUtc, DateTime toUtc, int limit) =>
        Task.FromResult(ReadStoredRows(jobId, Resources.ProviderCatalog.aAk(), DelegateCache.KeySelectors.DeserializeOrders)
            .Where(order => (order.FilledTime ?? order.SubmittedTime) is var time && time >= fromUtc && time <= toUtc)
            .OrderByDescending(order => order.FilledTime ?? order.SubmittedTime)
            .Take(limit + 1)
            .ToList());

    /// <summary>The stored trades whose exit (else entry) lies in the window, newest first; one more than the limit.</summary>
    public Task<List<TradeDto>> LoadTradesForHistoryAsync(string jobId, DateTime fromUtc, DateTime toUtc, int limit) =>
        Task.FromResult(ReadStoredRows(jobId, Resources.ProviderCatalog.gn(), DelegateCache.KeySelectors.DeserializeTrades)
            .Where(trade => (trade.ExitTime ?? trade.EntryTime) is var time && time >= fromUtc && time <= toUtc)
            .OrderByDescending(trade => trade.ExitTime ?? trade.EntryTime)
            .Take(limit + 1)
            .ToList());

    /// <summary>
    /// Opens a completed job's artifact store after checking it is the one its entry names; a job
    /// without a store is not found, and a store that differs from its entry is refused.
    /// </summary>
    public async Task<ArtifactStoreTransfer> OpenCompletedArtifactStoreTransferAsync(string jobId, CancellationToken cancellationToken)
    {
        var entry = await LoadHistoryAsync(jobId).ConfigureAwait(false)
            ?? throw new FileNotFoundException("Backtest job '" + jobId + "' has no stored artifact.");
        ValidateCompletedEntry(entry, jobId);
        var folder = GetJobFolder(jobId);
        var stored = await ReadArtifactStoreMetadataAsync(folder, cancellationToken).ConfigureAwait(false);
        if (stored.Length != entry.ArtifactStoreLength || stored.Sha256 != entry.ArtifactStoreSha256)
            throw new InvalidDataException("Backtest job '" + jobId + "' stores another artifact than its entry names.");
        return new ArtifactStoreTransfer(File.OpenRead(ResolveArtifactStorePath(folder)), stored.Length, stored.Sha256);
    }

    private List<T> ReadStoredRows<T>(string jobId, string file, Func<byte[], List<T>> decode)
    {
        var databasePath = GetResultDatabasePath(GetJobFolder(jobId));
        if (!File.Exists(databasePath))
            return [];
        using var connection = SqliteSchemaChecker.OpenReadOnlyConnection(databasePath);
        return ReadSegmentRows(connection, file, decode);
    }
}
