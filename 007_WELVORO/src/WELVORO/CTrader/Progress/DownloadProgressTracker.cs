using System.Text.Json;
using WELVORO.CTrader.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Progress;

/// <summary>
/// Tracks download progress for resuming interrupted downloads
/// </summary>
public sealed class DownloadProgressTracker
{
    /// <summary>
    /// One indented serializer context is shared by all trackers, so the progress file stays
    /// readable by hand.
    /// </summary>
    private static readonly CTraderJsonSerializerContext JsonContext =
        new(new JsonSerializerOptions { WriteIndented = true });

    private readonly string _dataFolder;
    private readonly long _accountId;
    private readonly ILogger<DownloadProgressTracker>? _logger;
    private readonly string _progressFilePath;
    private readonly object _lock = new();
    private AccountDownloadState _state;

    /// <summary>
    /// Creates a new download progress tracker
    /// </summary>
    /// <param name="dataFolder">Base data folder</param>
    /// <param name="accountId">Account ID</param>
    /// <param name="logger">Optional logger</param>
    public DownloadProgressTracker(
        string dataFolder,
        long accountId,
        ILogger<DownloadProgressTracker>? logger = null)
    {
        _dataFolder = dataFolder ?? throw new ArgumentNullException(nameof(dataFolder));
        _accountId = accountId;
        _logger = logger;
        // Each account gets its own file in the data folder, e.g. account 42 uses
        // "account_42_progress.json".
        _progressFilePath = Path.Combine(dataFolder, $"account_{accountId}_progress.json");
        _state = new AccountDownloadState { AccountId = accountId };
    }

    /// <summary>
    /// Loads the current download progress from disk
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A missing file leaves the in-memory state as it is rather than resetting it.
            if (!File.Exists(_progressFilePath))
            {
                _logger?.LogDebug("No progress file found at {Path}", _progressFilePath);
                return;
            }

            // ReadWrite sharing lets the load proceed while another handle still has the file open
            // for writing.
            await using var fs = await OpenFileWithRetryAsync(_progressFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, cancellationToken);
            var loaded = await JsonSerializer.DeserializeAsync(fs, JsonContext.AccountDownloadState, cancellationToken);
            // A JSON null in the file gives an empty state for this account.
            _state = loaded ?? new AccountDownloadState { AccountId = _accountId };

