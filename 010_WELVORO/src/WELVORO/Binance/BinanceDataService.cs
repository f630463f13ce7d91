/*
 * Exposes Binance data to the API through the one BinanceClient built in the constructor: the
 * symbol list, kline downloads archived per pair, bars converted on demand, and a security master
 * written as two JSON files. DownloadAsync and FetchBarsAsync both turn a requested pair into the
 * exchange's symbol with ResolveNativeSymbolAsync before streaming klines. The profile read from
 * the resolved base URL picks the provider name used by the archiver and the security master
 * folder. DownloadAsync reports progress through ProgressChanged after every pair, and disposing
 * the service disposes the client.
 */
using System.Text.Json;
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using App.Serialization;
using Microsoft.Extensions.Logging;

namespace WELVORO.Binance;

/// <summary>
/// Binance history and reference data for the API: kline downloads merged into the crypto
/// archives of the data folder, the exchange's symbol list, and bars fetched on demand. Every
/// request goes through one <see cref="BinanceClient"/>.
/// </summary>
public sealed class BinanceDataService : IDisposable
{
    private readonly BinanceClient client;
    private readonly string dataFolder;
    /// <summary>
    /// Provider name derived from Profile; every archiver receives it, so downloads follow the
    /// profile of the configured base URL.
    /// </summary>
    private readonly string provider;
    private readonly ILogger<BinanceDataService>? logger;

