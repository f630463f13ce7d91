/*
 * Keeps a per-ticker cache of shares outstanding in a JSON file under the data folder and fills it
 * from a single background worker. Lookup normalizes the tickers and answers from the cache
 * through BuildLookup, then hands the lookup's PreviousSymbolstorageRoot to Enqueue.
 * ProcessQueueAsync takes tickers one at a time from the front of _workQueue under _gate. For each
 * one it fetches outside the lock, stores the entry, rewrites the whole cache file, then pauses so
 * no more than five requests go out per minute. When the queue is empty or cancelled, the worker
 * clears _workerRunning and completes the drain task, releasing waiters. An expected fetch failure
 * abandons the rest of the queue.
 */
using System.Net;
using System.Text.Json;
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;
using WELVORO.Massive;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Services.Fundamentals;

/// <summary>Whether fundamentals can be fetched at all (a Massive API key is set).</summary>
public sealed record FundamentalsAvailability(bool Available);

/// <summary>
/// The cache's state, its file under the data folder, and the background worker that fetches a
/// ticker's shares outstanding from Massive's ticker reference, paced to the request budget.
/// </summary>
public sealed partial class MassiveFundamentalsService
{
    /// <summary>
    /// One minute divided by 5 gives a 12-second pause after each successful fetch.
    /// </summary>
    private const int RequestsPerMinute = 5;

    /// <summary>
    /// Guards the queue, the queued set, the start times, the cache and the cache file write.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// A ticker stays here while queued or being fetched; the worker removes it only after its
    /// fetch result is cached.
    /// </summary>
    private readonly HashSet<string> _queuedOrInFlight = new(StringComparer.Ordinal);
    private readonly LinkedList<string> _workQueue = new();
    /// <summary>
    /// The time each ticker's last fetch started, stamped just before the request.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastRefreshStartUtc = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps waiters from running inline when CompleteDrain
    /// completes the task while _gate is held.
    /// </summary>
    private TaskCompletionSource _queueDrained = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// A null Item caches the answer that Massive had no usable data for the ticker, with the time
    /// of that answer.
    /// </summary>
    private sealed record CacheEntry(EquityFundamentals? Item, DateTime FetchedUtc);

    public MassiveFundamentalsService(IOptions<WelvoroConfiguration> configuration, IBrokerCredentialService credentials, ILoggerFactory loggerFactory)
    {
        var cfg = configuration.Value;
        _cfg = cfg;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<MassiveFundamentalsService>();
        _clock = () => DateTime.UtcNow;
        _cacheFilePath = Path.Combine(cfg.DataFolder ?? Directory.GetCurrentDirectory(), "fundamentals", "massive-fundamentals.json");
        // LoadCache uses _clock and _cacheFilePath, so it must run after both are assigned.
        _cache = LoadCache();
    }

    /// <summary>
    /// Available exactly when a non-blank Massive key is configured.
    /// </summary>
    public FundamentalsAvailability GetAvailability() => new(ApiKey() is not null);

