/*
 * Downloads quotes one UTC day at a time over a requested date range, reading or building each
 * day's archive and adding up its record counts. Progress is reported after each finished day, and
 * the loop ends before the current UTC day.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using WELVORO.Core.Concurrency;
using WELVORO.Core.Diagnostics;
using WELVORO.Core.Models;
using System.Runtime.CompilerServices;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private async Task<long> DownloadQuotesAsync(
        Symbol symbol,
        MassiveDownloadRequest request,
        Action<DayDownloadProgress>? progressCallback,
        CancellationToken cancellationToken)
    {
        DateTime fromDateUtc = NormalizeDownloadDateUtc(request.FromDate).Date;
        DateTime toDateUtc = NormalizeDownloadDateUtc(request.ToDate).Date;
        
        if (toDateUtc < fromDateUtc)
        {
            throw new ArgumentException(Resources.Messages.LT());
        }
        
        // The range is inclusive: from the 1st to the 3rd is a 2-day difference plus 1, so 3 days.
        int totalDays = checked((toDateUtc - fromDateUtc).Days + 1);
        int processedDays = 0;
        long totalRecords = 0;
        
        for (DateTime dateUtc = fromDateUtc; dateUtc <= toDateUtc; dateUtc = dateUtc.AddDays(1.0))
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            // This ends the whole loop rather than skipping one day, so when the range reaches
            // today, fewer progress reports arrive than totalDays.
            if (dateUtc >= DateTime.UtcNow.Date)
            {
                break;
            }

            MassiveQuoteArchive.ArchiveManifest archive = await ReadQuoteArchiveAsync(
                symbol.Ticker, dateUtc, this.QuoteArchiveDirectory,
                request.ResumeIfPossible, true,
                cancellationToken, request.QuoteStorageMode).ConfigureAwait(continueOnCapturedContext: false);
            totalRecords += archive.Records;
            
            // The pre-increment makes the first finished day report 1 of totalDays.
            progressCallback?.Invoke(new DayDownloadProgress(++processedDays, totalDays, dateUtc, totalRecords));
        }
        
        return totalRecords;
    }
}
