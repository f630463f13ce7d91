using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using WELVORO.Core.Configuration;
using WELVORO.Massive;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services.Fundamentals;

/// <summary>
/// App-scoped cache of equity fundamentals (market cap, shares outstanding) fetched through Massive.
/// Reads only consult the in-memory cache; missing or outdated tickers are queued for a background
/// worker, and a ticker whose refresh started within the debounce window is not queued again.
/// </summary>
public sealed partial class MassiveFundamentalsService : IDisposable
{
    private static readonly TimeSpan FreshFor = TimeSpan.FromHours(24);

    private static readonly TimeSpan StaleFor = TimeSpan.FromDays(7);

    private static readonly TimeSpan RefreshDebounce = TimeSpan.FromMinutes(5);

    /// <summary>Reason surfaced when Massive isn't configured.</summary>
    public const string UnavailableReason = "Needs a Massive API key. Add one in Brokers & Feeds to use market cap and shares outstanding.";

    private static readonly JsonSerializerOptions _diskJsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    private readonly WelvoroConfiguration _cfg;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    private readonly HttpMessageHandler? _innerReverseProxyOrReal;
    private readonly Func<DateTime> _clock;
    private readonly string _cacheFilePath;
    private readonly Dictionary<string, CacheEntry> _cache;
    private bool _workerRunning;

    /// <summary>
    /// Reads only the in-memory cache; never the network. Returns <c>true</c> and sets
    /// <paramref name="fundamentals"/> when a fresh entry holds data. When no usable entry exists,
    /// <paramref name="isPending"/> tells whether a fetch for the ticker is queued or in flight.
    /// </summary>
    public bool TryGetCached(string? ticker, out EquityFundamentals? fundamentals, out bool isPending)
    {
        fundamentals = null;
        isPending = false;

        var normalized = NormalizeTicker(ticker);
        // An empty ticker after normalizing reports neither data nor a pending fetch.
        if (normalized.Length == 0) return false;

        lock (_gate)
        {
            if (_cache.TryGetValue(normalized, out var entry) && IsFresh(entry))
            {
                fundamentals = entry.Item;
                // A fresh entry with a null Item is a cached "no data" answer. It returns false
                // with isPending false, so callers do not wait for a fetch.
                return entry.Item is not null;
            }

            isPending = _queuedOrInFlight.Contains(normalized);
            return false;
        }
    }

    /// <summary>
    /// Partitions <paramref name="tickers"/> against the cache: fresh entries with data go into the
    /// snapshot, fresh "no data" entries are listed separately, and the rest are split into tickers
    /// whose fetch is already queued or in flight and tickers that still have to be fetched.
    /// </summary>
    private (FundamentalsLookup Result, Task Completion) BuildLookup(string[] tickers)
    {
        lock (_gate)
        {
            var snapshot = new Dictionary<string, EquityFundamentals>(StringComparer.Ordinal);
            var noData = new List<string>();
            var inFlight = new List<string>();
            var misses = new List<string>();
            foreach (var symbol in tickers) {
                if (_cache.TryGetValue(symbol, out var entry) && IsFresh(entry)) {
                    // Fresh "no data" tickers go to noData, not misses, so they are not fetched
                    // again.
                    if (entry.Item is not null) snapshot[symbol] = entry.Item;
                    else noData.Add(symbol);
                    continue;
                }

                if (_queuedOrInFlight.Contains(symbol)) inFlight.Add(symbol); // a refresh is already underway
                else misses.Add(symbol);
            }
            return (new FundamentalsLookup(snapshot, noData, inFlight, misses, RequestsPerMinute), _queueDrained.Task);
        }
    }

    /// <summary>
    /// Enqueues tickers for background refresh. Tickers whose refresh started within the debounce
    /// window, tickers with a fresh cache entry and duplicates are skipped. Starts the worker when it
    /// is idle.
    /// </summary>
    private void Enqueue(IEnumerable<string> tickers)
    {
        lock (_gate)
        {
            // With a start stamped at 10:00 and a 5-minute debounce, the ticker is held back until
            // the clock passes 10:05. At exactly 10:05 the stamp equals the cutoff and is kept.
            var cutoff = _clock() - RefreshDebounce;

            // Snapshot the expired pairs with ToArray first, because removing from the dictionary
            // while enumerating it would throw.
            var expired = _lastRefreshStartUtc.Where(kvp => kvp.Value < cutoff).ToArray();
            for (int i = 0; i < expired.Length; i++) {
                _lastRefreshStartUtc.Remove(expired[i].Key);
            }

            foreach (var symbol in tickers) {
                if (_lastRefreshStartUtc.ContainsKey(symbol))
                    continue; // refreshed recently

                if (_cache.TryGetValue(symbol, out var cachedEntry) && IsFresh(cachedEntry))
                    continue;

                // Add returning false means the ticker is already queued or running. This also
                // removes duplicates within the tickers passed in.
                if (!_queuedOrInFlight.Add(symbol))
                    continue; // a refresh is already queued or running for it

                _workQueue.AddLast(symbol);
            }

            // Set the flag inside the lock, before starting the task, so a concurrent Enqueue
            // cannot start a second worker.
            if (_workQueue.Count > 0 && !_workerRunning) {
                _workerRunning = true;
                var token = _cts.Token;
                _ = Task.Run(() => ProcessQueueAsync(token));
            }
        }
    }

    /// <summary>
    /// Drops all queued and in-flight work, recording the abandoned tickers as just refreshed so the
    /// debounce holds them back, and marks the worker idle.
    /// </summary>
    private void AbandonQueue()
    {
        lock (_gate)
        {
            var now = _clock();
            // Stamp every abandoned ticker as just started, so Enqueue skips it until the debounce
            // window passes.
            foreach (var symbol in _queuedOrInFlight)
                _lastRefreshStartUtc[symbol] = now;

            _workQueue.Clear();
            _queuedOrInFlight.Clear();
            _workerRunning = false;
            CompleteDrain();
        }
    }

    /// <summary>
    /// Exceptions of these types are matched as expected fetch failures. Any other type is not
    /// matched.
    /// </summary>
    private static bool IsExpectedFetchFailure(Exception ex) =>
        ex is MassiveApiException
            or HttpRequestException
            or UnauthorizedAccessException
            or ArgumentException
            or InvalidOperationException
            or IOException
            or OperationCanceledException
            or JsonException
            or InvalidDataException;
}
