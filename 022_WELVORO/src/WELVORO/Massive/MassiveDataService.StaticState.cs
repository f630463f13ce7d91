/*
 * Holds the static configuration and helpers shared by every MassiveDataService instance. The
 * static constructor sets timing constants, per-key async locks, caches and name sets in one fixed
 * pass, and later fields depend on earlier ones. ParseSnapshotRows checks a JSON snapshot against
 * an expected source, dataset and day, and appends the matching security date ranges to a list the
 * caller owns. EmitZeroTradeRun turns a buffered run of days into a record and empties the buffer.
 * AppendLogEntry builds up text per key, and DiskSpaceRequirement turns a space shortfall into an
 * IOException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using WELVORO.Core.Concurrency;
using Archive;

#pragma warning disable DATA_ARCHIVE_001, DATA_ARCHIVE_006, DATA_ARCHIVE_008, DATA_ARCHIVE_009, DATA_ARCHIVE_010, DATA_ARCHIVE_011, DATA_IMPORT_010

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    static MassiveDataService()
    {
        SettlementLag = TimeSpan.FromMinutes(20);
        DailySettlementTimeOfDay = TimeSpan.FromHours(20);
        // Download locks ignore case and archive locks use ordinal comparison, so two keys that
        // differ only in case share a download lock but get separate archive locks.
        DownloadLocks = new KeyedAsyncLock(StringComparer.OrdinalIgnoreCase);
        ArchiveLocks = new KeyedAsyncLock(StringComparer.Ordinal);
        // AsyncLocal gives each async flow its own FileCache, so setting it in one flow does not
        // change what another flow sees.
        CurrentScope = new AsyncLocal<FileCache>();
        ReservedNames =
        [
            Resources.Messages.Ds(),
            Resources.Messages.DT(),
            Resources.Messages.br(),
            Resources.Messages.Dt(),
            Resources.Messages.DU(),
            Resources.Messages.En()
        ];
        ManifestLocks = new KeyedAsyncLock(StringComparer.OrdinalIgnoreCase);
        jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };
        // If the first zone id is not found, the second id is tried. If that also fails,
        // FindSystemTimeZoneById throws, and because this runs in a static constructor the type
        // cannot be initialized.
        marketTimeZone = TimeZoneInfo.TryFindSystemTimeZoneById(Resources.Messages.aR(), out var timeZone)
            ? timeZone
            : TimeZoneInfo.FindSystemTimeZoneById(Resources.Messages.ar());
        // GetCalendarFormats runs only when DateFormats.Value is first read, not while the type is
        // being initialized.
        DateFormats = new Lazy<DateTimeFormatInfo[]>(GetCalendarFormats);
        QuoteLocks = new KeyedAsyncLock(StringComparer.OrdinalIgnoreCase);
        CompactLocks = new KeyedAsyncLock(StringComparer.OrdinalIgnoreCase);
        ArchiveWindowCache =
            new ConcurrentDictionary<string, (DateTime, long, MassiveArchiveSecurityWindow[])>(StringComparer.OrdinalIgnoreCase);
        MountedNames = new HashSet<string>(StringComparer.Ordinal)
        {
            Resources.Messages.bx(),
            Resources.Messages.bY(),
            Resources.Messages.CE(),
            Resources.Messages.dp(),
            Resources.Messages.dq(),
            Resources.Messages.dQ(),
            Resources.Messages.dR(),
            Resources.Messages.dr(),
            Resources.Messages.dS(),
            Resources.Messages.ds(),
            Resources.Messages.Cc(),
            Resources.Messages.dT()
        };
        LockTimeout = TimeSpan.FromMinutes(15);
        StaleAfter = TimeSpan.FromMinutes(5);
        WaitInterval = TimeSpan.FromSeconds(5);
        HandlerCache = new ConcurrentDictionary<CacheKey, CacheValue>();
        // A ConditionalWeakTable does not keep its handler keys alive, so a handler's cache can be
        // collected along with the handler.
        HandlerCaches = new ConditionalWeakTable<HttpMessageHandler, ConcurrentDictionary<CacheKey, CacheValue>>();
        columnNames =
        [
            Resources.Messages.Bw(),
            Resources.Messages.bx(),
            Resources.Messages.CB(),
            Resources.Messages.CC(),
            Resources.Messages.Cc(),
            Resources.Messages.CD(),
            Resources.Messages.Cf(),
            Resources.Messages.Cd(),
            Resources.Messages.CE(),
            Resources.Messages.bY(),
            Resources.Messages.by(),
            Resources.Messages.CG(),
            Resources.Messages.ds()
        ];
        // Must run after columnNames is assigned. The names are joined with commas into a single
        // header line and passed to BuildColumnLayout.
        EmptyScopeCache = BuildColumnLayout(string.Join(',', columnNames));
        // Array.IndexOf returns -1 if the name is missing from columnNames.
        columnIndex = Array.IndexOf(columnNames, Resources.Messages.CC());
    }

    /// <summary>
    /// Appends to ranges and returns nothing. Any mismatch returns quietly, and the four caught
    /// exception types are swallowed, so ranges added before a failure stay in the list.
    /// </summary>
    internal static void ParseSnapshotRows(
        byte[] bytes,
        bool isFiltered,
        string datasetName,
        DateTime day,
        string sourceName,
        List<SecurityDateRange> ranges)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // Source and dataset must both match exactly, using ordinal string equality.
            if (root.GetProperty(Resources.Messages.Ef()).GetString() != sourceName
                || root.GetProperty(Resources.Messages.Dv()).GetString() != datasetName)
            {
                return;
            }

            if (!isFiltered)
            {
                // For an unfiltered snapshot the root is one record. It is accepted only if the
                // integer field is 1, both string fields match, the date equals day (DateTime ==
                // compares ticks only, not Kind) and the nested count is 0.
                if (root.GetProperty(Resources.Messages.EG()).GetInt32() != 1
                    || root.GetProperty(Resources.Messages.Eg()).GetString() != Resources.Messages.EH()
                    || root.GetProperty(Resources.Messages.Eh()).GetString() != Resources.Messages.EI()
                    || root.GetProperty(Resources.Messages.Ei()).GetDateTime() != day
                    || root.GetProperty(Resources.Messages.EJ()).GetProperty(Resources.Messages.Ej()).GetInt64() != 0L)
                {
                    return;
                }

                ranges.Add(new SecurityDateRange(
                    root.GetProperty(Resources.Messages.r()).GetString(),
                    root.GetProperty(Resources.Messages.EK()).GetString(),
                    root.GetProperty(Resources.Messages.Ek()).GetDateTime(),
                    root.GetProperty(Resources.Messages.EL()).GetDateTime()));
                return;
            }

            // For a filtered snapshot the date and one string field are checked once, and then
            // each entry in the array is checked on its own.
            if (root.GetProperty(Resources.Messages.El()).GetDateTime() != day
                || root.GetProperty(Resources.Messages.Eh()).GetString() != Resources.Messages.EI())
            {
                return;
            }

            foreach (var entry in root.GetProperty(Resources.Messages.EM()).EnumerateArray())
            {
                // Each entry holds a JSON document stored as a string, so it is parsed separately
                // and disposed at the end of each loop pass.
                using var response = JsonDocument.Parse(entry.GetProperty(Resources.Messages.Em()).GetString());
                var responseRoot = response.RootElement;
                // An entry is kept only when its embedded response has an array property that is
                // empty and ReadStringValue returns null. Entries that fail this check are skipped
                // without stopping the loop.
                if (!responseRoot.TryGetProperty(Resources.Messages.EN(), out var results)
                    || results.ValueKind != JsonValueKind.Array
                    || results.GetArrayLength() != 0
                    || ApiClient.ReadStringValue(response.RootElement) != null)
                {
                    continue;
                }

                // Filtered rows have no second identifier, so that argument is null.
                ranges.Add(new SecurityDateRange(
                    entry.GetProperty(Resources.Messages.Bw()).GetString(),
                    null,
                    entry.GetProperty(Resources.Messages.Ek()).GetDateTime(),
                    entry.GetProperty(Resources.Messages.EL()).GetDateTime()));
            }
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException
                                              or InvalidOperationException or FormatException)
        {
        }
    }

    /// <summary>
    /// The DateTimeFormat of a culture can be read-only, and setting Calendar on a read-only
    /// instance throws. The clone is writable.
    /// </summary>
    private static void AddCalendarFormat(CultureInfo culture, Calendar calendar, List<DateTimeFormatInfo> formats)
    {
        var format = (DateTimeFormatInfo)culture.DateTimeFormat.Clone();
        format.Calendar = calendar;
        formats.Add(format);
    }

    private static void EmitZeroTradeRun(
        bool openEnded,
        int minimumSessions,
        List<MassiveZeroTradeRun> zeroTradeRuns,
        string label,
        List<(DateOnly Day, bool Flag)> dateFlags)
    {
        // With minimumSessions 3, a buffer of 2 days is dropped and a buffer of 3 becomes a run
        // from its first day to its last. The final flag is true only if every entry's flag is
        // true.
        if (dateFlags.Count >= minimumSessions)
        {
            zeroTradeRuns.Add(new MassiveZeroTradeRun(
                label,
                dateFlags[0].Day,
                dateFlags[dateFlags.Count - 1].Day,
                dateFlags.Count,
                openEnded,
                dateFlags.All(static entry => entry.Flag)));
        }

        // The buffer is cleared whether or not a run was added, so the next run starts empty.
        dateFlags.Clear();
    }

    private static void AppendLogEntry(string key, DateTime timestamp, string message, Dictionary<string, string> entries)
    {
        // The timestamp is formatted with the invariant culture, so the same time gives the same
        // text on any machine.
        var line = timestamp.ToString(Resources.Messages.W(), CultureInfo.InvariantCulture) + Resources.Messages.bo() + message;
        // When a key already has text, the new line is added after it on a new line. Otherwise the
        // line becomes the key's first entry.
        entries[key] = entries.TryGetValue(key, out var existing)
            ? existing + Environment.NewLine + line
            : line;
    }

    private sealed partial record DiskSpaceRequirement(string Path, long Required, long Available, long WorkingRequired)
    {
        /// <summary>
        /// Reason is non-null only when Available is less than Required. Equal values give null,
        /// and WorkingRequired is not used. For example, Required 100 and Available 99 give a
        /// message that includes both numbers.
        /// </summary>
        public string? Reason =>
            Available < Required
                ? Resources.Messages.DQ() + Path + Resources.Messages.Dq() + Required.ToString(Resources.Messages.DR())
                  + Resources.Messages.Dr() + Available.ToString(Resources.Messages.DR()) + Resources.Messages.DS()
                : null;

        public void ThrowIfShortfall()
        {
            var reason = Reason;
            if (reason is not null) { throw new IOException(reason); }
        }
    }
}