    public BinanceDataService(BinanceApiConfiguration configuration, string dataFolder, ILoggerFactory? loggerFactory = null)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        this.dataFolder = dataFolder;
        // The profile comes from the resolved base URL, so configurations that resolve to the same
        // URL share one provider.
        Profile = BinanceApiConfiguration.ProfileFromBaseUrl(configuration.ResolveBaseUrl());
        provider = CryptoDataPaths.GetBinanceProvider(Profile);
        logger = loggerFactory?.CreateLogger<BinanceDataService>();
        client = new BinanceClient(configuration, dataFolder, loggerFactory);
    }

    public string Profile { get; }

    public event EventHandler<BinanceDownloadProgressEvent>? ProgressChanged;

    public Task<IReadOnlyList<BinanceSymbol>> GetSymbolsAsync(CancellationToken cancellationToken = default) =>
        client.GetSymbolsAsync(cancellationToken);

    /// <summary>
    /// Downloads the klines of each requested pair between FromDate and ToDate and merges them into
    /// the pair's archive. A failing pair is recorded in Errors and the others go on.
    /// </summary>
    public async Task<BinanceDownloadResult> DownloadAsync(BinanceDownloadRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only the exchange interval of the mapping is used here; the requested Resolution itself
        // is passed on to the archiver.
        var (_, interval, _) = ResolutionMapping.MapResolution(request.Resolution);
        // Duplicates that differ only in case are dropped and the first spelling is kept, so
        // ['btcusdt', 'BTCUSDT'] downloads once and each pair owns at most one Errors entry.
        var symbols = request.Symbols.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var archiver = new BinanceKlineArchiver(dataFolder, provider);
        var errors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var completed = 0;
        long bars = 0;
        // SpecifyKind relabels the dates as UTC without shifting them, so a local 09:00 becomes
        // 09:00 UTC in the millisecond bounds below.
        var from = DateTime.SpecifyKind(request.FromDate, DateTimeKind.Utc);
        var to = DateTime.SpecifyKind(request.ToDate, DateTimeKind.Utc);
        foreach (var pair in symbols)
        {
            // Cancellation is checked between pairs, and the catch filter below rethrows it from
            // inside a pair instead of recording it as that pair's error.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var nativeSymbol = await ResolveNativeSymbolAsync(pair, cancellationToken).ConfigureAwait(false);
                // All klines of a pair are buffered before archiving, so memory grows with the
                // range and a failure mid-stream archives nothing for that pair.
                var klines = new List<BinanceKline>();
                await foreach (var kline in client.StreamKlinesAsync(nativeSymbol.Symbol, interval,
                                   new DateTimeOffset(from).ToUnixTimeMilliseconds(), new DateTimeOffset(to).ToUnixTimeMilliseconds(),
                                   cancellationToken).ConfigureAwait(false))
                    klines.Add(kline);
                await archiver.DownloadAsync(nativeSymbol.Pair, request.Resolution, klines, from, to, cancellationToken).ConfigureAwait(false);
                bars += klines.Count;
                completed++;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Any other failure, including the BinanceApiException for an unknown pair, is
                // logged and stored under the pair's requested spelling, and the loop moves on.
                logger?.LogWarning(exception, "Binance download of {Symbol} failed", pair);
                errors[pair] = exception.Message;
            }

            // Raised once per pair whether it succeeded or failed: with three pairs where the
            // second fails, the second event reports Completed 1, Failed 1, Attempted 2. Errors is
            // copied so a handler keeps a snapshot that later failures do not change.
            ProgressChanged?.Invoke(this, new BinanceDownloadProgressEvent
            {
                Symbol = pair,
                TotalSymbols = symbols.Length,
                CompletedSymbols = completed,
                AttemptedSymbols = completed + errors.Count,
                FailedSymbols = errors.Count,
                BarsDownloaded = bars,
                Errors = new Dictionary<string, string>(errors),
            });
        }

        // Unlike the progress events, the result hands over the live dictionary with every failed
        // pair and its exception message.
        return new BinanceDownloadResult { SuccessfulSymbols = completed, TotalBars = bars, Errors = errors };
    }

    /// <summary>Bars of one pair fetched from the exchange.</summary>
    public async Task<IReadOnlyList<Bar>> FetchBarsAsync(string ticker, Timeframe timeframe, DateTime from, DateTime to,
        CancellationToken cancellationToken = default)
    {
        // Any timeframe other than Daily and Second is fetched at minute resolution, and the bars
        // are stamped with barTimeframe from the mapping, not with the requested timeframe.
        var resolution = timeframe == Timeframe.Daily ? BinanceDownloadResolution.Daily
            : timeframe == Timeframe.Second ? BinanceDownloadResolution.Second
            : BinanceDownloadResolution.Minute;
        var (_, interval, barTimeframe) = ResolutionMapping.MapResolution(resolution);
        var nativeSymbol = await ResolveNativeSymbolAsync(ticker, cancellationToken).ConfigureAwait(false);
        // Bars carry the exchange's pair name, not the ticker as passed in.
        var symbol = new Symbol(nativeSymbol.Pair, AssetClass.Crypto, Market.Binance);
        var bars = new List<Bar>();
        await foreach (var kline in client.StreamKlinesAsync(nativeSymbol.Symbol, interval,
                           new DateTimeOffset(DateTime.SpecifyKind(from, DateTimeKind.Utc)).ToUnixTimeMilliseconds(),
                           new DateTimeOffset(DateTime.SpecifyKind(to, DateTimeKind.Utc)).ToUnixTimeMilliseconds(),
                           cancellationToken).ConfigureAwait(false))
        {
            // Kline volume is split by BinanceVolumeEncoding into the value and scale that Bar
            // takes. Each bar is timed at the kline's open time, converted from Unix milliseconds
            // to UTC.
            var (volume, volumeScale) = BinanceVolumeEncoding.Encode(kline.Volume);
            bars.Add(new Bar(symbol, DateTimeOffset.FromUnixTimeMilliseconds(kline.OpenTime).UtcDateTime,
                kline.Open, kline.High, kline.Low, kline.Close, volume, barTimeframe, volumeScale: volumeScale));
        }

        return bars;
    }

    /// <summary>Loads the exchange's symbols, which writes the security master, keeping the requested pairs.</summary>
    public async Task<BinanceSecurityMasterResult> DownloadSecurityMasterAsync(IEnumerable<string>? symbols,
        CancellationToken cancellationToken = default)
    {
        var all = await client.GetSymbolsAsync(cancellationToken).ConfigureAwait(false);
        // Requested names are trimmed and blanks are dropped; null, empty or all-blank input
        // selects every symbol.
        var wanted = symbols?.Select(static symbol => symbol.Trim()).Where(static symbol => symbol.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A name matches either the exchange symbol or the pair, ignoring case, so one entry can
        // select by either form.
        var selected = wanted is null || wanted.Count == 0
            ? all.ToArray()
            : all.Where(symbol => wanted.Contains(symbol.Symbol) || wanted.Contains(symbol.Pair)).ToArray();
        var (symbolsPath, schedulePath) = await WriteSecurityMasterAsync(dataFolder, Profile, selected, cancellationToken)
            .ConfigureAwait(false);
        // The success flag is the constant true; failures reach the caller as exceptions from the
        // client or the writers.
        return new BinanceSecurityMasterResult(true, selected.Length, symbolsPath, schedulePath);
    }

    /// <summary>
    /// Writes the symbols and their trading schedule (spot trades around the clock) under the
    /// profile's crypto folder, each file replaced atomically.
    /// </summary>
    internal static async Task<(string SymbolsPath, string SchedulePath)> WriteSecurityMasterAsync(string dataDirectory,
        string profile, BinanceSymbol[] symbols, CancellationToken cancellationToken)
    {
        // The folder uses the same provider mapping as the constructor, so the files of one
        // profile share a folder.
        var folder = Path.Combine(dataDirectory, "crypto", CryptoDataPaths.GetBinanceProvider(profile));
        Directory.CreateDirectory(folder);
        var symbolsPath = Path.Combine(folder, "securities.json");
        var schedulePath = Path.Combine(folder, "schedule.json");
        // Ordinal sorting keeps both files in a fixed order, whatever order the exchange returns
        // the symbols in.
        var ordered = symbols.OrderBy(static symbol => symbol.Symbol, StringComparer.Ordinal).ToArray();
        await AmmbAtomicFileWriter.WriteAsync(symbolsPath, (stream, token) =>
            JsonSerializer.SerializeAsync(stream, ordered, cancellationToken: token), cancellationToken).ConfigureAwait(false);
        // Each symbol gets a window from second 0 to second 86,400, the full 24 hours of a UTC
        // day. The sequence is lazy and is enumerated only while it is serialized.
        var schedule = ordered.Select(static symbol => new { symbol.Symbol, TimeZone = "UTC", OpenSecond = 0, CloseSecond = 86_400 });
        await AmmbAtomicFileWriter.WriteAsync(schedulePath, (stream, token) =>
            JsonSerializer.SerializeAsync(stream, schedule, cancellationToken: token), cancellationToken).ConfigureAwait(false);
        return (symbolsPath, schedulePath);
    }

    private async Task<BinanceSymbol> ResolveNativeSymbolAsync(string pair, CancellationToken cancellationToken)
    {
        // An unknown pair throws here, and DownloadAsync records that as the pair's error while
        // FetchBarsAsync passes it to its caller.
        var id = await client.GetSymbolIdAsync(pair, cancellationToken).ConfigureAwait(false)
            ?? throw new BinanceApiException($"Unknown Binance pair '{pair}'.");
        // The id is matched against the full symbol list from a second call; First throws if that
        // list holds no symbol with the id.
        return (await client.GetSymbolsAsync(cancellationToken).ConfigureAwait(false)).First(symbol => symbol.SymbolId == id);
    }

    public void Dispose() => client.Dispose();
}
