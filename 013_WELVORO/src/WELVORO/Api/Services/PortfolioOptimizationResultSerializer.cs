using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Optimization.Portfolio;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// The stored portfolio optimizations, as the service and handlers read and write them: one folder
/// per job under the data folder's portfolio-optimization folder, holding the job's status,
/// request, result summary, source metadata and its candidates as one JSON line each; a deleted
/// job's folder moves under the .deleted folder beside them; the execution leases go to
/// locks/portfolio-optimization.
/// </summary>
public sealed partial class PortfolioOptimizationResultSerializer
{
    private const string StatusFile = "status.json";
    private const string RequestFile = "request.json";
    private const string ResultFile = "result.json";
    private const string SourceMetadataFile = "source-metadata.json";
    private const string CandidatesFile = "candidates.jsonl";
    private const string SourcesFile = "sources.json";

    private readonly string _jobsDirectory;
    private readonly ILogger<PortfolioOptimizationResultSerializer> _logger;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public PortfolioOptimizationResultSerializer(string dataFolder, ILogger<PortfolioOptimizationResultSerializer> logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        _jobsDirectory = Path.Combine(dataFolder, "portfolio-optimization");
        ExecutionLeaseFolder = Path.Combine(dataFolder, "locks", "portfolio-optimization");
        _logger = logger;
    }

    public string ExecutionLeaseFolder { get; }

    public Task UpdateStatusAsync(string jobId, PortfolioOptimizationStatusResponse status, CancellationToken cancellationToken) =>
        WriteJsonAsync(jobId, StatusFile, status, cancellationToken);

    /// <summary>The failed status is written like any other, so a later read sees PersistenceFailed.</summary>
    public Task MarkPersistenceFailedAsync(string jobId, PortfolioOptimizationStatusResponse status, CancellationToken cancellationToken) =>
        WriteJsonAsync(jobId, StatusFile, status, cancellationToken);

    public Task SaveRequestAsync(string jobId, PortfolioOptimizationRequest request, CancellationToken cancellationToken) =>
        WriteJsonAsync(jobId, RequestFile, request, cancellationToken);

    public Task SaveResultSummaryAsync(string jobId, PortfolioOptimizationResult result, CancellationToken cancellationToken) =>
        WriteJsonAsync(jobId, ResultFile, result, cancellationToken);

    public Task<PortfolioOptimizationStatusResponse?> LoadStatusAsync(string jobId, CancellationToken cancellationToken) =>
        ReadJsonAsync<PortfolioOptimizationStatusResponse>(jobId, StatusFile, cancellationToken);

    public Task<PortfolioOptimizationRequest?> LoadRequestAsync(string jobId, CancellationToken cancellationToken = default) =>
        ReadJsonAsync<PortfolioOptimizationRequest>(jobId, RequestFile, cancellationToken);

    public Task<PortfolioOptimizationResult?> LoadResultSummaryAsync(string jobId, CancellationToken cancellationToken) =>
        ReadJsonAsync<PortfolioOptimizationResult>(jobId, ResultFile, cancellationToken);

