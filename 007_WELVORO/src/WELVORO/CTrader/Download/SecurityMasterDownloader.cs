using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.CTrader.Api;
using WELVORO.CTrader.Configuration;
using WELVORO.CTrader.Models;
using App.Trading;
using Localization;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Download;

/// <summary>
/// Downloads reference data from cTrader's Open API and writes the securities, swaps and
/// schedule files for one market identifier into a subfolder of the data folder.
/// </summary>
public sealed partial class SecurityMasterDownloader
{
    private readonly CTraderClient _client;
    private readonly CTraderConfiguration _config;
    private readonly string _dataFolder;
    private readonly ILogger<SecurityMasterDownloader>? _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="SecurityMasterDownloader"/> class.
    /// </summary>
    /// <param name="client">Open API client used to fetch the reference data.</param>
    /// <param name="config">
    /// Configuration whose <see cref="CTraderConfiguration.GetMarketIdentifier"/> names the output files.
    /// </param>
    /// <param name="dataFolder">Base directory for the generated files.</param>
    /// <param name="logger">Optional logger for progress reporting.</param>
    public SecurityMasterDownloader(
        CTraderClient client,
        CTraderConfiguration config,
        string dataFolder,
        ILogger<SecurityMasterDownloader>? logger = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _dataFolder = dataFolder ?? throw new ArgumentNullException(nameof(dataFolder));
        _logger = logger;
    }

