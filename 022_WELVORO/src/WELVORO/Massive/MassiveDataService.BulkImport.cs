using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using System.Text.Json;
using System.Threading.Channels;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Data;
using Microsoft.Extensions.Logging.Abstractions;

namespace WELVORO.Massive;

/// <summary>
/// Service for massive batch data operations (bulk downloads).
/// </summary>
public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// Downloads the history of a single stock ticker for the given timeframe and date range,
    /// resuming earlier downloads where possible.
    /// Returns the number of downloaded bars; throws with the first reported error on failure.
    /// </summary>
    public async Task<long> BulkImportStockDataAsync(
        string symbol,
        Timeframe timeframe,
        DateTime from,
        DateTime to,
        CancellationToken cancellationToken = default)
    {
        // The request holds exactly one normalized ticker, so the returned bar total covers only
        // this symbol.
        var request = new MassiveDownloadRequest
        {
            Symbols = [NormalizeHistoricalStockTicker(symbol)],
            Resolution = ToDownloadResolution(timeframe),
            FromDate = from,
            ToDate = to,
            ResumeIfPossible = true
        };

        var result = await DownloadAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);

        if (!result.Success)
        {
            // Only one error message is surfaced; when the error collection is empty, a fixed
            // fallback text keeps the exception message from being null.
            throw new InvalidOperationException(result.Errors.Values.FirstOrDefault() ?? "No error details provided");
        }

        // This is reached only when the download reports success.
        return result.TotalBars;
    }
}
