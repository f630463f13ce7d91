/*
 * Fetches a ticker's corporate-actions snapshot while holding two locks: one keyed on its store
 * file path, then a per-ticker one.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;
using WELVORO.Core.Concurrency;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    public async Task<MassiveCorporateActionsSnapshot> GetCorporateActionsSnapshotAsync(
        string ticker,
        CancellationToken ct = default)
    {
        var normalizedTicker = NormalizeHistoricalStockTicker(ticker);
        // The full path lets different spellings of the same store file share one lock key.
        var lockKey = Path.GetFullPath(CorporateActionsStore.GetPath(normalizedTicker));

        // The archive lock is taken first and released last by the nested usings, and both are
        // held until the fetch finishes.
        using (await ArchiveLocks.AcquireAsync(lockKey, ct).ConfigureAwait(false))
        using (await AcquireLockAsync(normalizedTicker, ct).ConfigureAwait(false))
        {
            return await FetchCorporateActionsAsync(
                    normalizedTicker,
                    true,
                    true,
                    null,
                    null,
                    ct)
                .ConfigureAwait(false);
        }
    }
}
