using WalkForwardAudit;

namespace App.Datafeeds;

/// <summary>
/// An open connection to a venue's history, for the downloads of one request; disposing it
/// closes the connection.
/// </summary>
internal abstract class HistorySource : IDisposable
{
    /// <summary>Fetches the request's bars of the window into its file; returns the bars written.</summary>
    public abstract Task<long> DownloadAsync(DateTime fromUtc, DateTime toUtc, HistoryRequest request, CancellationToken cancellationToken);

    public abstract void Dispose();
}

/// <summary>A history source whose download and close are the opener's delegates; an optional step runs after each download.</summary>
internal sealed class DataSourceDelegatedCoverage(
    Func<DateTime, DateTime, HistoryRequest, CancellationToken, Task<long>> download,
    Action close,
    Func<DateTime, DateTime, CancellationToken, Task>? afterDownload) : HistorySource
{
    private int _closed;

    public override async Task<long> DownloadAsync(DateTime fromUtc, DateTime toUtc, HistoryRequest request, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _closed) != 0, this);
        var bars = await download(fromUtc, toUtc, request, cancellationToken).ConfigureAwait(false);
        if (afterDownload is not null)
            await afterDownload(fromUtc, toUtc, cancellationToken).ConfigureAwait(false);
        return bars;
    }

    public override void Dispose()
    {
        if (Interlocked.Exchange(ref _closed, 1) == 0)
            close();
    }
}
