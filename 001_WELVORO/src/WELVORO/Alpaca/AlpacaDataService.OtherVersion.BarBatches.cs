/*
 * Loads OHLCV bars for one or many tickers, reusing bars cached on disk and downloading only for
 * symbols whose cache looks incomplete. For a batch, cached bars are loaded first and each symbol
 * is checked against the range and an expected bar count. The incomplete symbols are fetched
 * together, then merged with their cached bars and handed to WriteCacheSync on background tasks
 * before the counts manifest is written. Results are clipped to the range, logged and counted per
 * ticker, and a separate check validates timeframe strings.
 */
#pragma warning disable CA1031
#pragma warning disable CS8604
#pragma warning disable CS8618
#pragma warning disable MA0051

using System.Collections.Frozen;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using WELVORO.Core.Concurrency;
using Microsoft.Extensions.Logging;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaDataService : IDisposable
{
  /// <summary>
  /// Requests "1Day" bars, copies the fields the liquidity record needs, and sorts by date
  /// ascending whatever order GetBarsAsync returned.
  /// </summary>
  public async Task<IReadOnlyList<AlpacaLiquidityDailyBar>> GetDailyBarsForLiquidityRiskAsync(
    string ticker, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default)
  {
    IReadOnlyList<AlpacaOhlcv> bars = await GetBarsAsync(ticker, "1Day", fromUtc, toUtc, cancellationToken);
    var mapped = new List<AlpacaLiquidityDailyBar>(bars.Count);
    foreach (AlpacaOhlcv bar in bars)
      mapped.Add(new AlpacaLiquidityDailyBar(bar.Date, bar.Volume, bar.High, bar.Low, bar.Close));
    mapped.Sort(static (left, right) => left.Date.CompareTo(right.Date));
    return mapped;
  }

  public async Task<AlpacaBarsBatch> GetBarsForSymbolsAsync(
    IReadOnlyList<string> tickers,
    string alpacaTimeframe,
    DateTime fromUtc,
    DateTime toUtc,
    IProgress<int>? progress = null,
    CancellationToken cancellationToken = default,
    int expectedBarsPerSymbol = 300)
  {
    if (string.IsNullOrWhiteSpace(alpacaTimeframe)) throw new ArgumentException("alpacaTimeframe required.", nameof(alpacaTimeframe));
    // A null list gives an empty batch; blank entries are dropped and names upper-cased before
    // ordinal de-duplication, so "aapl" and "AAPL" become one ticker.
    string[] distinct = tickers is null ? [] : tickers.Where(static t => !string.IsNullOrWhiteSpace(t)).Select(static t => t.ToUpperInvariant()).Distinct(StringComparer.Ordinal).ToArray();

    Dictionary<string, List<AlpacaOhlcv>> existing = await this.LoadAllBarsFromDiskAsync(distinct, alpacaTimeframe, fromUtc, cancellationToken);
    var merged = new Dictionary<string, List<AlpacaOhlcv>>(distinct.Length, StringComparer.Ordinal);
    // Every ticker gets an entry, an empty list if nothing was cached, so later merged[ticker]
    // lookups find a key.
    foreach (string ticker in distinct) merged[ticker] = existing.TryGetValue(ticker, out List<AlpacaOhlcv> bars) ? bars : [];

    // needMore is index-aligned with distinct, and uncached keeps only the flagged tickers in the
    // same order.
    bool[] needMore = distinct.Select(ticker => !IsComplete(merged[ticker], fromUtc, toUtc, expectedBarsPerSymbol)).ToArray();
    string[] uncached = distinct.Where((_, index) => needMore[index]).ToArray();

    if (uncached.Length > 0)
    {
      Dictionary<string, List<AlpacaOhlcv>> fresh = await this.BatchFetchBarsAsync(uncached, alpacaTimeframe, fromUtc, toUtc, progress, cancellationToken);

      string[] freshSymbols = [.. fresh.Keys];
      FrozenDictionary<string, List<AlpacaOhlcv>> existingFrozen = existing.ToFrozenDictionary(StringComparer.Ordinal);
      FrozenDictionary<string, List<AlpacaOhlcv>> freshGrouped = fresh.ToFrozenDictionary(StringComparer.Ordinal);

      // One task per fetched symbol on the default scheduler; the token only stops tasks that have
      // not yet started.
      Task[] cacheTasks = freshSymbols.Select(ticker => Task.Factory.StartNew(() =>
      {
        // The merge works on a copy of the cached list rather than the list that merged still
        // references.
        List<AlpacaOhlcv> existingBars = existingFrozen.TryGetValue(ticker, out List<AlpacaOhlcv> prev) ? [.. prev] : [];
        List<AlpacaOhlcv> freshBars = freshGrouped.TryGetValue(ticker, out List<AlpacaOhlcv> fb) ? fb : [];
        List<AlpacaOhlcv> combined = MergeAndDedupe(existingBars, freshBars);
        WriteCacheSync(ticker, alpacaTimeframe, combined);
      }, cancellationToken, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default)).ToArray();

      // Waits for every cache write; if any task throws, the exception surfaces here and the rest
      // of the method is skipped.
      await Task.WhenAll(cacheTasks);

      // At this point merged still holds only the cached bars; fresh bars are merged in on the
      // next line, deduplicated as in the cache.
      WriteCountsManifestSync(GetCountsManifestPath(), merged);
      foreach (string ticker in freshSymbols) merged[ticker] = MergeAndDedupe(merged[ticker], freshGrouped[ticker]);
    }

    var grouped = new Dictionary<string, List<AlpacaOhlcv>>(distinct.Length, StringComparer.Ordinal);
    var sw = Stopwatch.StartNew();

    foreach (string ticker in distinct)
    {
      // A ticker with no bars in range is logged, counted as zero, and left out of grouped.
      IReadOnlyList<AlpacaOhlcv> bars = ClipToRange(merged[ticker], fromUtc, toUtc);
      if (bars.Count == 0)
      {
        _logger.LogWarning("AlpacaDataService: no bars for {Ticker} {Timeframe}.", ticker, alpacaTimeframe);
        _collector?.RecordCounter(
          KnownMetrics.AlpacaBars,
          0,
          new MetricTag(InstrumentTags.Ticker, ticker));
        continue;
      }

      grouped[ticker] = [.. bars];
      _logger.LogInformation(
        "AlpacaDataService [{Timeframe}]: {Ticker} — {Bars} bars{CacheMarker}.",
        alpacaTimeframe,
        ticker,
        bars.Count,
        needMore[Array.IndexOf(distinct, ticker)] ? string.Empty : " [cached]");

      _collector?.RecordCounter(
        KnownMetrics.AlpacaBars,
        bars.Count,
        new MetricTag(InstrumentTags.Ticker, ticker));
    }

    var reports = new List<string>();
    // The summary is in ordinal ticker order; closes print with up to four decimals, so 101.23456
    // becomes "101.2346" and 12.5 stays "12.5".
    foreach (string ticker in distinct.OrderBy(static t => t, StringComparer.Ordinal))
    {
      if (!grouped.TryGetValue(ticker, out List<AlpacaOhlcv> g)) continue;

      var last3 = g.TakeLast(3).Select(static b => b.Close.ToString("0.####", CultureInfo.InvariantCulture)).ToArray();
      reports.Add($"{ticker}: n={g.Count}, last3Close=[{string.Join(", ", last3)}]");
    }

    _logger.LogInformation("AlpacaDataService [{Timeframe}]: {Count} symbol(s) in {Ms}ms. {Report}", alpacaTimeframe, grouped.Count, sw.ElapsedMilliseconds, string.Join(" ", reports));
    // grouped holds only clipped, non-empty series, while merged keeps the full unclipped lists,
    // including empty ones.
    return new AlpacaBarsBatch(grouped, merged);
  }

  /// <summary>
  /// Expects leading ASCII digits followed by a unit: "15Min" passes, "60Min" and "3Month" fail,
  /// and "Day" fails because an empty digit string does not parse.
  /// </summary>
  public static bool IsSupportedTimeframe(string value)
  {
    if (string.IsNullOrWhiteSpace(value)) return false;

    string digits = new string(value.TakeWhile(char.IsAsciiDigit).ToArray());
    if (!int.TryParse(digits, out int amount) || amount < 1) return false;

    string unit = value.Substring(digits.Length);
    return unit switch
    {
      "Min" => amount <= 59,
      "Hour" => amount <= 23,
      "Day" or "Week" => amount == 1,
      "Month" => amount is (>= 1 and <= 4) or 6 or 12,
      _ => false,
    };
  }
}