    public async Task<IReadOnlyList<PortfolioPersistedSourceMetadata>?> LoadSourceMetadataAsync(string jobId, CancellationToken cancellationToken) =>
        await ReadJsonAsync<List<PortfolioPersistedSourceMetadata>>(jobId, SourceMetadataFile, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Stores the job's sources: their metadata, and each source backtest with its trades and
    /// orders, which the candidate's trade and order pages read.
    /// </summary>
    public async Task SaveSourcesAsync(string jobId, IReadOnlyList<PortfolioSourceArtifactSnapshot> sources, CancellationToken cancellationToken)
    {
        var metadata = sources.Select(source => new PortfolioPersistedSourceMetadata(source.SourceResultPath, source.SourceBacktestId,
            source.SourceOptimizationId, source.StrategyType, source.StrategyId, source.StartingEquity, source.RunManifest, source.Descriptor)).ToList();
        await WriteJsonAsync(jobId, SourceMetadataFile, metadata, cancellationToken).ConfigureAwait(false);
        await WriteJsonAsync(jobId, SourcesFile, sources, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A page of the trades of the given strategies' instruments, by entry time, then strategy and
    /// trade id; with from and to, only the trades open at some time between them. Each closed
    /// trade carries its source account's equity after it, counted over all the source's trades in
    /// the order they closed. Null when the job stored no sources.
    /// </summary>
    public async Task<PortfolioSourceLedgerPage<PortfolioLedgerTrade>?> LoadSourceTradesPageAsync(string jobId,
        IReadOnlyDictionary<string, HashSet<string>> instrumentIdsByStrategy, int skip, int take, DateTime? from, DateTime? to,
        CancellationToken cancellationToken)
    {
        var sources = await ReadJsonAsync<List<PortfolioSourceArtifactSnapshot>>(jobId, SourcesFile, cancellationToken).ConfigureAwait(false);
        if (sources is null)
            return null;
        var trades = new List<PortfolioSourceLedgerEntry<PortfolioLedgerTrade>>();
        foreach (var source in sources)
        {
            if (!instrumentIdsByStrategy.TryGetValue(source.StrategyId, out var instrumentIds))
                continue;
            var equity = source.StartingEquity;
            foreach (var trade in source.Trades.OrderBy(trade => trade.ExitTime ?? DateTime.MaxValue).ThenBy(trade => trade.Id))
            {
                equity += trade.IsOpen ? 0m : trade.NetProfitReportingCurrency ?? 0m;
                if (!instrumentIds.Contains(trade.InstrumentId ?? string.Empty)
                    || (from.HasValue && (trade.EntryTime > to || (trade.ExitTime ?? DateTime.MaxValue) < from)))
                    continue;
                trades.Add(new(source.StrategyId, trade.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    new PortfolioLedgerTrade(trade, source.Descriptor, trade.IsOpen ? null : equity)));
            }
        }
        var ordered = trades.OrderBy(entry => entry.Value.EntryTime).ThenBy(entry => entry.StrategyId, StringComparer.Ordinal)
            .ThenBy(entry => entry.Value.Trade.Id).ToList();
        return new(ordered.Count, ordered.Skip(skip).Take(take).ToList());
    }

    /// <summary>
    /// A page of the orders of the given strategies' instruments in the scope (all or filled), by
    /// submission time, then strategy and order id. A job that stored no sources throws
    /// KeyNotFoundException, an unknown scope ArgumentException.
    /// </summary>
    public async Task<PortfolioSourceLedgerPage<BacktestOrderDto>> LoadSourceOrdersPageAsync(string jobId,
        IReadOnlyDictionary<string, HashSet<string>> instrumentIdsByStrategy, string? scope, int skip, int take,
        CancellationToken cancellationToken)
    {
        var filledOnly = WELVORO.Api.Simulation.BacktestResultSerializer.NormalizeScope(scope) == WELVORO.Api.Simulation.BacktestResultSerializer.FilledScope;
        var sources = await ReadJsonAsync<List<PortfolioSourceArtifactSnapshot>>(jobId, SourcesFile, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("Portfolio optimization result " + jobId + " has no stored sources.");
        var orders = sources
            .Where(source => instrumentIdsByStrategy.ContainsKey(source.StrategyId))
            .SelectMany(source => source.Orders
                .Where(order => instrumentIdsByStrategy[source.StrategyId].Contains(order.InstrumentId ?? string.Empty)
                    && (!filledOnly || order.FilledQuantity > 0m))
                .Select(order => new PortfolioSourceLedgerEntry<BacktestOrderDto>(source.StrategyId,
                    order.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), order)))
            .OrderBy(entry => entry.Value.SubmittedTime).ThenBy(entry => entry.StrategyId, StringComparer.Ordinal)
            .ThenBy(entry => entry.Value.Id).ToList();
        return new(orders.Count, orders.Skip(skip).Take(take).ToList());
    }

    /// <summary>All the given strategies' orders; null when the job stored no sources.</summary>
    public async Task<PortfolioSourceLedgerPage<BacktestOrderDto>?> LoadSourceOrdersPageAsync(string jobId,
        IReadOnlyDictionary<string, HashSet<string>> instrumentIdsByStrategy, int skip, int take, CancellationToken cancellationToken)
    {
        try
        {
            return await LoadSourceOrdersPageAsync(jobId, instrumentIdsByStrategy, null, skip, take, cancellationToken).ConfigureAwait(false);
        }
        catch (KeyNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Appends each candidate as one JSON line, in the order given.</summary>
    public async Task AppendCandidatesAsync(string jobId, IReadOnlyCollection<PortfolioCandidateResult> candidates, CancellationToken cancellationToken)
    {
        if (candidates.Count == 0)
            return;
        var folder = GetJobFolder(jobId);
        Directory.CreateDirectory(folder);
        var lines = candidates.Select(candidate => WelvoroJsonSerializer.Serialize(candidate));
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await File.AppendAllLinesAsync(Path.Combine(folder, CandidatesFile), lines, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// A page of the stored candidates in the order they were appended; null when the job has no
    /// folder.
    /// </summary>
    public async Task<PortfolioCandidatePageResponse?> LoadCandidatesPageAsync(string jobId, int offset, int limit, CancellationToken cancellationToken)
    {
        var folder = GetJobFolder(jobId);
        if (!Directory.Exists(folder))
            return null;
        var path = Path.Combine(folder, CandidatesFile);
        var lines = File.Exists(path)
            ? (await File.ReadAllLinesAsync(path, cancellationToken).ConfigureAwait(false)).Where(line => line.Length > 0).ToList()
            : new List<string>();
        var page = lines.Skip(offset).Take(limit)
            .Select(line => WelvoroJsonSerializer.Deserialize<PortfolioCandidateResult>(line)
                ?? throw new InvalidDataException("A stored candidate of portfolio optimization " + jobId + " is empty."))
            .ToList();
        return new PortfolioCandidatePageResponse
        {
            JobId = jobId,
            Offset = offset,
            Limit = limit,
            TotalCandidates = lines.Count,
            HasMore = offset + page.Count < lines.Count,
            Candidates = page
        };
    }

    /// <summary>
    /// The job's stored candidates to read line by line: empty while none is stored, null when the
    /// job has no folder.
    /// </summary>
    public TextReader? OpenCandidatesReader(string jobId)
    {
        var folder = GetJobFolder(jobId);
        if (!Directory.Exists(folder))
            return null;
        var path = Path.Combine(folder, CandidatesFile);
        return File.Exists(path) ? new StreamReader(path) : new StringReader(string.Empty);
    }

    /// <summary>Moves the job's folder under .deleted and returns where it went; null when there is none.</summary>
    public Task<string?> MoveJobFolderToDeletedAsync(string jobId)
    {
        var folder = GetJobFolder(jobId);
        if (!Directory.Exists(folder))
            return Task.FromResult<string?>(null);
        var deletedRoot = Path.Combine(_jobsDirectory, ".deleted");
        Directory.CreateDirectory(deletedRoot);
        var destination = Path.Combine(deletedRoot, jobId + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
        Directory.Move(folder, destination);
        return Task.FromResult<string?>(destination);
    }

    private string GetJobFolder(string jobId)
    {
        if (string.IsNullOrWhiteSpace(jobId) || jobId != Path.GetFileName(jobId) || jobId.StartsWith('.'))
            throw new ArgumentException("The portfolio optimization id " + jobId + " is not a valid name.", nameof(jobId));
        return Path.Combine(_jobsDirectory, jobId);
    }

    private async Task WriteJsonAsync<T>(string jobId, string fileName, T value, CancellationToken cancellationToken)
    {
        var folder = GetJobFolder(jobId);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, fileName);
        var temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary, WelvoroJsonSerializer.Serialize(value), cancellationToken).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }

    private async Task<T?> ReadJsonAsync<T>(string jobId, string fileName, CancellationToken cancellationToken) where T : class
    {
        var path = Path.Combine(GetJobFolder(jobId), fileName);
        if (!File.Exists(path))
            return null;
        try
        {
            return WelvoroJsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false));
        }
        catch (System.Text.Json.JsonException ex)
        {
            _logger.LogWarning(ex, "Stored portfolio optimization file {Path} is unreadable.", path);
            throw new InvalidDataException("The stored portfolio optimization file " + path + " is unreadable.", ex);
        }
    }
}