            _logger?.LogInformation("Loaded download progress: {Count} entries", _state.Downloads.Count);
        }
        catch (Exception ex)
        {
            // Any load failure, including unreadable JSON, leaves an empty state instead of
            // throwing.
            _logger?.LogWarning(ex, "Failed to load progress file, starting fresh");
            _state = new AccountDownloadState { AccountId = _accountId };
        }
    }

    /// <summary>
    /// Saves the current download progress to disk
    /// </summary>
    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        // The lock is taken twice because a lock cannot span the await that opens the file.
        lock (_lock)
        {
            _state.LastUpdated = DateTime.UtcNow;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_progressFilePath)!);
        // FileMode.Create truncates the old file, so the full state is rewritten each time.
        await using var fs = await OpenFileWithRetryAsync(_progressFilePath, FileMode.Create, FileAccess.Write, FileShare.Read, cancellationToken);

        lock (_lock)
        {
            // Serializing under the lock keeps other threads from changing the dictionary while it
            // is enumerated.
            JsonSerializer.Serialize(fs, _state, JsonContext.AccountDownloadState);
        }

        _logger?.LogDebug("Saved download progress to {Path}", _progressFilePath);
    }

    /// <summary>
    /// Gets the download progress for a specific symbol/resolution
    /// </summary>
    public DownloadProgress? GetProgress(string symbol, string resolution)
    {
        var key = AccountDownloadState.GetKey(symbol, resolution);
        lock (_lock)
        {
            // This returns the stored instance, so later updates change what the caller holds.
            return _state.Downloads.TryGetValue(key, out var progress) ? progress : null;
        }
    }

    /// <summary>
    /// Gets the resume date for a symbol/resolution (last downloaded date + 1 day)
    /// </summary>
    public DateTime? GetResumeDate(string symbol, string resolution)
    {
        var progress = GetProgress(symbol, resolution);
        if (progress == null)
            return null;

        // Resume from the day after last successful download
        if (progress.Status == DownloadStatus.Completed)
        {
            var lastDate = progress.LastDownloadedDate;
            // A completed range resumes on the next day, so day D becomes D + 1.
            return lastDate.AddDays(1);
        }

        // For failed/in-progress, resume from last downloaded date
        return progress.LastDownloadedDate;
    }

    /// <summary>
    /// Marks a download as started
    /// </summary>
    public void StartDownload(string symbol, string resolution, DateTime endDate)
    {
        var key = AccountDownloadState.GetKey(symbol, resolution);
        lock (_lock)
        {
            var progress = new DownloadProgress
            {
                Symbol = symbol,
                Resolution = resolution,
                Status = DownloadStatus.InProgress,
                RequestedEndDate = endDate,
                LastUpdated = DateTime.UtcNow
            };
            // This replaces any existing entry and drops its saved date and error, so read the
            // resume date before calling it.
            _state.Downloads[key] = progress;
        }

        _logger?.LogDebug("Started tracking download for {Symbol}/{Resolution}", symbol, resolution);
    }

    /// <summary>
    /// Updates download progress after successfully downloading a chunk
    /// </summary>
    public void UpdateProgress(string symbol, string resolution, DateTime lastDownloadedDate)
    {
        var key = AccountDownloadState.GetKey(symbol, resolution);
        lock (_lock)
        {
            // Calls for a key that was never started are ignored, and the status is left as it
            // was.
            if (_state.Downloads.TryGetValue(key, out var progress))
            {
                progress.LastDownloadedDate = lastDownloadedDate;
                progress.LastUpdated = DateTime.UtcNow;
            }
        }
    }

    /// <summary>
    /// Marks a download as completed
    /// </summary>
    public void CompleteDownload(string symbol, string resolution, DateTime lastDate)
    {
        var key = AccountDownloadState.GetKey(symbol, resolution);
        lock (_lock)
        {
            if (_state.Downloads.TryGetValue(key, out var progress))
            {
                // The error message from an earlier failure is kept.
                progress.LastDownloadedDate = lastDate;
                progress.Status = DownloadStatus.Completed;
                progress.LastUpdated = DateTime.UtcNow;
            }
        }

        _logger?.LogDebug("Completed download for {Symbol}/{Resolution} up to {Date:d}",
            symbol, resolution, lastDate);
    }

    /// <summary>
    /// Marks a download as failed
    /// </summary>
    public void FailDownload(string symbol, string resolution, string errorMessage)
    {
        var key = AccountDownloadState.GetKey(symbol, resolution);
        lock (_lock)
        {
            if (_state.Downloads.TryGetValue(key, out var progress))
            {
                // The last downloaded date is kept, so a failed download still resumes where it
                // stopped.
                progress.Status = DownloadStatus.Failed;
                progress.ErrorMessage = errorMessage;
                progress.LastUpdated = DateTime.UtcNow;
            }
        }

        _logger?.LogWarning("Failed download for {Symbol}/{Resolution}: {Error}",
            symbol, resolution, errorMessage);
    }

    /// <summary>
    /// Removes progress for a specific symbol/resolution (for force redownload)
    /// </summary>
    public void ResetDownload(string symbol, string resolution)
    {
        var key = AccountDownloadState.GetKey(symbol, resolution);
        lock (_lock)
        {
            _state.Downloads.Remove(key);
        }

        _logger?.LogInformation("Reset download progress for {Symbol}/{Resolution}", symbol, resolution);
    }

    /// <summary>
    /// Opens a file with retry logic for file sharing conflicts
    /// </summary>
    private static async Task<FileStream> OpenFileWithRetryAsync(
        string path,
        FileMode fileMode,
        FileAccess fileAccess,
        FileShare fileShare,
        CancellationToken cancellationToken)
    {
        const int maxRetries = 5;
        const int baseDelayMs = 100;

        // Only sharing violations are retried, waiting 100, 200, 300 and 400 ms; the fifth
        // attempt's exception propagates.
        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            try
            {
                return new FileStream(path, fileMode, fileAccess, fileShare);
            }
            catch (IOException ex) when (attempt < maxRetries - 1 &&
                (ex.Message.Contains("being used by another process") ||
                 ex.Message.Contains("used by another") ||
                 ex.HResult == unchecked((int)0x80070020))) // HRESULT for sharing violation
            {
                await Task.Delay(baseDelayMs * (attempt + 1), cancellationToken);
            }
        }

        return new FileStream(path, fileMode, fileAccess, fileShare);
    }

    /// <summary>
    /// Gets all download progress entries
    /// </summary>
    public IReadOnlyDictionary<string, DownloadProgress> GetAllProgress()
    {
        lock (_lock)
        {
            // This copies the dictionary only; the entries are the same objects.
            return new Dictionary<string, DownloadProgress>(_state.Downloads);
        }
    }

    /// <summary>
    /// Checks if a symbol/resolution range is already downloaded
    /// </summary>
    public bool IsRangeDownloaded(string symbol, string resolution, DateTime fromDate, DateTime toDate)
    {
        var progress = GetProgress(symbol, resolution);
        if (progress == null)
            return false;

        // Check if the entire range is covered
        return progress.LastDownloadedDate >= toDate && progress.Status == DownloadStatus.Completed;
    }
}
