/*
 * Filters archive and provider-outage rows against a download cohort's time window, and builds
 * cache keys for outage intervals; both filters use the same overlap test against LastAvailableUtc
 * and CutoffUtc.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Resources;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private sealed partial class CohortDownloadContext
    {
        internal bool IsWithinAvailability(MassiveArchiveSecurityWindow row)
        {
            // A row counts only if it starts at or before CutoffUtc and ends strictly after
            // LastAvailableUtc, so a row ending exactly at LastAvailableUtc is excluded.
            return row.QuoteAvailability == Messages.Dj() &&
                   row.FromUtc <= CutoffUtc &&
                   row.ToUtc > LastAvailableUtc;
        }

        internal bool OverlapsUnavailable(MassiveProviderUnavailableInterval row)
        {
            return row.Dataset == DatasetName &&
                   row.FromUtc <= CutoffUtc &&
                   row.ToUtc > LastAvailableUtc;
        }

        /// <summary>
        /// A null ToUtc leaves an empty segment, and Substring throws if Source.Sha256 has fewer
        /// than 12 characters.
        /// </summary>
        internal string BuildCacheKey(MassiveProviderUnavailableInterval interval)
        {
            return $"{Messages.KK()}{Source.Sha256.Substring(0, 12)}{Messages.Kk()}{interval.FromUtc.ToString(Messages.aP())}{Messages.dJ()}{interval.ToUtc?.ToString(Messages.aP())}{Messages.bo()}{interval.Reason}";
        }
    }
}
