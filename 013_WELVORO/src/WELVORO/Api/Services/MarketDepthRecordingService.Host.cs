/*
 * Hosts market-depth recording. It loads settings at start, and on every settings change it stops
 * the current recording session and starts a new one on the new settings. One semaphore serializes
 * start, update, the background file poll and stop, so only one session and one recorder lock file
 * are ever held. Updates are optimistic: a caller passes the short hash version it last saw, and a
 * mismatch is refused. Status rows are built from the recording files on disk, summarized through
 * a cache.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Core.MarketData;
using WELVORO.Data.MarketDepth;

namespace WELVORO.Api.Services;

/// <summary>The recorder's folder name, read under this name by <see cref="MarketDepthRecordingService"/>; it is the one the writer's paths use.</summary>
internal static class RecordingFilePaths
{
    /// <summary>
    /// This aliases the writer's folder name, so the service and the writer cannot drift apart on
    /// it.
    /// </summary>
    public const string LiveBidAskFolderName = MarketDepthRecordingPaths.FolderName;
}

/// <summary>Thrown when an update names a settings version that is no longer the current one.</summary>
public sealed class MarketDepthRecordingVersionConflictException(string currentVersion)
    : Exception($"The recording settings changed; the current version is {currentVersion}.")
{
    /// <summary>
    /// Callers can resend their update with this version after reloading the settings.
    /// </summary>
    public string CurrentVersion { get; } = currentVersion;
}

/// <summary>The hosted-service half: settings, start and stop, the recording session's lifetime and the status rows.</summary>
public sealed partial class MarketDepthRecordingService
{
    /// <summary>The venue ids the recorder reads under these names.</summary>
    private static class Constants
    {
        public const string ExchangeRithmic = TradingVenueIds.Rithmic;
        public const string ExchangeCqg = TradingVenueIds.Cqg;
        public const string ExchangeAlpaca = TradingVenueIds.Alpaca;
    }

    /// <summary>
    /// Keyed by file path with ordinal comparison; each entry holds the file's length and last
    /// write time beside its summary.
    /// </summary>
    private readonly ConcurrentDictionary<string, (long Length, DateTime LastWriteTimeUtc, MarketDepthRecordingFileSummary Summary)> _summaryCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Serializes ApplyLockedAsync and StopSessionAsync, so a poll-driven reload never overlaps a
    /// user update or a shutdown.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// This field is volatile because the poller and status readers read it outside the gate. It
    /// stays at 10 levels until StartAsync loads the stored settings.
    /// </summary>
    private volatile MarketDepthRecordingConfigDto _config = new() { Levels = 10 };
    /// <summary>
    /// Holds the label returned by store.Load, or "persisted" after an update through
    /// UpdateConfigAsync.
    /// </summary>
    private volatile string _configSource = "configuration";

    private ILogger Logger => logger;
    private ILiveBrokerClient CreateClient(string provider) => clientFactory.Create(VenueConnectionOptions(provider));
    /// <summary>
    /// When no data folder is configured, files go under the application's base directory.
    /// </summary>
    private string DataFolder => configuration.DataFolder ?? AppContext.BaseDirectory;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var (config, source) = store.Load();
        await ApplyAsync(config, source, cancellationToken).ConfigureAwait(false);
        // The poller starts only once, even if StartAsync runs again, and it uses the service's
        // own stopping token rather than the caller's token.
        if (_configurationPollStarted)
            return;
        _configurationPollStarted = true;
        _configurationPoller = PollConfigurationAsync(_stopping.Token);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The poller is cancelled and awaited first, so it cannot apply settings after the session
        // below has been stopped.
        if (!_stopping.IsCancellationRequested)
            _stopping.Cancel();
        if (_configurationPoller is not null)
            await _configurationPoller.ConfigureAwait(false);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await StopSessionAsync().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        // The token source is disposed only after StopAsync has awaited the poller that uses it.
        _stopping.Dispose();
    }

    /// <summary>Validates and stores new settings, unless <paramref name="expectedVersion"/> names another version than the current one, and restarts recording on them.</summary>
    public async Task<MarketDepthRecordingsResponse> UpdateConfigAsync(MarketDepthRecordingConfigDto config, string? expectedVersion, CancellationToken cancellationToken)
    {
        var normalized = MarketDepthRecordingSettingsStore.Normalize(config);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The version is computed from the settings currently applied. A null expected version
            // skips the check and overwrites.
            var current = ComputeConfigVersion(_config);
            if (expectedVersion is not null && !string.Equals(expectedVersion, current, StringComparison.Ordinal))
                throw new MarketDepthRecordingVersionConflictException(current);
            // The file is written before the settings are applied. If the write throws, the
            // running session and _config stay unchanged.
            Directory.CreateDirectory(Path.GetDirectoryName(store.FilePath)!);
            await File.WriteAllTextAsync(store.FilePath,
                JsonSerializer.Serialize(normalized, WelvoroJsonSerializerContext.Default.MarketDepthRecordingConfigDto), cancellationToken).ConfigureAwait(false);
            await ApplyLockedAsync(normalized, "persisted", cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
        // The response is built after the gate is released, from the settings just applied.
        return GetRecordings();
    }

    /// <summary>
    /// The version is the first 16 hex characters (64 bits) of a SHA-256 hash over the
    /// source-generated JSON. Equal settings serialize identically, so they give equal versions.
    /// </summary>
    internal static string ComputeConfigVersion(MarketDepthRecordingConfigDto config) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(config, WelvoroJsonSerializerContext.Default.MarketDepthRecordingConfigDto))))[..16];

    private async Task ApplyAsync(MarketDepthRecordingConfigDto config, string source, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await ApplyLockedAsync(config, source, cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Replaces the running session. A failure to start is kept as the exit error and logged; it never stops the
    /// host's start.
    /// </summary>
    private async Task ApplyLockedAsync(MarketDepthRecordingConfigDto config, string source, CancellationToken cancellationToken)
    {
        // The settings are recorded before anything can fail, so the version reflects them even
        // when recording is disabled or fails to start.
        _config = config;
        _configSource = source;
        await StopSessionAsync().ConfigureAwait(false);
        _exitError = null;
        // If recording is disabled, or no symbol is enabled, the method stops here with no session
        // and no lock file held.
        if (!config.Enabled || !config.Symbols.Any(symbol => symbol.Enabled))
            return;

        RecordingSession? session = null;
        try
        {
            var lockPath = Path.Combine(DataFolder, MarketDepthRecordingSettingsStore.FolderName, RecorderLockFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);
            // FileShare.None makes a second recorder on the same data folder fail to open this
            // file. The IOException that follows becomes the exit error.
            _recorderLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            session = new RecordingSession(this, config);
            await session.StartAsync(cancellationToken).ConfigureAwait(false);
            // The session is published only after it has started, so StopSessionAsync never sees a
            // half-started one.
            _session = session;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _exitError = exception.Message;
            logger.LogWarning(exception, "Market depth recording could not start.");
            // A session that failed partway through starting is stopped, and the lock is released,
            // so the next apply starts clean.
            if (session is not null)
                await session.StopAsync().ConfigureAwait(false);
            ReleaseRecorderLock();
        }
    }

    private async Task StopSessionAsync()
    {
        // The field is cleared before the await, so the old session is stopped only once.
        var session = _session;
        _session = null;
        if (session is not null)
            await session.StopAsync().ConfigureAwait(false);
        ReleaseRecorderLock();
    }

    private void ReleaseRecorderLock()
    {
        _recorderLock?.Dispose();
        _recorderLock = null;
    }

    /// <summary>Picks up settings that another process wrote to the settings file.</summary>
    private async Task PollConfigurationAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(ConfigurationPollInterval, cancellationToken).ConfigureAwait(false);
                var (config, source) = store.Load();
                // Settings are re-applied only when the file's version differs, because
                // re-applying restarts the recording session.
                if (ComputeConfigVersion(config) != ComputeConfigVersion(_config))
                    await ApplyAsync(config, source, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "Market depth recording settings could not be reloaded.");
            }
        }
    }

    /// <summary>The data-folder asset folder of a venue's recordings, or an empty string for a venue that records none.</summary>
    private static string TryGetAssetFolder(string provider) => provider switch
    {
        Constants.ExchangeAlpaca => MarketDepthRecordingPaths.GetAssetFolder(AssetClass.Crypto).ToLowerInvariant(),
        Constants.ExchangeRithmic or Constants.ExchangeCqg => MarketDepthRecordingPaths.GetAssetFolder(AssetClass.Future).ToLowerInvariant(),
        _ => string.Empty
    };

    private string SymbolDirectory(string provider, string symbol)
    {
        // Alpaca symbols pass through CryptoDataPaths.GetFileNameStem before they become a folder
        // name; other venues use the symbol unchanged.
        var ticker = provider == Constants.ExchangeAlpaca ? CryptoDataPaths.GetFileNameStem(symbol) : symbol;
        return MarketDepthRecordingPaths.GetSymbolDirectory(DataFolder, TryGetAssetFolder(provider), provider, ticker);
    }

    private MarketDepthRecordingSymbolStatusDto GetSymbolStatus(string provider, string symbol, bool active, RecordingTarget? target, bool ownedByService)
    {
        var files = new List<MarketDepthRecordingFileDto>();
        // A live target's directory is used first. Otherwise the directory is derived, but only
        // for venues that have an asset folder.
        var directory = target?.Directory;
        if (directory is null && TryGetAssetFolder(provider).Length > 0)
        {
            try { directory = SymbolDirectory(provider, symbol); }
            catch (ArgumentException) { directory = null; }
        }

        DateTime? firstRecorded = null, lastWrite = null;
        long bytes = 0, lines = 0;
        foreach (var (date, path) in directory is null ? [] : MarketDepthRecordingPaths.ListFiles(directory))
        {
            var info = new FileInfo(path);
            MarketDepthRecordingFileSummary? summary;
            // An unreadable file keeps its row, with a null summary, 0 records and the label
            // "unreadable".
            try { summary = GetCachedSummary(path, date); }
            catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                summary = null;
            }

            // A file counts as being written only when this service owns the target and it is that
            // target's active file. That file is passed as not finished.
            var writing = ownedByService && target?.ActiveFile?.Path == path;
            // The span is the time from the file's first to last timestamp in minutes; for
            // example, 09:30 to 10:15 gives 45. Without both timestamps it is 0.
            var span = summary is { FirstTimestampUtc: { } first, LastTimestampUtc: { } last } ? (last - first).TotalMinutes : 0;
            files.Add(new MarketDepthRecordingFileDto(path, info.Length, new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
                summary?.Coverage.Count > 0 ? summary.Coverage[0].StartUtc : null,
                summary?.FirstTimestampUtc, span, [], (int)(summary?.Records ?? 0), !writing,
                summary is null ? "unreadable" : $"{summary.Records} records, {summary.Levels} levels"));
            // The first recorded time comes from the first file in ListFiles order that has a
            // summary with a timestamp.
            firstRecorded ??= summary?.FirstTimestampUtc;
            // lastWrite keeps the latest write time of any listed file.
            lastWrite = lastWrite is null || info.LastWriteTimeUtc > lastWrite ? info.LastWriteTimeUtc : lastWrite;
            bytes += info.Length;
            // Unreadable files add their bytes to the total but add no records.
            lines += summary?.Records ?? 0;
        }

        return new MarketDepthRecordingSymbolStatusDto(symbol, symbol.ToUpperInvariant(), active, provider, "mdp",
            firstRecorded, files.Count, bytes, lines, lastWrite, null, files);
    }
}
