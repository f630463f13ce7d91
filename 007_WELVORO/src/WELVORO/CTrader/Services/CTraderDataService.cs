using WELVORO.CTrader.Api;
using WELVORO.CTrader.Configuration;
using WELVORO.CTrader.Download;
using WELVORO.CTrader.Writers;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Services;

/// <summary>
/// The cTrader historical data service that the API's download routes, the history provider and
/// the account data factory hold: it connects one Open API client (leased from the connection
/// registry when one is given), resumes each symbol from the newest bar already on disk, and runs
/// the trendbar, tick and security-master downloaders of this part over the data folder.
/// </summary>
public sealed class CTraderDataService : IDisposable
{
    private readonly CTraderConfiguration _configuration;
    private readonly string _dataFolder;
    private readonly ILoggerFactory _loggerFactory;
    private readonly CTraderSecurityMasterRefreshService? _securityMasterRefresh;
    private readonly CTraderConnectionRegistry? _connectionRegistry;
    private CTraderConnectionLease? _lease;
    private CTraderClient? _client;

    public CTraderDataService(
        CTraderConfiguration configuration,
        string dataFolder,
        ILoggerFactory loggerFactory,
        CTraderSecurityMasterRefreshService? securityMasterRefresh,
        CTraderConnectionRegistry? connectionRegistry)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _dataFolder = dataFolder ?? throw new ArgumentNullException(nameof(dataFolder));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _securityMasterRefresh = securityMasterRefresh;
        _connectionRegistry = connectionRegistry;
    }

    /// <summary>False, without throwing, when the credentials are incomplete or the connect fails.</summary>
    public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (!_configuration.IsValid)
            return false;

        try
        {
            if (_client is null)
            {
                if (_connectionRegistry is not null)
                {
                    _lease = _connectionRegistry.Acquire(CTraderConnectionPurpose.Historical, _configuration);
                    _client = _lease.Client;
                }
                else
                {
                    _client = new CTraderClient(_configuration, _loggerFactory.CreateLogger<CTraderClient>());
                }
            }

            if (!_client.IsConnected)
                await _client.ConnectAsync(cancellationToken).ConfigureAwait(false);
            return _client.IsConnected;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _loggerFactory.CreateLogger<CTraderDataService>().LogWarning(ex, "cTrader connect failed for account {AccountId}", _configuration.AccountId);
            return false;
        }
    }

    public Task<IReadOnlyDictionary<string, long>> GetSymbolsAsync(CancellationToken cancellationToken = default)
        => RequireClient().GetSymbolsAsync(cancellationToken, bypassCache: false);

    /// <summary>
    /// Downloads each symbol in turn; a symbol that fails is listed in Errors and the rest go on.
    /// </summary>
    public async Task<DownloadResult> DownloadAsync(
        DownloadRequest request,
        Action<DownloadProgressEvent>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        var client = RequireClient();
        string market = _configuration.GetMarketIdentifier();
        var writer = new WelvoroDataWriter(_dataFolder, market, _loggerFactory.CreateLogger<WelvoroDataWriter>());
        var watermarks = new LocalDataHighWatermarkResolver(_dataFolder, market, _loggerFactory.CreateLogger<LocalDataHighWatermarkResolver>());
        var trendbars = new TrendbarDownloader(client, _configuration, writer, _loggerFactory.CreateLogger<TrendbarDownloader>());
        var ticks = new TickDownloader(client, _configuration, writer, _loggerFactory.CreateLogger<TickDownloader>());

        var errors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int succeeded = 0;
        long totalBars = 0;
        for (int i = 0; i < request.Symbols.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string symbol = request.Symbols[i];
            DateTime from = request.FromDate;
            if (request.ResumeIfPossible && watermarks.GetLatestTimestampUtc(symbol, request.Resolution) is { } latest && latest > from)
                from = latest;

            try
            {
                long bars = from > request.ToDate
                    ? 0
                    : request.Resolution switch
                    {
                        DownloadResolution.Tick => await ticks.DownloadAsync(symbol, from, request.ToDate, null, cancellationToken).ConfigureAwait(false),
                        DownloadResolution.Daily => await trendbars.DownloadDailyAsync(symbol, from, request.ToDate, cancellationToken).ConfigureAwait(false),
                        _ => await trendbars.DownloadMinuteAsync(symbol, from, request.ToDate, cancellationToken).ConfigureAwait(false),
                    };
                totalBars += bars;
                succeeded++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                errors[symbol] = ex.Message;
            }

            onProgress?.Invoke(new DownloadProgressEvent
            {
                Symbol = symbol,
                Resolution = request.Resolution,
                CompletedSymbols = i + 1,
                TotalSymbols = request.Symbols.Count,
                BarsDownloaded = totalBars,
                CurrentDate = request.ToDate.ToString("yyyy-MM-dd"),
            });
        }

        return new DownloadResult
        {
            Success = errors.Count == 0,
            TotalSymbols = request.Symbols.Count,
            SuccessfulSymbols = succeeded,
            TotalBars = totalBars,
            Errors = errors,
        };
    }

    public Task<SecurityMasterResult> DownloadSecurityMasterAsync(CancellationToken cancellationToken = default)
    {
        var downloader = new SecurityMasterDownloader(RequireClient(), _configuration, _dataFolder, _loggerFactory.CreateLogger<SecurityMasterDownloader>());
        return _securityMasterRefresh is null
            ? downloader.DownloadAsync(cancellationToken)
            : _securityMasterRefresh.RefreshAsync(_configuration.GetMarketIdentifier(), downloader.DownloadAsync, cancellationToken);
    }

    /// <summary>
    /// The coverage identity of a local cTrader archive, read from its path
    /// ({data}/{asset class}/{market}/{resolution folder}/{symbol}.ammb).
    /// </summary>
    public static MarketDataCoverageIdentity GetCoverageTimeFrame(string archivePath, DownloadResolution resolution)
    {
        string? resolutionFolder = Path.GetDirectoryName(archivePath);
        string market = Path.GetFileName(Path.GetDirectoryName(resolutionFolder)) ?? string.Empty;
        return new MarketDataCoverageIdentity(
            "ctrader",
            market,
            "open-api",
            Path.GetFileNameWithoutExtension(archivePath),
            resolution == DownloadResolution.Tick ? "quote-ticks" : "trendbars",
            resolution.ToString());
    }

    /// <summary>The same identity as <see cref="GetCoverageTimeFrame"/>.</summary>
    public static MarketDataCoverageIdentity GetCoverageIdentity(string archivePath, DownloadResolution resolution)
        => GetCoverageTimeFrame(archivePath, resolution);

    /// <summary>
    /// A daily range ends with the last whole UTC day: today's bar is still open, so a requested
    /// end past yesterday is moved back to the tick before today's midnight.
    /// </summary>
    public static DateTime ClampToLastClosedDay(DateTime toUtc, DateTime nowUtc)
    {
        DateTime lastClosed = nowUtc.Date.AddTicks(-1);
        return toUtc > lastClosed ? DateTime.SpecifyKind(lastClosed, DateTimeKind.Utc) : toUtc;
    }

    /// <summary>Daily receipts widened to the whole UTC days that a daily bar stores.</summary>
    public static IReadOnlyList<MarketDataCoverageReceipt> AlignDailyReceipts(IReadOnlyList<MarketDataCoverageReceipt> receipts)
        => receipts
            .Select(receipt =>
            {
                var (fromUtc, toUtc) = MarketDataCoverage.AlignToStoragePeriod(receipt.FromUtc, receipt.ToUtc, TimeSpan.TicksPerDay);
                return receipt with { FromUtc = fromUtc, ToUtc = toUtc };
            })
            .ToList();

    private CTraderClient RequireClient()
        => _client ?? throw new InvalidOperationException("The cTrader data service is not connected; call ConnectAsync first.");

    public void Dispose()
    {
        // A leased client belongs to the registry; only a client made here is disposed here.
        if (_lease is not null)
            _lease.Dispose();
        else
            _client?.Dispose();
        _lease = null;
        _client = null;
    }
}
