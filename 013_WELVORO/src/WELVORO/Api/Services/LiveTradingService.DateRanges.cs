/*
 * Finds how far an instrument's stored history reaches, and picks a broker reconcile that a
 * session may still use. ReadDateRangeFromText scans the text data file in each folder of
 * dataFileFolders, then widens its bounds with ComputeDateRange, which gets bar-cache bounds from
 * BinaryBarReader in the cache folder chosen by the data window. TryGetReconcileTarget reads
 * shared broker state under that state's lock.
 */
using System.Collections.Concurrent;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Binance;
using WELVORO.Core.Configuration;
using WELVORO.CTrader;
using WELVORO.Data.Loading;
using WELVORO.Execution;
using WELVORO.InteractiveBrokers;
using WELVORO.Simulation;
using Google.Protobuf;
using OpenAPI.Net;
using TextResources = Localization.Messages;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor {
    /// <summary>
    /// Resolves the first and last persisted bar dates from the text data files of every
    /// data folder and widens them with the binary bar caches.
    /// </summary>
    private (DateTime? HistoricalStart, DateTime? HistoricalEnd) ReadDateRangeFromText(
        string clientInstrumentSymbol,
        string sourceFolder) {
        // Both stay null until a line parses or a cache reports a range, so a null on return means
        // no history was found for that end.
        DateTime? historicalStart = null;
        DateTime? historicalEnd = null;
        string baseSymbol = clientInstrumentSymbol.ToLowerInvariant();

        string[] folders = dataFileFolders;
        for (int folderIdx = 0; folderIdx < folders.Length; folderIdx++) {
            string folder = folders[folderIdx];
            // Each folder's file sits under the data folder, source folder and a resource-named
            // subfolder; folders without the file are skipped.
            string dataFilePath = Path.Combine(this.TradingConfiguration.DataFolder, folder, sourceFolder, TextResources.Gp(), baseSymbol + TextResources.tx());
            if (!File.Exists(dataFilePath)) {
                continue;
            }

            // The sharing flags let the file be read while another process still writes, replaces
            // or deletes it.
            using var stream = new FileStream(dataFilePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var reader = new StreamReader(stream);

            string? line;
            while ((line = reader.ReadLine()) != null) {
                if (string.IsNullOrWhiteSpace(line)) {
                    continue;
                }

                if (line.StartsWith('#') || line.StartsWith("instrument", StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }

                // Only the text before the first comma is parsed, after trimming spaces and a
                // leading byte-order mark; lines that don't match the resource format are ignored.
                if (!DateTime.TryParseExact(line.Split(',', 2)[0].Trim().TrimStart('\uFEFF'), TextResources.Fh(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime firstTickDate)) {
                    continue;
                }

                DateTime firstTickDay = firstTickDate.Date;
                // The start is set once, by the first parsed line, and each later line overwrites
                // the end, so lines dated 3, 5 and 4 January give 3 to 4 January.
                historicalStart ??= firstTickDay;
                historicalEnd = firstTickDay;
            }
        }

        (DateTime? cacheStart, DateTime? cacheEnd) = ComputeDateRange(clientInstrumentSymbol, sourceFolder, TextResources.Gp());
        // The cache bound wins when no text date was found or when it reaches earlier; a null
        // cache bound can only replace a null text bound.
        if (!historicalStart.HasValue || (cacheStart.HasValue && cacheStart.Value < historicalStart.Value)) {
            historicalStart = cacheStart;
        }

        if (!historicalEnd.HasValue || (cacheEnd.HasValue && cacheEnd.Value > historicalEnd.Value)) {
            historicalEnd = cacheEnd;
        }

        return (historicalStart, historicalEnd);
    }

    /// <summary>
    /// Resolves the persisted-history bounds from the binary bar caches of every data folder.
    /// </summary>
    private (DateTime? HistoricalStart, DateTime? HistoricalEnd) ComputeDateRange(
        string clientInstrumentSymbol,
        string sourceFolder,
        string dataWindow) {
        DateTime? historicalStart = null;
        DateTime? historicalEnd = null;
        string baseSymbol = clientInstrumentSymbol.ToLowerInvariant();
        string normalizedDataWindow = dataWindow.Trim().ToLowerInvariant();

        string cacheFolder;
        // Three window values each select their own cache folder, and any other value falls back
        // to a fourth.
        if (normalizedDataWindow == TextResources.Gp()) {
            cacheFolder = TextResources.cP();
        } else if (normalizedDataWindow == TextResources.Gn()) {
            cacheFolder = TextResources.fk();
        } else if (normalizedDataWindow == TextResources.Gm()) {
            cacheFolder = TextResources.cQ();
        } else {
            cacheFolder = TextResources.cp();
        }

        // Only that one folder is read with GetDateRange and cut to whole days; the others use
        // GetTimestampRange and keep the time of day.
        bool dailyCache = cacheFolder == TextResources.cP();
        string[] folders = dataFileFolders;
        for (int folderIdx = 0; folderIdx < folders.Length; folderIdx++) {
            string folder = folders[folderIdx];
            string cacheFilePath = Path.Combine(this.TradingConfiguration.DataFolder, folder, sourceFolder, cacheFolder, baseSymbol + TextResources.Fz());
            var range = dailyCache
                ? BinaryBarReader.GetDateRange(cacheFilePath)
                : BinaryBarReader.GetTimestampRange(cacheFilePath);
            if (!range.HasValue) {
                continue;
            }

            DateTime rangeStart = dailyCache ? range.Value.Item1.Date : range.Value.Item1;
            DateTime rangeEnd = dailyCache ? range.Value.Item2.Date : range.Value.Item2;
            // Across folders the earliest start and latest end win: ranges of 2 to 10 and 5 to 20
            // give 2 to 20.
            if (!historicalStart.HasValue || rangeStart < historicalStart.Value) {
                historicalStart = rangeStart;
            }

            if (!historicalEnd.HasValue || rangeEnd > historicalEnd.Value) {
                historicalEnd = rangeEnd;
            }
        }

        return (historicalStart, historicalEnd);
    }

    /// <summary>
    /// Returns the shared broker's last reconcile when it started no earlier than the
    /// session's latest broker execution event.
    /// </summary>
    private bool TryGetReconcileTarget(LiveSessionEntry session, out ProtoOAReconcileRes? lastReconcile, out DateTime reconcileStartedAtUtc) {
        PositionKey? broker = null;
        lastReconcile = null;
        reconcileStartedAtUtc = default;

        // A missing key, or one not in sharedBrokerStates, leaves nothing to reuse.
        if (string.IsNullOrWhiteSpace(session.SharedBrokerKey)
            || !sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out broker)) {
            return false;
        }

        // Reading under the lock keeps the reconcile and its start time from the same state.
        lock (broker.stateLock) {
            if (broker.LastReconcile is null || !broker.LastReconcileStartedAtUtc.HasValue) {
                return false;
            }

            DateTime? lastBrokerExecutionEventAtUtc = session.LastBrokerExecutionEventAtUtc;
            // A reconcile that started before the session's latest execution event is rejected,
            // and one that started at that same instant passes. With no recorded event, any stored
            // reconcile is accepted.
            if (lastBrokerExecutionEventAtUtc.HasValue
                && broker.LastReconcileStartedAtUtc.HasValue
                && broker.LastReconcileStartedAtUtc.Value < lastBrokerExecutionEventAtUtc.Value) {
                return false;
            }

            lastReconcile = broker.LastReconcile;
            reconcileStartedAtUtc = broker.LastReconcileStartedAtUtc.Value;
            return true;
        }
    }
}
