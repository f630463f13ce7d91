/*
 * Imports an exported order-flow data set into the data folder, one part at a time. ImportAsync
 * checks the options and may extract an archive into a per-run staging folder under the data
 * folder. It then runs each part through ProcessPartAsync and deletes staging as it goes.
 * ProcessPartAsync has a PartImportSession stage each contract's events, gives every contract a
 * time window, imports each contract unless this is a dry run, and compares trade and volume
 * totals with the part's validation file. ImportContractAsync writes tick, second-bar and
 * minute-bar files under three cross-process locks, then merges staged depth recordings day by
 * day.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using WELVORO.Core.Concurrency;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Data.MarketDepth;
using App.Collections;
using App.Text;

namespace WELVORO.Data.OrderFlow.Import;

/// <summary>
/// Imports an order-flow export (a folder of parts or a zip archive of it) into the data folder:
/// per-contract tick files, second and minute bar files, and per-day market-depth recordings.
/// </summary>
public static class NinjaTraderExportImporter
{
    private const string TempFolderName = "temp";

    /// <summary>
    /// Returns one cumulative result for all parts. Throws ArgumentException when the trimmed,
    /// lowercased provider is not a futures venue. ValidationMatched stays null when no part
    /// produced a validation verdict. Otherwise it is the AND of every verdict that was produced.
    /// </summary>
    public static async Task<NinjaTraderImportResult> ImportAsync(
        NinjaTraderImportOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.ExportPath, StringTable.LoadText906());
        ArgumentException.ThrowIfNullOrWhiteSpace(options.DataFolder, StringTable.LoadText907());
        // The normalized venue, not the raw option, is stored in the result and later used to
        // build every output path and lock name.
        string venue = options.Provider.Trim().ToLowerInvariant();
        if (!TradingVenueIds.IsFuturesVenue(venue))
            throw new ArgumentException(StringTable.LoadText908() + options.Provider + StringTable.LoadText909(), nameof(options));

        var stopwatch = Stopwatch.StartNew();
        var result = new NinjaTraderImportResult
        {
            ExportPath = options.ExportPath,
            Provider = venue,
            DryRun = options.DryRun,
        };
        // A fresh GUID in "N" form (32 hex digits, no hyphens) gives each run its own staging
        // root. Two imports into the same data folder therefore never share staging files.
        string stagingRoot = Path.Combine(options.DataFolder, StringTable.LoadText910(), StringTable.LoadText911(),
            Guid.NewGuid().ToString("N"));
        try
        {
            string exportDir = options.ExportPath;
            // Extraction happens only for an existing file with the expected suffix. Any other
            // path is treated as an already-unpacked export folder.
            if (File.Exists(exportDir) && exportDir.EndsWith(StringTable.LoadText912(), StringComparison.OrdinalIgnoreCase))
            {
                ReportProgress(options, StringTable.LoadText913(), 0, 0, 0, 0, 0, null);
                exportDir = Path.Combine(stagingRoot, StringTable.LoadText914());
                NinjaTraderExportLayout.ExtractZip(options.ExportPath, exportDir, cancellationToken);
            }

            IReadOnlyList<NinjaTraderExportPart> parts = NinjaTraderExportLayout.FindParts(exportDir);
            result.Parts = parts.Count;
            long totalBytes = parts.Sum(p => p.Bytes);
            result.Bytes = totalBytes;

            var state = new ImportContext(options, venue, result, totalBytes, parts.Count);
            // Three states: null means no verdict yet. GetValueOrDefault(true) lets the first
            // verdict stand on its own. Part results true, null, false therefore end as false.
            bool? validationMatched = null;
            for (int i = 0; i < parts.Count; i++)
            {
                string partStaging = Path.Combine(stagingRoot, StringTable.LoadText915(), i.ToString(CultureInfo.InvariantCulture));
                bool? ok = await ProcessPartAsync(state, parts[i], i, partStaging, cancellationToken)
                    .ConfigureAwait(false);
                if (ok.HasValue)
                    validationMatched = validationMatched.GetValueOrDefault(true) & ok.Value;
                // Removing each part's staging right after it is processed keeps at most one
                // part's staged data on disk at a time.
                DeleteDirectory(partStaging);
            }

            result.ValidationMatched = validationMatched;
        }
        finally
        {
            // Runs even when a part throws or the import is cancelled, so the per-run staging root
            // is removed in every case.
            DeleteDirectory(stagingRoot);
        }

        // The elapsed time covers extraction, every part and staging cleanup.
        result.ElapsedSeconds = stopwatch.Elapsed.TotalSeconds;
        // The final report shows bytes and parts as complete.
        ReportProgress(options, StringTable.LoadText916(), result.Bytes, result.Bytes, result.Rows, result.Parts, result.Parts, null);
        return result;
    }

    /// <summary>One-export state shared by every part and contract: options, provider, the cumulative
    /// result, and the progress counters.</summary>
    internal sealed class ImportContext(NinjaTraderImportOptions options, string provider,
        NinjaTraderImportResult result, long totalBytes, int parts)
    {
        public NinjaTraderImportOptions Options { get; } = options;
        public string Provider { get; } = provider;
        public NinjaTraderImportResult Result { get; } = result;
        public long TotalBytes { get; } = totalBytes;
        public int Parts { get; } = parts;
        /// <summary>
        /// Part, BytesBefore and BytesRead are mutable progress counters. Rows reads through to the
        /// shared result, so it always shows the current total.
        /// </summary>
        public int Part { get; set; }
        public long BytesBefore { get; set; }
        public long BytesRead { get; set; }
        public long Rows => Result.Rows;
    }

    /// <summary>One contract's staging state within an export part: its tick staging file, book state,
    /// per-day depth recordings, and the time window assigned to it.</summary>
    internal sealed class ContractImportState
    {
        public required string Contract { get; init; }
        public required string StagingDirectory { get; init; }
        public required NinjaTraderImportContractResult Result { get; init; }
        public required uint TickDivisor { get; init; }
        public required decimal? TickSize { get; init; }
        public string TickStagingPath => Path.Combine(StagingDirectory, StringTable.LoadText901());
        public FileStream? TickStaging { get; set; }
        /// <summary>
        /// The sentinels mean the first event's timestamp replaces both bounds. A contract whose
        /// FirstMs is still long.MaxValue saw no events, and ProcessPartAsync drops it.
        /// </summary>
        public long FirstMs { get; set; } = long.MaxValue;
        public long LastMs { get; set; } = long.MinValue;
        /// <summary>
        /// The window is assigned by ProcessPartAsync and bounds every file that
        /// ImportContractAsync writes for this contract.
        /// </summary>
        public long WindowFromMs { get; set; }
        public long WindowToMs { get; set; }
        /// <summary>
        /// Set from the minute bar writer after flushing, then passed on when the final minute file
        /// is written.
        /// </summary>
        public bool MinuteNeedsWide { get; set; }
        public List<(decimal Price, long Size)> Bids { get; } = [];
        public List<(decimal Price, long Size)> Asks { get; } = [];
        public bool BookDirty { get; set; }
        public long? BookExpiresMs { get; set; }
        public long LastL2Ms { get; set; } = long.MinValue;
        public long LastL2Sequence { get; set; }
        public decimal? L1Bid { get; set; }
        public decimal? L1Ask { get; set; }
        public decimal? LastTradePrice { get; set; }
        public TradeAggressor LastTickSide { get; set; }
        public long LastTradeMs { get; set; } = long.MinValue;
        public MarketDepthRecordingWriter? Depth { get; set; }
        public DateOnly? DepthDay { get; set; }
        public DateTime Now { get; set; }
        public long LastTickSecond { get; set; } = long.MinValue;
        /// <summary>
        /// Pairs of a day and its staged recording path. ImportContractAsync merges each one into
        /// that day's depth file.
        /// </summary>
        public List<(DateOnly Day, string Path)> DepthDays { get; } = [];
    }

    /// <summary>
    /// Returns null when no contract in the part has data or the part has no validation file.
    /// Otherwise returns whether the trade and volume totals match.
    /// </summary>
    private static async Task<bool?> ProcessPartAsync(
        ImportContext state, NinjaTraderExportPart part, int partIndex, string partWorkFolder,
        CancellationToken cancellationToken)
    {
        NinjaTraderImportOptions options = state.Options;
        NinjaTraderExportManifest manifest = NinjaTraderExportManifest.Read(part.ManifestPath);
        // An explicit option wins. Otherwise the larger of the manifest's bid and ask depths is
        // used, each defaulting to 10, and the result is clamped to 1..100. Bid 5 with no ask
        // gives max(5, 10) = 10. An option of 250 gives 100.
        int depthLevels = Math.Clamp(
            options.DepthLevels ?? Math.Max(manifest.BidDepth ?? 10, manifest.AskDepth ?? 10), 1, 100);
        // A part without a level-2 tick file only earns a warning, and its import still goes
        // ahead.
        if (part.L2TickPath == null)
            state.Result.Warnings.Add($"{StringTable.Literal207()}{partIndex + 1}{StringTable.LoadText917()}");

        using (var session = new PartImportSession(state, part, partIndex, manifest, depthLevels, partWorkFolder))
        {
            session.ImportEvents(cancellationToken);
            session.CloseContracts();

            // Contracts are ordered by first timestamp so the window assignment below follows them
            // in time.
            List<ContractImportState> contracts = session.Contracts.Values
                .Where(c => c.FirstMs != long.MaxValue)
                .OrderBy(c => c.FirstMs)
                .ToList();
            if (contracts.Count == 0)
            {
                state.Result.Warnings.Add($"{StringTable.Literal207()}{partIndex + 1}{StringTable.LoadText919()}");
                return null;
            }

            DateTime? from = manifest.FromUtc;
            // Manifest bounds are used when present. Otherwise the data's own extent is used, with
            // +1 because the end bound is exclusive.
            long windowFromMs = from.HasValue ? ToUnixMilliseconds(from.Value) : contracts.Min(c => c.FirstMs);
            DateTime? to = manifest.ToExclusiveUtc;
            long windowToMs = to.HasValue ? ToUnixMilliseconds(to.Value) : contracts.Max(c => c.LastMs) + 1;

            // Data outside the manifest's window widens the window instead of being dropped.
            if (contracts.Min(c => c.FirstMs) < windowFromMs || contracts.Max(c => c.LastMs) >= windowToMs)
            {
                state.Result.Warnings.Add($"{StringTable.Literal207()}{partIndex + 1}{StringTable.LoadText918()}");
                windowFromMs = Math.Min(windowFromMs, contracts.Min(c => c.FirstMs));
                windowToMs = Math.Max(windowToMs, contracts.Max(c => c.LastMs) + 1);
            }

            // The first contract starts at the part's window start and the last one ends at its
            // window end. Each contract otherwise covers only its own data. With A spanning
            // 1000..5000, B spanning 6000..9000 and a window of 0..10000, A gets 0..5001 and B
            // gets 6000..10000. A single contract gets the whole window.
            for (int i = 0; i < contracts.Count; i++)
            {
                ContractImportState contract = contracts[i];
                contract.WindowFromMs = i == 0 ? windowFromMs : contract.FirstMs;
                contract.WindowToMs = i == contracts.Count - 1 ? windowToMs : contract.LastMs + 1;
            }

            foreach (ContractImportState contract in contracts)
            {
                contract.Result.WindowFromUtc = FromUnixMilliseconds(contract.WindowFromMs);
                contract.Result.WindowToUtc = FromUnixMilliseconds(contract.WindowToMs);
                // A dry run still records each contract's window and result but writes no files.
                if (!options.DryRun)
                    await ImportContractAsync(state, contract, cancellationToken).ConfigureAwait(false);
                state.Result.Contracts.Add(contract.Result);
            }

            NinjaTraderExportValidation? validation = NinjaTraderExportValidation.Read(part.ValidationPath);
            if (validation == null)
                return null;

            long totalTrades = contracts.Sum(c => c.Result.Trades);
            long totalVolume = contracts.Sum(c => c.Result.Volume);
            // A validation figure is checked only when the file supplies it. A missing figure
            // counts as a match.
            bool matches = (!validation.LastTicks.HasValue || validation.LastTicks == totalTrades)
                && (!validation.TradedVolume.HasValue || validation.TradedVolume == totalVolume);
            if (!matches)
                state.Result.Warnings.Add($"{StringTable.Literal207()}{partIndex + 1}{StringTable.LoadText920()}{validation.LastTicks}{StringTable.LoadText921()}{validation.TradedVolume}"
                    + $"{StringTable.LoadText922()}{totalTrades}{StringTable.LoadText923()}{totalVolume}{StringTable.Literal84()}");
            return matches;
        }
    }

    /// <summary>
    /// Writes one contract's tick file, second and minute bar files under cross-process locks, then
    /// merges its staged depth recordings into the per-day depth files.
    /// </summary>
    private static async Task ImportContractAsync(
        ImportContext state, ContractImportState contract, CancellationToken cancellationToken)
    {
        NinjaTraderImportOptions options = state.Options;
        string provider = state.Provider;
        string dataFolder = options.DataFolder;
        // File names use the lowercased contract, while locks and depth paths use it as given.
        string safeContract = contract.Contract.ToLowerInvariant();
        string barDirectory = Path.Combine(dataFolder, StringTable.Literal89(), provider);
        string tickPath = Path.Combine(barDirectory, StringTable.Literal90(), safeContract + StringTable.Literal91());
        string secondPath = Path.Combine(barDirectory, StringTable.GetCachedString556(), safeContract + StringTable.Literal91());
        string minutePath = Path.Combine(barDirectory, StringTable.GetCachedString554(), safeContract + StringTable.Literal91());
        ReportProgress(options, StringTable.LoadText902(), state.BytesRead, state.TotalBytes, state.Rows, state.Part, state.Parts, contract.Contract);

        // The three locks are taken in the order tick, second, minute and held until all three
        // files are written. The depth merge below runs after they are released.
        using (CrossProcessFileLock tickLock = await OrderFlowFileHelpers.AcquireFileLockAsync(
            dataFolder, provider, StringTable.GetCachedString479(), contract.Contract, cancellationToken).ConfigureAwait(false))
        using (CrossProcessFileLock secondLock = await OrderFlowFileHelpers.AcquireFileLockAsync(
            dataFolder, provider, StringTable.GetCachedString480(), contract.Contract, cancellationToken).ConfigureAwait(false))
        using (CrossProcessFileLock minuteLock = await OrderFlowFileHelpers.AcquireFileLockAsync(
            dataFolder, provider, StringTable.GetCachedString477(), contract.Contract, cancellationToken).ConfigureAwait(false))
        {
            long tickFromKey = RichTradeTickFile.Key(contract.WindowFromMs);
            long tickToKey = RichTradeTickFile.Key(contract.WindowToMs);
            // Bar ranges are widened to whole intervals. A window of 61500..125200 gives seconds
            // 61000..126000 and minutes 60000..180000.
            long secondFromMs = FloorToInterval(contract.WindowFromMs, 1000L);
            long secondToMs = CeilingToInterval(contract.WindowToMs, 1000L);
            long minuteFromMs = FloorToInterval(contract.WindowFromMs, 60000L);
            long minuteToMs = CeilingToInterval(contract.WindowToMs, 60000L);
            // Bar prices use a divisor of at least 100, even when the contract's tick divisor is
            // smaller.
            uint barDivisor = Math.Max(100u, contract.TickDivisor);
            string secondStaging = Path.Combine(contract.StagingDirectory, StringTable.LoadText903());
            string minuteStaging = Path.Combine(contract.StagingDirectory, StringTable.LoadText904());

            using (var secondBarWriter = new BarFileWriter(secondStaging, 1000L, secondFromMs, secondToMs, contract.TickDivisor, barDivisor))
            using (var minuteBarWriter = new BarFileWriter(minuteStaging, 60000L, minuteFromMs, minuteToMs, contract.TickDivisor, barDivisor))
            {
                // WriteTickFile calls the callback for each record it writes, so both bar writers
                // are built from the same records as the tick file.
                contract.Result.TickFileRecords = OrderFlowFileHelpers.WriteTickFile(
                    tickPath, contract.TickStagingPath, contract.TickDivisor, tickFromKey, tickToKey,
                    (ReadOnlySpan<byte> record) =>
                    {
                        // The record layout read here is a key first, then a little-endian int32
                        // price at offset 8 and an int64 size at offset 12.
                        long timestampMs = RichTradeTickFile.KeyToUnixMilliseconds(RichTradeTickFile.RecordKey(record));
                        int price = BinaryPrimitives.ReadInt32LittleEndian(record.Slice(8));
                        long size = BinaryPrimitives.ReadInt64LittleEndian(record.Slice(12));
                        secondBarWriter.AddTick(timestampMs, price, size);
                        minuteBarWriter.AddTick(timestampMs, price, size);
                    },
                    cancellationToken);
                // Flushing must come before reading Count and NeedsWide and before WriteBarFile
                // reads the staging files.
                secondBarWriter.Flush();
                minuteBarWriter.Flush();
                contract.Result.SecondBarsWritten = secondBarWriter.Count;
                contract.Result.MinuteBarsWritten = minuteBarWriter.Count;
                contract.MinuteNeedsWide = minuteBarWriter.NeedsWide;
                contract.Result.Files.Add(tickPath);
            }

            // Only the minute file gets the wide-format flag and a source tag. The second file
            // passes false and null.
            contract.Result.SecondFileRecords = OrderFlowFileHelpers.WriteBarFile(
                secondPath, secondStaging, ImportBarFileKind.Second, barDivisor, false, null,
                RichTradeTickFile.Key(secondFromMs), RichTradeTickFile.Key(secondToMs), cancellationToken);
            contract.Result.Files.Add(secondPath);
            contract.Result.MinuteFileRecords = OrderFlowFileHelpers.WriteBarFile(
                minutePath, minuteStaging, ImportBarFileKind.Minute, barDivisor, contract.MinuteNeedsWide, GetBarSourceTag(provider),
                RichTradeTickFile.Key(minuteFromMs), RichTradeTickFile.Key(minuteToMs), cancellationToken);
            contract.Result.Files.Add(minutePath);
        }

        // A contract with no staged depth days is finished once its bar files are written.
        if (contract.DepthDays.Count == 0)
            return;

        string depthDirectory = MarketDepthRecordingPaths.GetSymbolDirectory(
            dataFolder, StringTable.Literal89(), provider, contract.Contract);
        // The recorder check is done once per contract, before looping over days.
        bool recorderRunning = IsRecorderRunning(dataFolder);
        foreach ((DateOnly day, string path) in contract.DepthDays)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string targetPath = MarketDepthRecordingPaths.GetFilePath(depthDirectory, day);

            // A running recorder owns today's file; it is left alone.
            if (recorderRunning && day >= DateOnly.FromDateTime(DateTime.UtcNow) && File.Exists(targetPath))
            {
                // The skip also covers days after today. A day whose target file does not exist
                // yet is imported even while a recorder is running.
                state.Result.Warnings.Add($"{contract.Contract}{StringTable.Literal39()}{day.ToString(StringTable.Literal333())}{StringTable.LoadText905()}");
                continue;
            }

            // Each day's merge is clipped to where the contract window overlaps the 86,400,000 ms
            // (24-hour) span starting at that day's start.
            long midnight = MarketDepthRecordingFormat.DayStartUnixMilliseconds(day);
            RecordingImporter.ImportRecording(targetPath, path,
                Math.Max(contract.WindowFromMs, midnight),
                Math.Min(contract.WindowToMs, midnight + 86400000L));
            contract.Result.Files.Add(targetPath);
        }
    }

    /// <summary>
    /// Returns one of two source tags, depending on whether the provider equals one particular
    /// value.
    /// </summary>
    private static string GetBarSourceTag(string provider)
    {
        if (provider != StringTable.Literal103())
            return StringTable.Literal190();
        return StringTable.Literal191();
    }

    /// <summary>
    /// A missing lock file means no recorder is running. If the file exists, an exclusive open is
    /// tried. An IOException means another process holds the file, which is read as the recorder
    /// running.
    /// </summary>
    private static bool IsRecorderRunning(string dataFolder)
    {
        string lockPath = Path.Combine(dataFolder, StringTable.Literal192(), StringTable.Literal193());
        if (!File.Exists(lockPath))
            return false;

        try
        {
            using (new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 1))
            {
                return false;
            }
        }
        catch (IOException)
        {
            return true;
        }
    }

    /// <summary>
    /// Does nothing when no progress sink is set.
    /// </summary>
    internal static void ReportProgress(NinjaTraderImportOptions options, string phase, long bytes, long totalBytes,
        long rows, int part, int parts, string? contract) =>
        options.Progress?.Report(new NinjaTraderImportProgress(phase, bytes, totalBytes, rows, part, parts, contract));

    /// <summary>
    /// SpecifyKind relabels the value as UTC without converting it, so a Local or Unspecified time
    /// is read as though it were already UTC.
    /// </summary>
    internal static long ToUnixMilliseconds(DateTime moment) =>
        new DateTimeOffset(DateTime.SpecifyKind(moment, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    internal static DateTime FromUnixMilliseconds(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;

    /// <summary>
    /// The double modulo keeps negative times correct. For ms = -1500 and interval 1000: -1500 %
    /// 1000 = -500, plus 1000 is 500, mod 1000 is 500, and the result is -2000. For 61500 it gives
    /// 61000.
    /// </summary>
    private static long FloorToInterval(long ms, long interval) => ms - (ms % interval + interval) % interval;

    /// <summary>
    /// Adding interval - 1 before flooring rounds up. 61001 gives 62000, while 61000 stays 61000.
    /// </summary>
    private static long CeilingToInterval(long ms, long interval) => FloorToInterval(ms + interval - 1, interval);

    /// <summary>
    /// Swallowing IO and access errors means cleanup never replaces the import's own result or
    /// exception.
    /// </summary>
    private static void DeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (IOException)
        {
            // Best-effort cleanup.
        }
        catch (UnauthorizedAccessException)
        {
            // Best-effort cleanup.
        }
    }
}
