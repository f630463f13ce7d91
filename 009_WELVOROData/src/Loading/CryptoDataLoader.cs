/*
 * Reads crypto bars and ticks from per-symbol AMMB files stored under a data folder and a provider
 * subfolder, and answers questions about what data those files hold. Each public method builds its
 * file path through GetFilePath, which accepts only crypto symbols. It then calls
 * FileExistsAndIsCompatible, which returns false for an unusable file but throws when the file's
 * data basis or header timezone does not match. Bar streams check every bar's volume scale against
 * the scale derived from the data basis, while tick streams require the fixed size scale
 * 1_000_000_000. The tick source chosen at construction selects the "q" or "t" tick files for all
 * later calls.
 */
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace WELVORO.Data.Loading;

public sealed class CryptoDataLoader : IDataLoader, IDataLoaderCacheIdentity
{
    private readonly string _dataFolder;
    private readonly string _providerFolder;
    private readonly string _tickSource;
    private readonly string _dataBasis;
    private readonly ILogger<CryptoDataLoader>? _logger;

    public CryptoDataLoader(
        string dataFolder,
        ILogger<CryptoDataLoader>? logger = null,
        string providerFolder = "alpaca-crypto",
        string tickSource = "Trade")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        _dataFolder = dataFolder;
        // Only the folder name is lowercased; _dataBasis on the last line is computed from the
        // providerFolder argument as passed.
        _providerFolder = providerFolder.ToLowerInvariant();
        // Matching ignores case and surrounding whitespace, so " Quote " becomes "quote". A null
        // tick source becomes null and falls to the throwing arm.
        var normalizedTickSource = tickSource?.Trim().ToLowerInvariant();
        _tickSource = normalizedTickSource switch
        {
            "quote" => "quote",
            "trade" => "trade",
            _ => throw new ArgumentException("Unsupported crypto tick source.", nameof(tickSource)),
        };
        _logger = logger;
        _dataBasis = CryptoDataPaths.GetDataBasis(providerFolder);
    }

    public string CacheIdentity
    {
        get
        {
            // GetFullPath makes a relative and an absolute spelling of the same folder give one
            // identity. For example, the defaults give "crypto:<full
            // path>:alpaca-crypto:ttrade:s1000000000", and any other provider ends in ":snative".
            return $"crypto:{System.IO.Path.GetFullPath(_dataFolder)}:{_providerFolder}:t{_tickSource}:s{(_providerFolder == "alpaca-crypto" ? 1_000_000_000L.ToString(CultureInfo.InvariantCulture) : "native")}";
        }
    }

    /// <inheritdoc />
    public bool HasData(Symbol symbol, Timeframe timeframe, DateTime date)
    {
        // The date argument is not used; the answer depends only on the symbol's file for this
        // timeframe.
        var filePath = GetFilePath(symbol, GetStrictTimeframeFileCategory(timeframe));
        return FileExistsAndIsCompatible(filePath);
    }


    /// <inheritdoc />
    public (DateTime? Start, DateTime? End) GetAvailableDateRange(Symbol symbol, Timeframe resolution)
    {
        var filePath = GetFilePath(symbol, GetStrictTimeframeFileCategory(resolution));
        if (!FileExistsAndIsCompatible(filePath)) return (null, null);

        // The header is read first, then the file is opened again to read the first and last
        // timestamps; null bounds give (null, null).
        var header = AmmbHeaderReader.Read(filePath);
        using var handle = AmmbHeaderReader.OpenRead(filePath);
        var bounds = AmmbHeaderReader.ReadFirstLastTimestampsUtc(handle, header);
        return bounds is { } b ? (b.FirstUtc, b.LastUtc) : (null, null);
    }

    /// <inheritdoc />
    public bool HasCoverageGap(Symbol symbol, Timeframe resolution, DateTime fromUtc, DateTime toUtc)
    {
        if (toUtc < fromUtc)
            throw new ArgumentOutOfRangeException(nameof(toUtc));

        // Local times are converted to UTC, and Unspecified times are taken as already UTC.
        fromUtc = NormalizeUtc(fromUtc);
        toUtc = NormalizeUtc(toUtc);
        var filePath = GetFilePath(symbol, GetStrictTimeframeFileCategory(resolution));
        // A file that exists but fails the compatibility check counts as a gap. A missing file is
        // passed on to Covers, which makes the decision.
        if (File.Exists(filePath) && !FileExistsAndIsCompatible(filePath))
            return true;
        return !CryptoHistoryCoverage.Covers(filePath, fromUtc, toUtc, _dataBasis);
    }

    /// <summary>
    /// Ticks map to the same "q"/"t" folders that LoadTicksAsync reads; any other timeframe uses
    /// its source-bar folder.
    /// </summary>
    private string GetStrictTimeframeFileCategory(Timeframe timeframe)
        => timeframe.IsTick ? (_tickSource == "quote" ? "q" : "t") : SourceBarResolution.Folder(timeframe);

    private static DateTime NormalizeUtc(DateTime value)
        => value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };

    public IAsyncEnumerable<Bar> LoadDailyBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default)
        => LoadBarsAsync(symbol, startDate, endDate, "Daily", Timeframe.Daily, cancellationToken);

    public IAsyncEnumerable<Bar> LoadMinuteBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default)
        => LoadBarsAsync(symbol, startDate, endDate, "Minute", Timeframe.Minute, cancellationToken);

    public IAsyncEnumerable<Bar> LoadSecondBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default)
        => LoadBarsAsync(symbol, startDate, endDate, "Second", Timeframe.Second, cancellationToken);

    public IAsyncEnumerable<Bar> LoadSourceBarsAsync(Symbol symbol, Timeframe sourceTimeframe, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default)
        => LoadBarsAsync(symbol, startDate, endDate, SourceBarResolution.Folder(sourceTimeframe), SourceBarResolution.Category(sourceTimeframe), cancellationToken);

    /// <summary>
    /// GetFilePath runs in an async iterator, so a non-crypto or null symbol throws when the stream
    /// is first enumerated, not when the method is called.
    /// </summary>
    private async IAsyncEnumerable<Bar> LoadBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, string folderName, Timeframe sourceTimeframe, [EnumeratorCancellation] CancellationToken token)
    {
        var filePath = GetFilePath(symbol, folderName);
        if (!FileExistsAndIsCompatible(filePath))
            yield break;

        // The expected scale is derived from the data basis the file was just checked against.
        var volumeScale = CryptoDataPaths.GetVolumeScale(CryptoDataPaths.RequireDataBasis(filePath, _dataBasis));

        // Second bars use a dedicated reader; every other timeframe goes through the generic
        // source-bar reader, always in UTC.
        var enumerable = sourceTimeframe == Timeframe.Second
            ? BinaryBarReader.ReadSecondBarsAsync(symbol, filePath, startDate, endDate, TimeZoneInfo.Utc, _logger, token)
            : BinaryBarReader.ReadSourceBarsAsync(symbol, filePath, sourceTimeframe, startDate, endDate, TimeZoneInfo.Utc, _logger, token);

        await foreach (var bar in enumerable.WithCancellation(token).ConfigureAwait(false))
        {
            // One mismatched bar ends the stream with an exception, and bars already yielded are
            // not taken back.
            if (bar.VolumeScale != volumeScale)
                throw new InvalidDataException("Historical bar data contains mixed volume scale semantics.");

            yield return bar;
        }
    }

    public async IAsyncEnumerable<Tick> LoadTicksAsync(Symbol symbol, DateTime startDate, DateTime endDate, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var filePath = GetFilePath(symbol, _tickSource == "quote" ? "q" : "t");
        if (!FileExistsAndIsCompatible(filePath))
            yield break;

        var enumerable = BinaryBarReader.ReadTicksAsync(symbol, filePath, startDate, endDate, TimeZoneInfo.Utc, _logger, cancellationToken)
            .ConfigureAwait(false);
        await foreach (var item in enumerable)
        {
            // Unlike the bar path, the expected scale here is fixed and does not depend on the
            // provider or data basis.
            if (item.SizeScale != 1_000_000_000L)
                throw new InvalidDataException("Historical bar data contains mixed volume scale semantics.");

            yield return item;
        }
    }

    private string GetFilePath(Symbol symbol, string period)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        if (symbol.AssetClass != AssetClass.Crypto)
            throw new ArgumentException("CryptoDataLoader only supports crypto symbols.", nameof(symbol));

        return CryptoDataPaths.GetFilePath(_dataFolder, _providerFolder, symbol.Ticker, period);
    }

    private bool FileExistsAndIsCompatible(string filePath)
    {
        // Failing the integrity check returns false, which HasData and the loaders treat as "no
        // data".
        if (!AmmbFileIntegrity.RequireUsableForRead(filePath, _logger))
            return false;

        CryptoDataPaths.RequireDataBasis(filePath, _dataBasis);
        var header = AmmbHeaderReader.Read(filePath);
        // Only the exact id "UTC" is accepted.
        if (header.TimezoneId != "UTC")
            throw new InvalidDataException("Crypto AMMB timezone must be UTC.");
        return true;
    }
}