    /// <summary>
    /// The cache's answer for the tickers (normalized, repeats dropped); the ones it does not hold yet
    /// are queued for the background fetch.
    /// </summary>
    public FundamentalsLookup Lookup(IEnumerable<string> tickers)
    {
        // Example: [" aapl", "AAPL", "", null] becomes ["AAPL"], since null turns into an empty
        // string that is then dropped.
        var normalized = tickers.Select(NormalizeTicker).Where(ticker => ticker.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
        var (result, _) = BuildLookup(normalized);
        Enqueue(result.PreviousSymbolstorageRoot);
        return result;
    }

    /// <summary>The Massive key of the settings (the credential store keeps Alpaca and Binance keys only); null when unset.</summary>
    private string? ApiKey() => string.IsNullOrWhiteSpace(_cfg.Massive?.ApiKey) ? null : _cfg.Massive.ApiKey;

    private static string NormalizeTicker(string? ticker) => (ticker ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Freshness is the entry's age by the injectable clock, compared with FreshFor.
    /// </summary>
    private bool IsFresh(CacheEntry entry) => _clock() - entry.FetchedUtc < FreshFor;

    /// <summary>Entries older than StaleFor are dropped when the file is read; an unreadable file starts empty.</summary>
    private Dictionary<string, CacheEntry> LoadCache()
    {
        try
        {
            // Only IO and JSON errors are caught; any other exception escapes the constructor.
            // Entries aged StaleFor or more are discarded at load.
            if (File.Exists(_cacheFilePath))
            {
                var stored = JsonSerializer.Deserialize<Dictionary<string, CacheEntry>>(File.ReadAllText(_cacheFilePath), _diskJsonOptions);
                if (stored is not null)
                    return stored.Where(kvp => _clock() - kvp.Value.FetchedUtc < StaleFor)
                        .ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.Ordinal);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            _logger.LogWarning(ex, "[Fundamentals] Cache file {File} unreadable; starting empty", _cacheFilePath);
        }
        // Also reached when the file is missing or holds the JSON null.
        return new Dictionary<string, CacheEntry>(StringComparer.Ordinal);
    }

    /// <summary>Releases whoever waits on the queue and arms a new wait. Called under _gate.</summary>
    private void CompleteDrain()
    {
        // Waiters on the old task resume, and anyone who waits later gets the fresh task and waits
        // for the next drain.
        _queueDrained.TrySetResult();
        _queueDrained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private async Task ProcessQueueAsync(CancellationToken cancellationToken)
    {
        // One HttpClient serves every fetch in this worker run.
        using var http = _innerReverseProxyOrReal is null ? new HttpClient() : new HttpClient(_innerReverseProxyOrReal, disposeHandler: false);
        while (true)
        {
            string ticker;
            lock (_gate)
            {
                // The empty-or-cancelled check, clearing _workerRunning and completing the drain
                // all happen under one lock, so no enqueue can slip in between them.
                if (cancellationToken.IsCancellationRequested || _workQueue.First is null)
                {
                    _workerRunning = false;
                    CompleteDrain();
                    return;
                }
                ticker = _workQueue.First.Value;
                _workQueue.RemoveFirst();
                _lastRefreshStartUtc[ticker] = _clock();
            }

            try
            {
                // The fetch runs outside the lock, so Lookup is not blocked while a request is
                // pending.
                var item = await FetchAsync(http, ticker, cancellationToken).ConfigureAwait(false);
                lock (_gate)
                {
                    // A null result is cached as well. The whole cache is rewritten after every
                    // fetch, inside the lock, so two writes never overlap.
                    _cache[ticker] = new CacheEntry(item, _clock());
                    _queuedOrInFlight.Remove(ticker);
                    Directory.CreateDirectory(Path.GetDirectoryName(_cacheFilePath)!);
                    File.WriteAllText(_cacheFilePath, JsonSerializer.Serialize(_cache, _diskJsonOptions));
                }
                await Task.Delay(TimeSpan.FromMinutes(1) / RequestsPerMinute, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsExpectedFetchFailure(ex))
            {
                // The failing ticker gets no cache entry, and the worker stops instead of moving
                // to the next ticker.
                _logger.LogWarning(ex, "[Fundamentals] Fetch for {Ticker} failed; the queue is abandoned", ticker);
                AbandonQueue();
                return;
            }
        }
    }

    /// <summary>Shares outstanding from the ticker's reference entry; null when Massive has no entry.</summary>
    private async Task<EquityFundamentals?> FetchAsync(HttpClient http, string ticker, CancellationToken cancellationToken)
    {
        var baseUrl = (_cfg.Massive ?? new MassiveApiConfiguration()).BaseUrl.TrimEnd('/');
        // No date is sent, so the answer is the ticker's current reference entry; an unset key is
        // sent as an empty string.
        var url = $"{baseUrl}/v3/reference/tickers/{Uri.EscapeDataString(ticker)}?apiKey={Uri.EscapeDataString(ApiKey() ?? string.Empty)}";
        using var response = await http.GetAsync(url, cancellationToken).ConfigureAwait(false);
        // A 404 returns null, which the worker caches as no data for the ticker.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        // Any other error status throws MassiveApiException carrying the status code.
        if (!response.IsSuccessStatusCode)
            throw new MassiveApiException($"Ticker reference for {ticker} answered {(int)response.StatusCode}.", response.StatusCode);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        if (!document.RootElement.TryGetProperty("results", out var results))
            return null;
        decimal? shares = null;
        // share_class_shares_outstanding wins when it is a number; otherwise
        // weighted_shares_outstanding is used, and non-numeric values are skipped. Example: with
        // only weighted_shares_outstanding = 1000 present, shares become 1000.
        foreach (var name in new[] { "share_class_shares_outstanding", "weighted_shares_outstanding" })
            if (shares is null && results.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number)
                shares = value.GetDecimal();
        // LastUtc is the fetch time in Unix milliseconds.
        return shares is null ? null : new EquityFundamentals { symbol = ticker, SharesOutstanding = shares, LastUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
    }

    public void Dispose()
    {
        // Cancels the worker's token and disposes the source; it does not wait for the worker to
        // stop.
        _cts.Cancel();
        _cts.Dispose();
    }
}