    /// <summary>
    /// Downloads all reference data and writes the three output files.
    /// </summary>
    /// <param name="cancellationToken">Cancels the download.</param>
    /// <returns>Details about the produced output set.</returns>
    /// <exception cref="InvalidDataException">The API returned data that could not be mapped.</exception>
    public async Task<SecurityMasterResult> DownloadAsync(CancellationToken cancellationToken = default)
    {
        var marketIdentifier = _config.GetMarketIdentifier();
        var outputFolder = Path.Combine(_dataFolder, StringTable.StringEntry136());
        Directory.CreateDirectory(outputFolder);

        // The method reuses a live connection and connects only when none exists.
        if (!_client.IsConnected)
            await _client.ReconnectIfDisconnectedAsync(cancellationToken);

        var lightSymbols = await _client.GetLightSymbolsAsync(cancellationToken);
        _logger?.LogInformation("Found {SymbolCount} symbols", lightSymbols.Count);

        var assets = await _client.GetAssetsAsync(cancellationToken);
        _logger?.LogDebug("Found {AssetCount} assets", assets.Count);

        var cryptoCategoryIds = await LoadDigitalAssetCategoryIdsAsync(cancellationToken);
        // ToDictionary throws if two assets share an AssetId.
        var assetById = assets.ToDictionary(a => a.AssetId, a => a);

        var allSymbols = new List<SymbolInfo>();
        var allSwaps = new List<SwapInfo>();
        var allSchedules = new List<ScheduleInfo>();

        foreach (var excluded in lightSymbols.Where(s => !IsEnabled(s)))
            _logger?.LogDebug(StringTable.LoadString639(), excluded.SymbolName, excluded.SymbolId);

        var enabledSymbols = lightSymbols.Where(IsEnabled).ToList();
        // Ids of zero or below are left out of the batch request. Those symbols still reach the
        // loop and are rejected there.
        var symbolIds = enabledSymbols.Where(s => s.SymbolId > 0).Select(s => s.SymbolId).ToList();
        var detailsBySymbolId = await _client.GetSymbolDetailsBatchAsync(symbolIds, cancellationToken);

        // Every record is validated before any file is written. One bad symbol or a cancellation
        // aborts the run and leaves all three existing files untouched.
        foreach (var symbol in enabledSymbols)
        {
            // Cancellation is checked once per symbol, so a request takes effect before the next
            // record is built.
            cancellationToken.ThrowIfCancellationRequested();

            var symbolName = symbol.SymbolName?.Trim() ?? string.Empty;
            var symbolId = symbol.SymbolId;
            if (symbolId <= 0 || string.IsNullOrWhiteSpace(symbolName))
                throw new InvalidDataException("Symbol is missing a valid SymbolId or SymbolName.");

            if (!symbol.HasQuoteAssetId
                || !assetById.TryGetValue(symbol.QuoteAssetId, out var quoteAsset)
                || string.IsNullOrWhiteSpace(quoteAsset.Name))
                throw new InvalidDataException($"Symbol {symbolName} ({symbolId}) is missing quoteAssetId.");

            var quoteCurrency = quoteAsset.Name.Trim().ToUpperInvariant();
            // The quote asset name must be exactly three letters A to Z once trimmed and
            // upper-cased, so " usd " becomes "USD" and passes.
            if (quoteCurrency.Length != 3 || quoteCurrency.Any(c => c is < 'A' or > 'Z'))
                throw new InvalidDataException($"Unexpected quote asset name: {quoteAsset.Name} (symbol {symbolName} ({symbolId})).");

            var details = RequireSymbolDetails(detailsBySymbolId.GetValueOrDefault(symbolId), symbolName, symbolId);

            // The category lookup wins only when it loaded and the symbol carries a category id.
            // Otherwise, the name decides the type.
            var securityType = cryptoCategoryIds is not null && symbol.HasSymbolCategoryId && cryptoCategoryIds.Contains(symbol.SymbolCategoryId)
                ? nameof(WELVORO.Core.Models.SecurityType.Crypto)
                : ParseCurrencyPair(symbolName);

            // An absent or blank description falls back to the symbol name, which the property
            // below checks again after trimming.
            var description = symbol.HasDescription && symbol.Description is not null
                ? symbol.Description.Trim()
                : symbolName;

            allSymbols.Add(new SymbolInfo
            {
                SymbolId = symbolId,
                SymbolName = symbolName,
                Description = string.IsNullOrWhiteSpace(description) ? symbolName : description,
                SecurityType = securityType,
                QuoteCurrency = quoteCurrency,
                Digits = details.Digits,
                PipPosition = details.PipPosition,
                LotSize = details.LotSize,
                MinVolume = details.MinVolume,
                MaxVolume = details.MaxVolume,
                StepVolume = details.StepVolume,
                Commission = 0,
                CommissionType = details.CommissionType.ToString(),
            });

            allSwaps.Add(ToSwapInfo(details, symbolName));

            allSchedules.Add(new ScheduleInfo
            {
                SymbolId = symbolId,
                SymbolName = symbolName,
                ScheduleTimeZone = details.ScheduleTimeZone ?? string.Empty,
                Intervals = details.Schedule.Select(i => new ScheduleInterval
                {
                    StartSecond = (int)i.StartSecond,
                    EndSecond = (int)i.EndSecond,
                }).ToList(),
                Holidays = details.Holiday.Select(h => new HolidayInfo
                {
                    HolidayId = h.HolidayId,
                    Name = h.Name ?? string.Empty,
                    Description = h.Description ?? string.Empty,
                    ScheduleTimeZone = h.ScheduleTimeZone ?? string.Empty,
                    HolidayDate = h.HolidayDate,
                    IsRecurring = h.IsRecurring,
                    StartSecond = h.StartSecond,
                    EndSecond = h.EndSecond,
                }).ToList(),
            });
        }

        // The three files are replaced one after another, each on its own. If a later write fails,
        // the earlier files already hold the new data while the later ones keep the old.
        var symbolsPath = Path.Combine(outputFolder, $"{marketIdentifier}.securities.json");

        await WriteSecuritiesAsync(symbolsPath, allSymbols, cancellationToken);
        _logger?.LogInformation("Wrote {SymbolCount} symbols to {SymbolsPath}", allSymbols.Count, symbolsPath);

        // This runs only after the securities file was written, and it receives every name
        // classified as crypto, whether by category or by name.
        WELVORO.Core.Models.CTraderAssetClassRules.RegisterBrokerCrypto(allSymbols
            .Where(s => string.Equals(s.SecurityType, nameof(WELVORO.Core.Models.SecurityType.Crypto), StringComparison.OrdinalIgnoreCase))
            .Select(s => s.SymbolName));

        var swapsPath = Path.Combine(outputFolder, $"{marketIdentifier}.swaps.json");

        await WriteJsonAtomicAsync(swapsPath, allSwaps, cancellationToken);
        _logger?.LogInformation("Wrote {SwapCount} swap records to {SwapsPath}", allSwaps.Count, swapsPath);

        var schedulePath = Path.Combine(outputFolder, $"{marketIdentifier}.schedule.json");

        await WriteJsonAtomicAsync(schedulePath, allSchedules, cancellationToken);
        _logger?.LogInformation("Wrote {ScheduleCount} schedule records to {SchedulePath}", allSchedules.Count, schedulePath);

        return new SecurityMasterResult
        {
            Success = true,
            SymbolCount = allSymbols.Count,
            SymbolsPath = symbolsPath,
            SwapsPath = swapsPath,
            SchedulePath = schedulePath,
        };
    }

