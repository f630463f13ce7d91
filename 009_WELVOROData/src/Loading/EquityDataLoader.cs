/*
 * Streams daily, minute, second, coarse and tick bars for one equity market folder from per-symbol
 * compressed binary files, and answers availability and date-range queries over the same files.
 * The constructor fixes several things, reading two environment variables to do so: the single
 * market folder, the data basis files must carry, and whether tick files live under a separate
 * archive root. Every load or query then resolves a path with ResolveBarFile or ResolveTickFile
 * and gates it through IsUsableForRead before BinaryBarReader reads it. On the default basis with
 * the SIP folder, ticks come from partitioned archive storage first, with a delegate that reads
 * the per-symbol tick file for the ranges the archive passes back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Data.Loading;

/// <summary>
/// Binary format data loader for equity market data.
/// Reads per-symbol .bin.lz4 files directly from the market folder, or tick data from the compact trade archive.
/// Expected layout: &lt;dataFolder&gt;/../{market}/{interval}/{symbol}.bin.lz4
/// </summary>
public sealed class EquityDataLoader : IDataLoader, IDataLoaderCacheIdentity
{
    /// <summary>
    /// Basis value meaning no environment override; only with this value do tick loads and queries
    /// consult the partitioned archive.
    /// </summary>
    private const string DefaultDataBasis = "default";
    /// <summary>
    /// Environment value treated exactly like an unset variable.
    /// </summary>
    private const string DefaultDataBasisSetting = "auto";
    /// <summary>
    /// Matched against the lowercased folder name, so any casing of this folder maps to
    /// RecordedDataBasis.
    /// </summary>
    private const string RecordedMarketFolder = "recorded";
    private const string RecordedDataBasis = "recorded";
    /// <summary>
    /// Interval folder for tick files when no archive root is set.
    /// </summary>
    private const string TickFolder = "tick";

    private readonly string _dataFolder;
    private readonly ILogger<EquityDataLoader>? _logger;
    private readonly TimeZoneInfo _marketTimeZone;
    /// <summary>
    /// After the constructor this holds exactly one trimmed name, so every method reads index 0.
    /// </summary>
    private readonly IReadOnlyList<string> _rawMarketFolders;
    /// <summary>
    /// Either DefaultDataBasis or AlpacaDataBasis.Sip, as returned by ResolveRawDataBasis.
    /// </summary>
    private readonly string _rawDataBasis;
    /// <summary>
    /// Non-null only when the raw basis is SIP; it then redirects tick files and marks every file
    /// under it as SIP in IsUsableForRead.
    /// </summary>
    private readonly string? _compactTradeArchiveRoot;
    /// <summary>
    /// Null when the folder is neither a parsed feed, the archive logical root nor the recorded
    /// folder; null turns off the basis check in IsUsableForRead.
    /// </summary>
    private readonly string? _embeddedDataBasis;
    /// <summary>
    /// Applied only to archive reads in LoadTicksAsync, and part of CacheIdentity.
    /// </summary>
    private readonly TickReplayTimestampFilter? _tickTimestampFilter;

    public string CacheIdentity
    {
        get
        {
            // GetFullPath turns a relative data folder into its absolute form; a null archive root
            // shows as "foldered" and a missing filter as "raw", so loaders that differ in either
            // never share a key.
            return $"EquityDataLoader|{Path.GetFullPath(_dataFolder)}|{string.Join('|', _rawMarketFolders)}|{_rawDataBasis}|tick-prefix={_compactTradeArchiveRoot ?? "foldered"}:{_tickTimestampFilter?.CacheIdentity ?? "raw"}";
        }
    }

    public EquityDataLoader(
        string dataFolder,
        ILogger<EquityDataLoader>? logger,
        IReadOnlyList<string> marketFolders)
        : this(dataFolder, logger, marketFolders, null)
    {
    }

    public EquityDataLoader(
        string dataFolder,
        ILogger<EquityDataLoader>? logger = null,
        IReadOnlyList<string>? marketFolders = null,
        TickReplayTimestampFilter? tickTimestampFilter = null)
    {
        _dataFolder = dataFolder ?? throw new ArgumentNullException(nameof(dataFolder));
        _logger = logger;
        _tickTimestampFilter = tickTimestampFilter;
        // FindSystemTimeZoneById throws if the host lacks this zone, so construction fails early
        // rather than at first read.
        _marketTimeZone = TimeZoneInfo.FindSystemTimeZoneById(AlpacaStockFeeds.RawMarketDataTimeZoneId);
        // Blank entries are dropped and duplicates are merged case-insensitively, keeping the
        // first casing: {" A", "a", ""} becomes {"A"}, while {"A", "B"} leaves two names and is
        // rejected below.
        var rawMarketNames = marketFolders?
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Only a null list reaches this throw; an all-blank list becomes empty and fails the count
        // check instead.
        _rawMarketFolders = rawMarketNames
            ?? throw new ArgumentNullException(nameof(marketFolders), "Market folders are required.");
        if (_rawMarketFolders.Count != 1)
            throw new ArgumentException("Exactly one market folder is required.", nameof(marketFolders));
        string? embeddedBasis;
        if (AlpacaStockFeeds.TryParseMarketFolder(_rawMarketFolders[0], out var feed))
        {
            embeddedBasis = AlpacaStockFeeds.RawBarDataBasis(feed);
        }
        else
        {
            // Lowercased only for these comparisons; the stored folder name keeps its casing for
            // path building.
            var folder = _rawMarketFolders[0].ToLowerInvariant();
            embeddedBasis = folder == CompactTradeArchive.LogicalRoot
                ? AlpacaDataBasis.Sip
                : folder == RecordedMarketFolder ? RecordedDataBasis : null;
        }
        _embeddedDataBasis = embeddedBasis;
        // May throw InvalidOperationException when the environment names an unsupported basis.
        _rawDataBasis = ResolveRawDataBasis(_rawMarketFolders[0]);
        // With the default basis the root stays null, so ticks keep using the market folder's tick
        // subfolder.
        _compactTradeArchiveRoot = _rawDataBasis == AlpacaDataBasis.Sip ? ResolveCompactTradeArchiveRoot(dataFolder) : null;
    }

    public async IAsyncEnumerable<Bar> LoadDailyBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var symbolLower = symbol.Ticker.ToLowerInvariant();
        var filePath = ResolveBarFile(symbolLower, AmmbBarIntervals.Day);

        // Passing true also enforces the embedded basis; a missing or unusable file yields an
        // empty sequence with a warning instead of throwing.
        if (!IsUsableForRead(filePath, true))
        {
            _logger?.LogWarning("Data file not found for {Symbol}: {FilePath}", symbol, filePath);
            yield break;
        }
        _logger?.LogDebug("Loading daily bars for {Symbol} from {FilePath}", symbol, filePath);

        await foreach (var bar in BinaryBarReader.ReadDailyBarsAsync(
            symbol,
            filePath,
            startDate,
            endDate,
            _marketTimeZone,
            _logger,
            cancellationToken))
        {
            yield return bar;
        }
    }

    public async IAsyncEnumerable<Bar> LoadMinuteBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Internal broker symbol keys have no files, so they yield nothing without a warning.
        if (BrokerSymbolKeys.IsInternalBrokerSymbolKey(symbol.ToString()))
            yield break;
        var symbolLower = symbol.Ticker.ToLowerInvariant();
        var filePath = ResolveBarFile(symbolLower, AmmbBarIntervals.Minute);
        if (!IsUsableForRead(filePath, true))
        {
            _logger?.LogWarning("Data file not found for {Symbol}: {FilePath}", symbol, filePath);
            yield break;
        }

        await foreach (var bar in BinaryBarReader.ReadSourceBarsAsync(
            symbol,
            filePath,
            Timeframe.Minute,
            startDate,
            endDate,
            _marketTimeZone,
            _logger,
            cancellationToken))
        {
            yield return bar;
        }
    }

    public async IAsyncEnumerable<Bar> LoadSecondBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var symbolLower = symbol.Ticker.ToLowerInvariant();
        var filePath = ResolveBarFile(symbolLower, AmmbBarIntervals.Second);
        // Second files need the provenance check in IsTrustedSecondFile on top of the usual read
        // check.
        if (!IsTrustedSecondFile(symbol, filePath, cancellationToken))
        {
            _logger?.LogWarning("Second data file not found for {Symbol}: {FilePath}", symbol, filePath);
            yield break;
        }

        await foreach (var bar in BinaryBarReader.ReadSecondBarsAsync(
            symbol,
            filePath,
            startDate,
            endDate,
            _marketTimeZone,
            _logger,
            cancellationToken))
        {
            yield return bar;
        }
    }

    /// <summary>
    /// Reads a coarse Timeframe from its own source folder; other timeframes use the standard source resolution.
    /// </summary>
    public IAsyncEnumerable<Bar> LoadSourceBarsAsync(Symbol symbol, Timeframe sourceTimeframe,
        DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default)
    {
        // Not an iterator, so the branch is chosen when the method is called, not at first
        // enumeration; non-coarse timeframes go to SourceBarResolution.LoadStandard with this
        // loader.
        if (!SourceBarResolution.IsCoarse(sourceTimeframe))
            return SourceBarResolution.LoadStandard(this, symbol, sourceTimeframe, startDate, endDate,
                cancellationToken);
        return LoadCoarseSourceBarsAsync(symbol, sourceTimeframe, startDate, endDate, cancellationToken);
    }

    private async IAsyncEnumerable<Bar> LoadCoarseSourceBarsAsync(Symbol symbol, Timeframe sourceTimeframe,
        DateTime startDate, DateTime endDate, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var filePath = ResolveBarFile(symbol.Ticker.ToLowerInvariant(), SourceBarResolution.Folder(sourceTimeframe));
        // A missing coarse file yields an empty sequence without logging.
        if (!IsUsableForRead(filePath, true))
            yield break;

        await foreach (var bar in BinaryBarReader.ReadSourceBarsAsync(
            symbol, filePath, sourceTimeframe, startDate, endDate, _marketTimeZone, _logger,
            cancellationToken))
            yield return bar;
    }

    public async IAsyncEnumerable<Tick> LoadTicksAsync(Symbol symbol, DateTime startDate, DateTime endDate, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var symbolLower = symbol.Ticker.ToLowerInvariant();
        // Resolved before the branch so ReadTickRangeAsync can capture it; in the archive branch
        // the basis is default, so this is the market folder's tick file.
        var filePath = ResolveTickFile(symbolLower);
        // Archive reads need the default basis and a folder equal to AlpacaStockFeeds.Sip under
        // ordinal ==, plus partitions that overlap the requested dates.
        if (_rawDataBasis == DefaultDataBasis
            && _rawMarketFolders[0] == AlpacaStockFeeds.Sip
            && CompactTradeArchive.HasPartitions(CompactTradeArchive.Root(_dataFolder), symbol.Ticker, startDate, endDate))
        {
            // The end date goes through InclusiveEndExclusive before the archive reads it, and the
            // timestamp filter is used only on this path.
            await foreach (var raw in CompactTradeArchive.ReadWithFallbackAsync(
                CompactTradeArchive.Root(_dataFolder),
                symbol,
                startDate,
                CompactTradeArchive.InclusiveEndExclusive(endDate),
                (start, stop) => ReadTickRangeAsync(start, stop),
                cancellationToken,
                _tickTimestampFilter).WithCancellation(cancellationToken))
                yield return raw;
            // Ends here so the foldered tick file is not read a second time after the archive
            // sequence.
            yield break;
        }

        // The basis check applies only with the SIP raw basis, where the tick file sits under the
        // archive root and is checked as SIP.
        if (!IsUsableForRead(filePath, _rawDataBasis == AlpacaDataBasis.Sip))
        {
            _logger?.LogWarning("Tick data file not found for {Symbol}: {FilePath}", symbol, filePath);
            yield break;
        }

        await foreach (var raw in BinaryBarReader.ReadTicksAsync(
            symbol,
            filePath,
            startDate,
            endDate,
            _marketTimeZone,
            _logger,
            cancellationToken))
        {
            yield return raw;
        }

        // Fallback reader handed to the archive: it skips the basis check, reads exactly the given
        // range, and yields nothing if the file is unusable.
        async IAsyncEnumerable<Tick> ReadTickRangeAsync(DateTime fromDate, DateTime toDate)
        {
            if (!IsUsableForRead(filePath, false))
                yield break;
            await foreach (var tick in BinaryBarReader.ReadTicksExactAsync(
                symbol,
                filePath,
                fromDate,
                toDate,
                _marketTimeZone,
                _logger,
                cancellationToken))
                yield return tick;
        }
    }

    /// <summary>
    /// Coarse timeframes are tested first, so they never reach the daily, minute, second or tick
    /// branches.
    /// </summary>
    public bool HasData(Symbol symbol, Timeframe timeframe, DateTime date)
    {
        var symbolLower = symbol.Ticker.ToLowerInvariant();

        if (SourceBarResolution.IsCoarse(timeframe))
            return IsUsableForRead(ResolveBarFile(symbolLower, SourceBarResolution.Folder(timeframe)), true);

        if (timeframe == Timeframe.Daily)
            return IsUsableForRead(ResolveBarFile(symbolLower, AmmbBarIntervals.Day), true);

        if (timeframe == Timeframe.Minute)
            return IsUsableForRead(ResolveBarFile(symbolLower, AmmbBarIntervals.Minute), true);

        if (timeframe.IsSecond)
            return IsTrustedSecondFile(symbol, ResolveBarFile(symbolLower, AmmbBarIntervals.Second));

        if (timeframe.IsTick)
        {
            // Asks about the single day from date.Date to the next midnight, using
            // HasCurrentPartitions rather than the HasPartitions check that LoadTicksAsync uses.
            if (_rawDataBasis == DefaultDataBasis
                && _rawMarketFolders[0] == AlpacaStockFeeds.Sip
                && CompactTradeArchive.HasCurrentPartitions(CompactTradeArchive.Root(_dataFolder), symbol.Ticker, date.Date, date.Date.AddDays(1)))
                return true;
            return IsUsableForRead(ResolveTickFile(symbolLower), _rawDataBasis == AlpacaDataBasis.Sip);
        }

        // Any other timeframe reports no data.
        return false;
    }

    public (DateTime? Start, DateTime? End) GetAvailableDateRange(Symbol symbol, Timeframe timeframe)
    {
        var symbolLower = symbol.Ticker.ToLowerInvariant();

        if (SourceBarResolution.IsCoarse(timeframe))
        {
            var file = ResolveBarFile(symbolLower, SourceBarResolution.Folder(timeframe));
            // A usable file whose reader returns no range still gives (null, null).
            if (IsUsableForRead(file, true) && BinaryBarReader.GetDateRange(file) is { } range)
                return (range.MinDate, range.MaxDate);
            return (null, null);
        }

        if (timeframe == Timeframe.Daily)
        {
            var filePath = ResolveBarFile(symbolLower, AmmbBarIntervals.Day);
            if (IsUsableForRead(filePath, true) && BinaryBarReader.GetDateRange(filePath) is { } range)
                return (range.MinDate, range.MaxDate);
            return (null, null);
        }

        if (timeframe == Timeframe.Minute)
        {
            var minuteFile = ResolveBarFile(symbolLower, AmmbBarIntervals.Minute);
            if (IsUsableForRead(minuteFile, true) && BinaryBarReader.GetDateRange(minuteFile) is { } minuteRange)
                return (minuteRange.MinDate, minuteRange.MaxDate);
            return (null, null);
        }

        if (timeframe.IsSecond)
        {
            var secondFile = ResolveBarFile(symbolLower, AmmbBarIntervals.Second);
            // With no trusted second file, the tick file's range stands in, and that fallback
            // skips the provenance check.
            if (IsTrustedSecondFile(symbol, secondFile) && BinaryBarReader.GetDateRange(secondFile) is { } secondRange)
                return (secondRange.MinDate, secondRange.MaxDate);
            var tickFile = ResolveTickFile(symbolLower);
            if (IsUsableForRead(tickFile, _rawDataBasis == AlpacaDataBasis.Sip) && BinaryBarReader.GetDateRange(tickFile) is { } tickRange)
                return (tickRange.MinDate, tickRange.MaxDate);
            return (null, null);
        }

        if (timeframe.IsTick)
        {
            var tickFile = ResolveTickFile(symbolLower);
            (DateTime? start, DateTime? end) archive = _rawMarketFolders[0] == AlpacaStockFeeds.Sip && _rawDataBasis == DefaultDataBasis
                ? CompactTradeArchive.GetRange(CompactTradeArchive.Root(_dataFolder), symbol.Ticker)
                : (null, null);
            // If the tick file is unusable or has no range, the archive range alone is returned,
            // which may be (null, null).
            if (!IsUsableForRead(tickFile, _rawDataBasis == AlpacaDataBasis.Sip)
                || BinaryBarReader.GetDateRange(tickFile) is not { } range)
                return archive;
            // Takes the earlier start and later end: an archive covering days 10 to 40 and a file
            // covering days 5 to 30 give 5 to 40; a missing archive bound falls back to the file's
            // bound.
            var start = archive.start.HasValue && archive.start.Value < range.MinDate ? archive.start : range.MinDate;
            var end = archive.end.HasValue && archive.end.Value > range.MaxDate ? archive.end : range.MaxDate;
            return (start, end);
        }

        return (null, null);
    }

    private static string ResolveRawDataBasis(string marketFolder)
    {
        // Only the archive's logical root or a parseable feed folder consults the environment;
        // every other folder stays on the default basis.
        if (!string.Equals(marketFolder, CompactTradeArchive.LogicalRoot, StringComparison.OrdinalIgnoreCase)
            && !AlpacaStockFeeds.TryParseMarketFolder(marketFolder, out _))
            return DefaultDataBasis;
        // Trimmed and lowercased before matching, so " AUTO " resolves to the default basis; the
        // embedded value selects SIP, and any other value throws.
        var configured = Environment.GetEnvironmentVariable(WELVORO.Core.Contracts.WelvoroMassiveContract.Provider.EmbedEnvironment)?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(configured) || configured == DefaultDataBasisSetting)
            return DefaultDataBasis;
        if (configured == WELVORO.Core.Contracts.WelvoroMassiveContract.Provider.EmbeddedValue)
            return AlpacaDataBasis.Sip;
        throw new InvalidOperationException("Unsupported stock data basis '" + configured + "'.");
    }

    private static string ResolveCompactTradeArchiveRoot(string dataFolder)
    {
        // An override must be absolute; otherwise the root is the archive's equity partition
        // beside the data folder, normalized to a full path.
        var configured = Environment.GetEnvironmentVariable(CompactTradeArchive.EnvironmentName)?.Trim();
        if (string.IsNullOrWhiteSpace(configured))
            return Path.GetFullPath(Path.Combine(dataFolder, "..", CompactTradeArchive.LogicalRoot,
                CompactTradeArchive.EquityPartition));
        if (!Path.IsPathFullyQualified(configured))
            throw new InvalidOperationException("The compact trade archive root must be an absolute path.");
        return Path.GetFullPath(configured);
    }

    private string ResolveBarFile(string symbol, string interval)
    {
        // Builds dataFolder/../market/interval/symbol plus extension; the ".." is left unresolved,
        // so callers compare such paths only after GetFullPath.
        return Path.Combine(_dataFolder, "..", _rawMarketFolders[0], interval, symbol + AmmbBarIntervals.Lz4FileExtension);
    }

    private string ResolveTickFile(string symbol)
    {
        // Archive tick files sit directly under the root, with no interval subfolder.
        if (_compactTradeArchiveRoot != null)
            return Path.Combine(_compactTradeArchiveRoot, symbol + AmmbBarIntervals.Lz4FileExtension);
        return ResolveBarFile(symbol, TickFolder);
    }

    private bool IsUsableForRead(string filePath, bool requireEmbeddedBasis)
    {
        // The integrity check runs first, and a failure there returns false before any basis
        // logic.
        if (!AmmbFileIntegrity.RequireUsableForRead(filePath, _logger))
            return false;
        if (!requireEmbeddedBasis || _embeddedDataBasis == null)
            return true;
        // Appending the separator keeps a sibling folder that merely shares the root's name prefix
        // from counting as inside the archive; the comparison ignores case.
        var basis = _compactTradeArchiveRoot != null
            && Path.GetFullPath(filePath).StartsWith(Path.GetFullPath(_compactTradeArchiveRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? AlpacaDataBasis.Sip
            : _embeddedDataBasis;
        // Returns true once Require completes for the chosen basis.
        AmmbEmbeddedDataBasis.Require(filePath, basis);
        return true;
    }

    private bool IsTrustedSecondFile(Symbol symbol, string filePath, CancellationToken cancellationToken = default)
    {
        if (!IsUsableForRead(filePath, true))
            return false;
        // Non-SIP folders accept any usable second file; this comparison ignores case.
        if (!string.Equals(_rawMarketFolders[0], AlpacaStockFeeds.Sip, StringComparison.OrdinalIgnoreCase))
            return true;
        // SIP second files must also pass the provenance check, keyed by the provider form of the
        // symbol.
        return MassiveSecondArchiveProvenance.IsTrusted(filePath, symbol.ToProviderSymbol(), cancellationToken);
    }
}