    /// <summary>
    /// Loads the ids of the symbol categories whose asset class is a digital asset class.
    /// Returns <c>null</c> when the asset classes or categories cannot be loaded.
    /// </summary>
    private async Task<HashSet<long>?> LoadDigitalAssetCategoryIdsAsync(CancellationToken cancellationToken)
    {
        try
        {
            var assetClasses = await _client.GetAssetClassesAsync(cancellationToken);
            var symbolCategories = await _client.GetSymbolCategoriesAsync(cancellationToken);

            var cryptoAssetClassIds = assetClasses.Where(ac => ContainsIgnoreCase(ac.Name)).Select(ac => ac.Id).ToHashSet();
            var cryptoCategoryIds = symbolCategories.Where(category => cryptoAssetClassIds.Contains(category.AssetClassId)).Select(category => category.Id).ToHashSet();

            _logger?.LogInformation(
                "Loaded cTrader asset classes ({AssetClassNames}) and {CategoryCount} digital symbol categories",
                string.Join(", ", assetClasses.Select(ac => ac.Name)),
                cryptoCategoryIds.Count);

            return cryptoCategoryIds;
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger?.LogWarning(exception, "Failed to load cTrader asset classes; downloader will fall back to quote-currency security classification");
            return null;
        }
    }

    /// <summary>
    /// Returns whether the asset class name denotes a digital asset class.
    /// </summary>
    internal static bool ContainsIgnoreCase(string? assetClassName)
    {
        if (assetClassName == null)
            return false;

        // The match is a case-insensitive substring, so any asset class name containing "Digital"
        // counts.
        return assetClassName.Contains("Digital", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Classifies a symbol by its name: crypto symbols, six-letter currency pairs, and everything else.
    /// </summary>
    internal static string ParseCurrencyPair(string symbolName)
    {
        var upper = symbolName.ToUpperInvariant();
        // The crypto check sees the original casing, while the pair check uses the upper-cased
        // copy.
        if (CTraderSymbolRules.IsCrypto(symbolName))
            return nameof(WELVORO.Core.Models.SecurityType.Crypto);

        var currencies = new[]
        {
            StringTable.StringEntry176(), StringTable.StringEntry173(), StringTable.StringEntry177(),
            StringTable.StringEntry178(), StringTable.StringEntry179(), StringTable.StringEntry180(),
            StringTable.StringEntry181(), StringTable.StringEntry182(), StringTable.StringEntry183(),
            StringTable.StringEntry184(), StringTable.StringEntry185(), StringTable.StringEntry186(),
            StringTable.StringEntry187(),
        };

        // A name counts as a pair only when it has exactly six characters, no underscore, and both
        // three-letter halves appear in the list. Every other name gets the fallback type.
        if (upper.Length == 6 && !upper.Contains('_'))
        {
            var baseCurrency = upper.Substring(0, 3);
            var quoteCurrency = upper.Substring(3, 3);
            if (Array.IndexOf(currencies, baseCurrency) >= 0 && Array.IndexOf(currencies, quoteCurrency) >= 0)
                return StringTable.StringEntry188();
        }

        return StringTable.StringEntry189();
    }

    /// <summary>
    /// Maps the swap-related fields of a symbol's details.
    /// </summary>
    internal static SwapInfo ToSwapInfo(ProtoOASymbol details, string symbolName)
    {
        return new SwapInfo
        {
            SymbolId = details.SymbolId,
            SymbolName = symbolName,
            SwapLong = details.SwapLong,
            SwapShort = details.SwapShort,
            SwapRollover3Days = details.SwapRollover3Days.ToString(),
            SwapCalculationType = details.SwapCalculationType.ToString(),
            SwapPeriod = details.SwapPeriod,
            SwapTime = details.SwapTime,
            SkipSwapPeriods = details.SkipSWAPPeriods,
            ChargeSwapAtWeekends = details.ChargeSwapAtWeekends,
        };
    }

    /// <summary>
    /// Turns a missing batch entry into an InvalidDataException that names the symbol.
    /// </summary>
    internal static ProtoOASymbol RequireSymbolDetails(
        ProtoOASymbol? details,
        string symbolName,
        long symbolId)
    {
        if (details is null)
            throw new InvalidDataException($"Missing symbol details for {symbolName} ({symbolId}).");

        return details;
    }

    /// <summary>
    /// Returns whether <paramref name="symbol"/> should be downloaded: an explicit <c>enabled</c>
    /// flag wins, and its absence counts as enabled.
    /// </summary>
    internal static bool IsEnabled(ProtoOALightSymbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // Only an explicitly present flag can disable a symbol; a record without it is downloaded.
        if (symbol.HasEnabled)
            return symbol.Enabled;

        return true;
    }

    /// <summary>
    /// Writes the securities list, one line per symbol ordered by name, to a temporary file
    /// and then moves it over <paramref name="path"/>.
    /// </summary>
    /// <param name="path">The destination file.</param>
    /// <param name="symbols">The symbols to write.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the write operation.</param>
    /// <returns>A task that represents the asynchronous write operation.</returns>
    private static async Task WriteSecuritiesAsync(string path, List<SymbolInfo> symbols, CancellationToken cancellationToken)
    {
        // A fresh Guid in the temporary name keeps concurrent runs on the same folder from writing
        // into each other's temporary file.
        var tempPath = path + StringTable.StringEntry101() + Guid.NewGuid().ToString(StringTable.StringEntry229()) + StringTable.StringEntry230();
        try
        {
            // The file is written without a byte order mark.
            await using (var writer = new StreamWriter(tempPath, false, new UTF8Encoding(false)))
            {
                await writer.WriteLineAsync(StringTable.LoadString653());

                // OrderBy uses the default string comparer, which is culture-sensitive, so the
                // line order can differ between cultures.
                foreach (var symbol in symbols.OrderBy(s => s.SymbolName))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Digits gives the tick size as a power of ten, so Digits 5 yields 0.00001.
                    // LotSize and the volumes are scaled down by 100. For example, LotSize
                    // 10000000 gives a contract size of 100000, and MinVolume 100000 gives 1000 /
                    // 100000 = 0.01. A non-positive contract size writes 0 for every quantity
                    // instead of an infinite or NaN result. A non-positive StepVolume writes a
                    // step of 0.
                    var tickSize = Math.Pow(10d, -symbol.Digits);
                    var contractSize = symbol.LotSize / 100d;
                    var minQuantity = contractSize > 0d ? symbol.MinVolume / 100d / contractSize : 0d;
                    var maxQuantity = contractSize > 0d ? symbol.MaxVolume / 100d / contractSize : 0d;
                    var stepQuantity = contractSize > 0d && symbol.StepVolume > 0 ? symbol.StepVolume / 100d / contractSize : 0d;

                    var line = string.Join(
                        StringTable.LoadString654(),
                        StringTable.StringEntry93(),
                        symbol.SymbolName,
                        symbol.SecurityType.ToLowerInvariant(),
                        EscapeCsv(symbol.Description),
                        symbol.QuoteCurrency,
                        contractSize.ToString(CultureInfo.InvariantCulture),
                        tickSize.ToString(CultureInfo.InvariantCulture),
                        contractSize.ToString(CultureInfo.InvariantCulture),
                        symbol.SymbolName,
                        minQuantity.ToString(CultureInfo.InvariantCulture),
                        maxQuantity.ToString(CultureInfo.InvariantCulture),
                        StringTable.LoadString655(),
                        symbol.Digits,
                        symbol.PipPosition,
                        stepQuantity.ToString(CultureInfo.InvariantCulture));

                    await writer.WriteLineAsync(line);
                }
            }

            // The destination is overwritten only after the temporary file is complete. A failed
            // or cancelled write leaves the previous securities file in place.
            File.Move(tempPath, path, true);
        }
        finally
        {
            // The temporary file still exists here only if the write or the move failed. Only
            // IOException is swallowed, so cleanup cannot replace the exception that caused it.
            if (File.Exists(tempPath))
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch (IOException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Writes swap information to the specified file and completes when the write operation finishes.
    /// </summary>
    /// <param name="path">The path to the file where the swap information will be written.</param>
    /// <param name="swaps">The list of swap information to write to the file.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the write operation.</param>
    /// <returns>A task that represents the asynchronous write operation.</returns>
    internal static async Task WriteJsonAtomicAsync(string path, List<SwapInfo> swaps, CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(swaps, CTraderJsonSerializerContext.Default.ListSwapInfo);
        await WriteJsonAtomicAsync(path, bytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes schedule information to the specified file and completes when the write operation finishes.
    /// </summary>
    /// <param name="path">The path to the file where the schedule information will be written.</param>
    /// <param name="schedules">The list of schedule information to write to the file.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the write operation.</param>
    /// <returns>A task that represents the asynchronous write operation.</returns>
    internal static async Task WriteJsonAtomicAsync(string path, List<ScheduleInfo> schedules, CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(schedules, CTraderJsonSerializerContext.Default.ListScheduleInfo);
        await WriteJsonAtomicAsync(path, bytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the serialized list so a reader sees either the old file or the whole new one.
    /// </summary>
    internal static Task WriteJsonAtomicAsync(string path, byte[] bytes, CancellationToken cancellationToken)
        => WELVORO.Core.IO.DurableAtomicFile.WriteAllBytesAsync(path, bytes, cancellationToken);

    /// <summary>
    /// Quotes a CSV field when it contains a quote, a comma or a line break.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        // A null or empty description becomes an empty field.
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        if (!value.Contains('"') && !value.Contains(',') && !value.Contains('\n'))
            return value;

        // Quotes inside the value are replaced before the whole field is wrapped, so the quote
        // that closes the field stays unambiguous.
        if (value.Contains('"'))
            value = value.Replace(StringTable.StringEntry195(), StringTable.StringEntry196());

        return StringTable.StringEntry195() + value + StringTable.StringEntry195();
    }
}
