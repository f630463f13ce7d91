/*
 * Reads and checks what a backtest job has stored, both in its per-job SQLite file and in the JSON
 * entries beside it. Results are kept as a header row, trades and orders split into paged segment
 * chunks, bar and indicator chunks keyed by instrument and timeframe with tick bounds, and named
 * compressed values. Each reader opens its own read-only connection, narrows rows in SQL by keys
 * or bounds, then decompresses the JSON chunks and filters again in memory to the exact range. The
 * validators throw InvalidDataException on any stored data that breaks a rule, so callers treat a
 * bad store as unreadable rather than trusting part of it.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WELVORO.Api.Models;
using WELVORO.Core.Models;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

/// <summary>
/// The job store's plain SQLite schema (the result header, the trade and order segments, the bar
/// and indicator chunks, stored values and settings), its readers, and the checks run over what
/// they read.
/// </summary>
public sealed partial class ResultSerializer
{
    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running the script on an existing store only adds
    /// missing tables. In segment, idx is the row offset of the chunk's first row and
    /// min_ticks/max_ticks bound its times. The bars and indicator_chunks tables carry
    /// first_ticks/last_ticks for range reads, and settings keeps each value as an integer with a
    /// type tag.
    /// </summary>
    private const string ArtifactSchemaSql = """
CREATE TABLE IF NOT EXISTS result (data BLOB NOT NULL);
CREATE TABLE IF NOT EXISTS segment_file (file TEXT PRIMARY KEY, rows INTEGER NOT NULL, page_size INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS segment (file TEXT NOT NULL, page INTEGER NOT NULL, idx INTEGER NOT NULL, rows INTEGER NOT NULL, min_ticks INTEGER NOT NULL, max_ticks INTEGER NOT NULL, data BLOB NOT NULL, PRIMARY KEY (file, page));
CREATE TABLE IF NOT EXISTS bars (kind TEXT NOT NULL, instrument_id TEXT NOT NULL, timeframe TEXT NOT NULL, chunk_index INTEGER NOT NULL, first_ticks INTEGER NOT NULL, last_ticks INTEGER NOT NULL, row_count INTEGER NOT NULL, payload BLOB NOT NULL, PRIMARY KEY (kind, instrument_id, timeframe, chunk_index));
CREATE TABLE IF NOT EXISTS indicator_series (instrument_id TEXT NOT NULL, timeframe TEXT NOT NULL, indicator_id TEXT NOT NULL, metadata BLOB NOT NULL, PRIMARY KEY (instrument_id, timeframe, indicator_id));
CREATE TABLE IF NOT EXISTS indicator_chunks (instrument_id TEXT NOT NULL, timeframe TEXT NOT NULL, indicator_id TEXT NOT NULL, chunk_index INTEGER NOT NULL, first_ticks INTEGER NOT NULL, last_ticks INTEGER NOT NULL, row_count INTEGER NOT NULL, payload BLOB NOT NULL, PRIMARY KEY (instrument_id, timeframe, indicator_id, chunk_index));
CREATE TABLE IF NOT EXISTS artifact_values (name TEXT PRIMARY KEY, value BLOB NOT NULL);
CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value INTEGER NOT NULL, value_type INTEGER NOT NULL);
""";
    /// <summary>
    /// An empty $instrument_id or $timeframe switches that condition off, so one query serves both
    /// a single series and every series of a kind. Rows come back grouped by series and in chunk
    /// order, so each series keeps its stored order.
    /// </summary>
    private const string StoredBarsSql =
        "SELECT payload FROM bars WHERE kind = $kind AND ($instrument_id = '' OR instrument_id = $instrument_id) AND ($timeframe = '' OR timeframe = $timeframe) ORDER BY instrument_id, timeframe, chunk_index;";
    /// <summary>
    /// A chunk is selected when its span [min_ticks, max_ticks] meets [$from, $to] at all. A chunk
    /// holding rows on both sides of the range therefore still comes back, and its rows must be
    /// filtered afterwards.
    /// </summary>
    private const string SegmentRangeSql =
        "SELECT data FROM segment WHERE file = $file AND max_ticks >= $from AND min_ticks <= $to ORDER BY idx;";
    /// <summary>
    /// Selects chunks whose row span [idx, idx + rows) overlaps [$skip, $end). Example: with chunks
    /// of 100 rows at idx 0, 100 and 200, $skip 150 and $end 220 select the chunks at 100 and 200.
    /// </summary>
    private const string SegmentPageSql =
        "SELECT idx, data FROM segment WHERE file = $file AND idx + rows > $skip AND idx < $end ORDER BY idx;";
    /// <summary>
    /// The whole file's row count, which serves as a page's total and clamps the page's end.
    /// </summary>
    private const string SegmentCountSql = "SELECT rows FROM segment_file WHERE file = $file;";
    private const string StoredValueSql = "SELECT value FROM artifact_values WHERE name = $name;";
    private const string IndicatorSeriesSql =
        "SELECT instrument_id, indicator_id, metadata FROM indicator_series WHERE timeframe = $timeframe ORDER BY instrument_id, indicator_id;";
    private const string IndicatorChunksSql =
        "SELECT payload FROM indicator_chunks WHERE instrument_id = $instrument_id AND timeframe = $timeframe AND indicator_id = $indicator_id AND last_ticks >= $from AND first_ticks <= $to ORDER BY chunk_index;";
    /// <summary>
    /// Zero header rows marks a store whose job stopped before its result was written.
    /// </summary>
    private const string ResultRowCountSql = "SELECT COUNT(*) FROM result;";
    private const string CompletionMarkerFileName = "result.complete";

    private readonly ConcurrentDictionary<string, BacktestBarArtifactWriter> activeBarWriters = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by output folder with ordinal comparison; CacheResult overwrites any earlier entry for
    /// the same folder.
    /// </summary>
    private readonly ConcurrentDictionary<string, BacktestResultResponse> resultCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Running total of discarded incomplete results, only changed through Interlocked.Add so
    /// concurrent callers do not lose counts.
    /// </summary>
    private long discardedResultCount;

    private static JsonSerializerOptions HistoryJsonOptions => DefaultOptions;

    /// <summary>One page of a stored segment file's rows and the file's row count.</summary>
    private sealed record ArtifactPage<T>(List<T> Items, int TotalCount);

    /// <summary>A chart's settings as the job stored them.</summary>
    private sealed record SavedChartSettings(string ChartType, decimal? RenkoBrickSize);

    /// <summary>
    /// Both bounds are inclusive and a null bound is open, so a filter with neither set keeps every
    /// bar.
    /// </summary>
    private sealed class DateRangeFilter
    {
        public DateTime? From;
        public DateTime? To;

        internal bool Includes(BarDto bar) =>
            (!From.HasValue || bar.Timestamp >= From.Value) && (!To.HasValue || bar.Timestamp <= To.Value);
    }

    /// <summary>Writes a run's bars one group an instrument and timeframe, in chunks.</summary>
    private sealed class GroupWriteContext
    {
        public string BacktestId = string.Empty;

        /// <summary>
        /// The group is enumerated once into a list, cut into chunks by bar timestamp ticks, and
        /// each chunk is compressed as JSON. Each record then carries the group's instrument and
        /// timeframe, the chunk's row count, its tick bounds and its index.
        /// </summary>
        internal IEnumerable<BarGroupRecord> ToRecords(IGrouping<(string InstrumentId, string Timeframe), BarDto> group) =>
            EnumerateChunks(group.ToList(), static bar => bar.Timestamp.Ticks, static chunk => SqliteSchemaChecker.CompressJson(chunk))
                .Select(chunk => new BarGroupRecord(group.Key.InstrumentId, group.Key.Timeframe, chunk.Count,
                    chunk.MinUtcTicks, chunk.MaxUtcTicks, chunk.Index, chunk.JsonGz));
    }

    /// <summary>One stored bar series chunk's owner: its symbol and its timeframe.</summary>
    private sealed class InstrumentKey
    {
        /// <summary>
        /// Symbol and timeframe are compared ordinally, so a bar whose symbol differs only in case
        /// counts as stray.
        /// </summary>
        public string Symbol = string.Empty;
        public string Timeframe = string.Empty;

        /// <summary>A bar that does not belong to the chunk's series or is not in UTC.</summary>
        internal bool IsStrayOrNotUtc(BarDto bar) =>
            !string.Equals(bar.Symbol, Symbol, StringComparison.Ordinal)
            || !string.Equals(bar.Timeframe, Timeframe, StringComparison.Ordinal)
            || bar.Timestamp.Kind != DateTimeKind.Utc;
    }

    /// <summary>The delegates the segment writers and readers share, built once.</summary>
    private static class DelegateCache
    {
        /// <summary>
        /// These slots start as null until assigned; the fixed delegates live in KeySelectors.
        /// </summary>
        internal static Func<TradeDto, long>? TradeTicks;
        internal static Func<List<TradeDto>, byte[]>? TradeChunkSerializer;
        internal static Func<BacktestOrderDto, long>? OrderTicks;
        internal static Func<List<BacktestOrderDto>, byte[]>? OrderChunkSerializer;

        internal static class KeySelectors
        {
            /// <summary>
            /// Static lambdas in readonly fields are built once and capture nothing. Trades are
            /// placed in time by entry time, orders by submitted time.
            /// </summary>
            internal static readonly Func<TradeDto, long> TradeEntryTicks = static trade => trade.EntryTime.Ticks;
            internal static readonly Func<List<TradeDto>, byte[]> SerializeTrades = static chunk => SqliteSchemaChecker.CompressJson(chunk);
            internal static readonly Func<BacktestOrderDto, long> OrderSubmittedTicks = static order => order.SubmittedTime.Ticks;
            internal static readonly Func<List<BacktestOrderDto>, byte[]> SerializeOrders = static chunk => SqliteSchemaChecker.CompressJson(chunk);
            /// <summary>
            /// A payload that decompresses to null reads as an empty list rather than an error, so
            /// such a chunk adds no rows.
            /// </summary>
            internal static readonly Func<byte[], List<TradeDto>> DeserializeTrades = static payload => SqliteSchemaChecker.DecompressJson<List<TradeDto>>(payload) ?? [];
            internal static readonly Func<byte[], List<BacktestOrderDto>> DeserializeOrders = static payload => SqliteSchemaChecker.DecompressJson<List<BacktestOrderDto>>(payload) ?? [];
            /// <summary>
            /// A value tuple key, so bars with equal instrument id and timeframe land in one group.
            /// </summary>
            internal static readonly Func<BarDto, (string InstrumentId, string Timeframe)> BarGroupKey = static bar => (bar.InstrumentId, bar.Timeframe);
            internal static readonly Func<IGrouping<(string InstrumentId, string Timeframe), BarDto>, string> GroupInstrumentId = static group => group.Key.InstrumentId;
            internal static readonly Func<IGrouping<(string InstrumentId, string Timeframe), BarDto>, string> GroupTimeframe = static group => group.Key.Timeframe;
        }
    }

    /// <summary>
    /// The artifact store and the result database are the same file.
    /// </summary>
    private static string GetArtifactDatabasePath(string folderPath) => GetResultDatabasePath(folderPath);

    /// <summary>
    /// The completion marker sits directly in the job folder under a fixed name.
    /// </summary>
    private static string GetCompletionMarkerPath(string folderPath) => Path.Combine(folderPath, CompletionMarkerFileName);

    /// <summary>The store's path, its folder created.</summary>
    private static string EnsureDirectoryFor(string path)
    {
        // A bare file name has no directory part and skips creation; CreateDirectory does nothing
        // when the folder already exists.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        return path;
    }

    /// <summary>Creates the store's tables where they are missing.</summary>
    private static void CreateSchema(SqliteConnection connection) => EnsureArtifactSchema(connection);

    /// <summary>Checks the store file before anything is written to it.</summary>
    private static void CheckIntegrity(SqliteConnection connection) => VerifyIntegrity(connection);

    private static void EnsureArtifactSchema(SqliteConnection connection)
    {
        // The whole multi-statement schema script runs as one command.
        using var command = connection.CreateCommand();
        command.CommandText = ArtifactSchemaSql;
        command.ExecuteNonQuery();
    }

    private static void VerifyIntegrity(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";
        // SQLite's integrity_check yields the single value "ok" when it finds nothing wrong. Any
        // other first value, null included, is taken as a damaged file.
        if (!string.Equals(Convert.ToString(command.ExecuteScalar()), "ok", StringComparison.Ordinal))
            throw new InvalidDataException("Result database '" + connection.DataSource + "' failed its integrity check.");
    }

    private static void ValidateBars(IReadOnlyList<BarDto> bars)
    {
        // The order check runs per instrument and timeframe series, since ordering only holds
        // within one series, and with strict set to false.
        foreach (var group in bars.GroupBy(DelegateCache.KeySelectors.BarGroupKey))
            ValidateBarOrder(group.ToList(), strict: false, group.Key.InstrumentId, group.Key.Timeframe);
    }

    /// <summary>Every bar's prices hang together: the high and low bound the open and close, the volume is not negative.</summary>
    private static void ValidateBarPrices(List<BarDto> bars)
    {
        foreach (var bar in bars)
        {
            // High must reach the larger of open and close, and low must not exceed the smaller.
            // Example: open 10 and close 12 need high >= 12 and low <= 10. Volume must not be
            // negative and VolumeScale must be positive.
            if (bar.High < Math.Max(bar.Open, bar.Close) || bar.Low > Math.Min(bar.Open, bar.Close) || bar.Volume < 0 || bar.VolumeScale <= 0)
                throw new InvalidDataException($"Stored bar at {bar.Timestamp:O} of '{bar.Symbol}' has inconsistent prices or volume.");
        }
    }

    /// <summary>Every bar belongs to a requested instrument.</summary>
    private static void ValidateBarInstruments(List<BarDto> bars, IReadOnlyList<BacktestInstrumentRequest> requests)
    {
        // The requested symbols form an ordinal set and the first bar outside it is reported. No
        // requests reject any bar, while no bars always pass.
        var symbols = requests.Select(request => request.Symbol).ToHashSet(StringComparer.Ordinal);
        var stray = bars.FirstOrDefault(bar => !symbols.Contains(bar.Symbol));
        if (stray is not null)
            throw new InvalidDataException($"Stored bars of '{stray.Symbol}' belong to no requested instrument.");
    }

    /// <summary>The requested instrument of a symbol.</summary>
    internal static BacktestInstrumentRequest RequireInstrument(Symbol symbol, IReadOnlyDictionary<Symbol, BacktestInstrumentRequest> instruments, string label) =>
        instruments.TryGetValue(symbol, out var instrument)
            ? instrument
            : throw new InvalidDataException(label + symbol);

    /// <summary>Bars (not tick or Renko series) never share a timestamp within a series.</summary>
    private static bool IsStrictlyOrdered(string kind, string timeframe) =>
        kind == Resources.ProviderCatalog.Bz() && !Timeframe.Parse(timeframe).IsTick;

    /// <summary>
    /// Equality compares the JSON text of both values under the same options, so values match when
    /// every serialized property matches in order. Two nulls both serialize to "null" and are
    /// therefore equal.
    /// </summary>
    private static bool SchemaEquals<T>(T? left, T? right) =>
        string.Equals(JsonSerializer.Serialize(left, DefaultOptions), JsonSerializer.Serialize(right, DefaultOptions), StringComparison.Ordinal);

    /// <summary>
    /// The request a stored result names hangs together: instruments with distinct ids, the
    /// primary among them, the account, route and currency lists present.
    /// </summary>
    private static void ValidateBacktestRequest(
        List<BacktestInstrumentRequest>? instruments,
        string? primaryInstrumentId,
        List<BacktestExecutionAccountRequest>? executionAccounts,
        List<BacktestMarginScheduleRequest>? marginSchedules,
        string? portfolioReportingCurrency,
        List<BacktestCurrencyConversionRouteRequest>? currencyConversionRoutes,
        Dictionary<string, string>? fillStyleDefaults)
    {
        // A null or empty list, or any blank id, fails before the duplicate check runs.
        if (instruments is null || instruments.Count == 0 || instruments.Any(instrument => string.IsNullOrWhiteSpace(instrument.Id)))
            throw new InvalidDataException("The stored request has no instruments or an instrument without an id.");
        // Ids are compared ordinally, so ids that differ only in case count as distinct.
        if (instruments.Select(instrument => instrument.Id).Distinct(StringComparer.Ordinal).Count() != instruments.Count)
            throw new InvalidDataException("The stored request lists an instrument id twice.");
        // A null primary id is allowed; a given one must be an exact id among the instruments.
        if (primaryInstrumentId is not null && !instruments.Any(instrument => instrument.Id == primaryInstrumentId))
            throw new InvalidDataException($"The stored request's primary instrument '{primaryInstrumentId}' is not among its instruments.");
        // These lists must be present but may be empty.
        if (executionAccounts is null || currencyConversionRoutes is null || portfolioReportingCurrency is null)
            throw new InvalidDataException("The stored request has no execution account, conversion route or reporting currency list.");
        // A null map is allowed; a present map may not hold a blank key or value.
        if (fillStyleDefaults is not null && fillStyleDefaults.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value)))
            throw new InvalidDataException("The stored request has a blank fill style default.");
    }

    /// <summary>A completed job's entry names the stored artifact it describes: its length and SHA-256.</summary>
    private static void ValidateCompletedEntry(BacktestHistoryEntry entry, string jobId)
    {
        // The start time must be UTC.
        if (entry.StartedAt.Kind != DateTimeKind.Utc)
            throw new InvalidDataException("Result job '" + jobId + "' has a start time that is not UTC.");
        // The pattern "is not > 0" also rejects a null length, not only zero or negative ones.
        if (entry.ArtifactStoreLength is not > 0 || entry.ArtifactStoreSha256 is null)
            throw new InvalidDataException("Result job '" + jobId + "' names no stored artifact.");
        ValidateSha256(entry.ArtifactStoreSha256);
    }

    private static void ValidateSha256(string sha256)
    {
        // Only lower-case hex passes, which is the form ComputeFileSha256HexAsync produces; an
        // upper-case digest is rejected.
        if (sha256.Length != 64 || !sha256.All(character => char.IsAsciiDigit(character) || character is >= 'a' and <= 'f'))
            throw new InvalidDataException("An artifact SHA-256 must be 64 lower-case hex digits.");
    }

    /// <summary>
    /// A folder resolves to the result database inside it; any other path is taken as the database
    /// file itself.
    /// </summary>
    private static string ResolveArtifactStorePath(string dataStorePath) =>
        Directory.Exists(dataStorePath) ? GetResultDatabasePath(dataStorePath) : dataStorePath;

    private static async Task<string> ComputeFileSha256HexAsync(string path, CancellationToken cancellationToken)
    {
        // Hashes the file as a stream instead of loading it whole, and the cancellation token is
        // passed to the hash.
        await using var stream = File.OpenRead(path);
        // SHA-256 gives 32 bytes, so this is 64 lower-case hex characters, the form ValidateSha256
        // requires.
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>Reads a job's terminal entry; a job that did not complete gives its checked entry as the failure.</summary>
    private static bool TryReadTerminalFailure(string terminalPath, string jobId, out BacktestHistoryEntry failure)
    {
        // The out value must be assigned on every path; it only means something when the method
        // returns true.
        failure = null!;
        BacktestHistoryEntry? entry;
        try
        {
            entry = JsonSerializer.Deserialize<BacktestHistoryEntry>(File.ReadAllText(terminalPath), DefaultOptions);
        }
        catch (JsonException error)
        {
            // Malformed JSON is rethrown as InvalidDataException with the original error kept as
            // the inner exception.
            throw new InvalidDataException("Result job '" + jobId + "' has an unreadable terminal entry.", error);
        }
        if (entry is null)
            throw new InvalidDataException("Result job '" + jobId + "' has an empty terminal entry.");
        // The status is compared ordinally with the Completed enum name. A completed job returns
        // false, so the caller goes on to read its stored result.
        if (string.Equals(entry.Status, BacktestJobStatus.Completed.ToString(), StringComparison.Ordinal))
            return false;
        // Only entries of jobs that did not complete are checked by ValidateHistoryEntry and
        // handed back.
        ValidateHistoryEntry(entry, jobId);
        failure = entry;
        return true;
    }

    private void ReportTerminalFailure(BacktestHistoryEntry failure) =>
        logger.LogInformation("Backtest {JobId} ended {Status} without a stored result: {Error}", failure.Id, failure.Status, failure.Error);

    /// <summary>The entry a running job keeps beside its folder: read as it stands, checked only for its id.</summary>
    private static BacktestHistoryEntry ReadSummaryHistoryEntry(string path, string jobId)
    {
        // A file holding the JSON literal null deserializes to null and is reported as an empty
        // summary.
        var entry = JsonSerializer.Deserialize<BacktestHistoryEntry>(File.ReadAllText(path), DefaultOptions)
            ?? throw new InvalidDataException("Result job '" + jobId + "' has an empty summary.");
        // The summary must name the same job as its folder, compared ordinally.
        if (!string.Equals(entry.Id, jobId, StringComparison.Ordinal))
            throw new InvalidDataException("Result job '" + jobId + "' has a summary of job '" + entry.Id + "'.");
        return entry;
    }

    /// <summary>A value the job's store holds under a name, or null.</summary>
    private T? ReadArtifact<T>(string jobId, string name) where T : class
    {
        var databasePath = GetResultDatabasePath(GetJobFolder(jobId));
        // A job with no store file gives null rather than an exception.
        if (!File.Exists(databasePath))
            return null;
        using var connection = SqliteSchemaChecker.OpenReadOnlyConnection(databasePath);
        return ReadStoredValue<T>(connection, name);
    }

    private static T? ReadStoredValue<T>(SqliteConnection connection, string name) where T : class
    {
        using var command = connection.CreateCommand();
        command.CommandText = StoredValueSql;
        command.Parameters.AddWithValue("$name", name);
        // A missing name (no row) or a value that is not a blob gives null.
        return command.ExecuteScalar() is byte[] payload ? SqliteSchemaChecker.DecompressJson<T>(payload) : null;
    }

    /// <summary>A JSON file of the job's folder, or null when it is missing.</summary>
    private T? ReadJsonArtifact<T>(string outputFolder, string fileName) where T : class
    {
        // A rooted folder is used as given; a relative one is treated as a job id and mapped to
        // that job's folder.
        var path = Path.Combine(Path.IsPathRooted(outputFolder) ? outputFolder : GetJobFolder(outputFolder), fileName);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), DefaultOptions) : null;
    }

    private T? ReadSettings<T>(string jobId, string fileName) where T : class =>
        ReadJsonArtifact<T>(GetJobFolder(jobId), fileName + ".json");

    private void CacheResult(string outputFolder, BacktestResultResponse result) => resultCache[outputFolder] = result;

    /// <summary>
    /// A job whose store holds no result header was cut off while it ran: its store is removed
    /// (discarded tells whether that happened) and the job reads as having no result.
    /// </summary>
    private bool TryDiscardIncompleteResult(string databasePath, string jobId, out bool discarded)
    {
        discarded = false;
        long rows;
        // The connection is disposed at the end of this block, before File.Delete, so the file is
        // no longer held open when it is removed.
        using (var connection = SqliteSchemaChecker.OpenReadOnlyConnection(databasePath))
        using (var command = connection.CreateCommand())
        {
            // Checks that the result table exists before counting, because COUNT(*) on a store
            // that never got its schema would throw instead of giving zero.
            command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'result';";
            if (Convert.ToInt64(command.ExecuteScalar()) == 0)
                rows = 0;
            else
            {
                command.CommandText = ResultRowCountSql;
                rows = Convert.ToInt64(command.ExecuteScalar());
            }
        }
        // A header row means the result is whole; nothing is removed.
        if (rows != 0)
            return false;
        // If deletion fails the failure is logged and discarded stays false, but the method still
        // returns true so the job reads as having no result.
        try
        {
            File.Delete(databasePath);
            discarded = true;
        }
        catch (IOException error)
        {
            logger.LogWarning(error, "The incomplete result of job {JobId} could not be removed.", jobId);
        }
        return true;
    }

    private void RecordDiscardedResults(int count)
    {
        // A zero count neither changes the total nor logs.
        if (count == 0)
            return;
        // Interlocked.Add returns the new total, so each concurrent caller logs a consistent
        // running figure.
        var total = Interlocked.Add(ref discardedResultCount, count);
        logger.LogWarning("Discarded {Count} incomplete backtest results ({Total} since start).", count, total);
    }

    private static List<TradeDto> DecodeTrades(byte[] payload) => DelegateCache.KeySelectors.DeserializeTrades(payload);

    /// <summary>
    /// The rows of a segment file whose time lies in the range and that the filter keeps, in time
    /// and id order, one more than the limit at most so that a cut page can be told.
    /// </summary>
    private List<T> LoadRowsInRange<T>(
        string jobId,
        string file,
        DateTime fromUtc,
        DateTime toUtc,
        int limit,
        Func<byte[], List<T>> decode,
        Func<T, DateTime> timeSelector,
        Func<T, long> idSelector,
        Func<T, bool> filter)
    {
        var databasePath = GetResultDatabasePath(GetJobFolder(jobId));
        using var connection = SqliteSchemaChecker.OpenReadOnlyConnection(databasePath);
        using var command = connection.CreateCommand();
        command.CommandText = SegmentRangeSql;
        command.Parameters.AddWithValue("$file", file);
        command.Parameters.AddWithValue("$from", fromUtc.Ticks);
        command.Parameters.AddWithValue("$to", toUtc.Ticks);
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read())
            rows.AddRange(decode((byte[])reader[0]).Where(row => timeSelector(row) >= fromUtc && timeSelector(row) <= toUtc && filter(row)));
        // Sorting by time and then id gives a stable order across chunks. Taking limit + 1 lets
        // the caller see that more rows exist, e.g. a limit of 50 returns up to 51 rows. checked
        // makes a limit of int.MaxValue throw OverflowException instead of wrapping.
        return rows.OrderBy(timeSelector).ThenBy(idSelector).Take(checked(limit + 1)).ToList();
    }

    /// <summary>Each trade belongs to one of the entry's instruments and lies inside its run.</summary>
    private static void CheckTradesAgainstHistory(string jobId, BacktestHistoryEntry entry, List<TradeDto> trades)
    {
        // Instrument ids of the run, as an ordinal set.
        var instruments = entry.Instruments.Select(instrument => instrument.InstrumentId).ToHashSet(StringComparer.Ordinal);
        foreach (var trade in trades)
        {
            // A trade with no instrument id is treated as outside the run.
            if (trade.InstrumentId is null || !instruments.Contains(trade.InstrumentId))
                throw new InvalidDataException($"Result job '{jobId}' holds trade {trade.Id} of an instrument outside its run.");
            // Entry time must be UTC. A trade with no exit is allowed, but an exit before its
            // entry is not.
            if (trade.EntryTime.Kind != DateTimeKind.Utc || (trade.ExitTime is { } exit && exit < trade.EntryTime))
                throw new InvalidDataException($"Result job '{jobId}' holds trade {trade.Id} with invalid times.");
        }
    }

    /// <summary>A page of a segment file's rows, read from the chunks that overlap it.</summary>
    private static ArtifactPage<T> ReadArtifactPage<T>(string databasePath, string backtestId, string file, int offset, int count, Func<byte[], List<T>> decode)
    {
        using var connection = SqliteSchemaChecker.OpenReadOnlyConnection(databasePath);
        int total;
        using (var countCommand = connection.CreateCommand())
        {
            countCommand.CommandText = SegmentCountSql;
            countCommand.Parameters.AddWithValue("$file", file);
            // A file with no segment_file row, or a NULL count, gives a total of zero.
            total = countCommand.ExecuteScalar() is { } rows and not DBNull ? Convert.ToInt32(rows) : 0;
        }
        // The sum is taken in long so that offset + count cannot overflow, and end never passes
        // the total. Example: total 250, offset 200 and count 100 give end 250.
        var end = (int)Math.Min((long)total, (long)offset + count);
        // Capacity is capped at 4096 and floored at zero, which covers an offset past the total.
        var items = new List<T>(Math.Max(0, Math.Min(end - offset, 4096)));
        using var command = connection.CreateCommand();
        command.CommandText = SegmentPageSql;
        command.Parameters.AddWithValue("$file", file);
        command.Parameters.AddWithValue("$skip", offset);
        command.Parameters.AddWithValue("$end", end);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var start = reader.GetInt32(0);
            var chunk = decode((byte[])reader[1]);
            // The loop starts at offset - start inside a chunk that begins before the page and
            // stops at end. Example: for a chunk at 100 holding 100 rows, with offset 150 and end
            // 220, it adds indexes 50 to 99; for the next chunk at 200 it adds indexes 0 to 19.
            for (var index = Math.Max(0, offset - start); index < chunk.Count && start + index < end; index++)
                items.Add(chunk[index]);
        }
        // Any missing chunk leaves fewer rows than end - offset and is reported as a gap. An
        // offset past the total expects zero rows.
        if (items.Count != Math.Max(0, end - offset))
            throw new InvalidDataException($"Backtest result '{backtestId}' has a gap in its stored {file} rows.");
        return new ArtifactPage<T>(items, total);
    }

    internal sealed record TradesPage(List<TradeDto> Trades, int TotalCount);

    /// <summary>A page of a stored result's trades and their total; null when the job holds no result database.</summary>
    internal Task<TradesPage?> LoadTradesPageAsync(string jobId, int offset, int count)
    {
        var databasePath = GetResultDatabasePath(GetJobFolder(jobId));
        // The read runs synchronously on the calling thread, and the task only wraps the finished
        // value.
        if (!File.Exists(databasePath))
            return Task.FromResult<TradesPage?>(null);
        // The stored trades are read a page at a time, so only chunks overlapping the requested
        // rows are decompressed.
        var page = ReadArtifactPage<TradeDto>(databasePath, jobId, Resources.ProviderCatalog.TradesArtifact(), offset, count, DelegateCache.KeySelectors.DeserializeTrades);
        return Task.FromResult<TradesPage?>(new TradesPage(page.Items, page.TotalCount));
    }

    private ArtifactPage<T> ReadArtifactPage<T>(string outputFolder, string file, int offset, int count, Func<byte[], List<T>> decode) =>
        ReadArtifactPage(GetResultDatabasePath(Path.IsPathRooted(outputFolder) ? outputFolder : GetJobFolder(outputFolder)), outputFolder, file, offset, count, decode);

    /// <summary>The stored bars (or, by kind, signal bars) of a job (of one instrument and timeframe where given) inside the range.</summary>
    private IReadOnlyList<BarDto> ReadPersistedBars(string outputFolder, string backtestId, string instrumentId, string timeframe, DateTime? from, DateTime? to, string kind = "bars")
    {
        var databasePath = GetArtifactDatabasePath(outputFolder);
        if (!File.Exists(databasePath))
            return [];
        // The bars query has no time condition, so the range is applied to each bar after
        // decompression.
        var filter = new DateRangeFilter { From = from, To = to };
        using var connection = SqliteSchemaChecker.OpenReadOnlyConnection(databasePath);
        using var command = connection.CreateCommand();
        command.CommandText = StoredBarsSql;
        command.Parameters.AddWithValue("$kind", kind);
        // A null instrument or timeframe becomes the empty string, which the query treats as
        // matching every series.
        command.Parameters.AddWithValue("$instrument_id", instrumentId ?? string.Empty);
        command.Parameters.AddWithValue("$timeframe", timeframe ?? string.Empty);
        using var reader = command.ExecuteReader();
        var bars = new List<BarDto>();
        // A chunk that decompresses to null fails the read, unlike trade and order chunks, which
        // read as empty.
        while (reader.Read())
            bars.AddRange((SqliteSchemaChecker.DecompressJson<List<BarDto>>((byte[])reader[0]) ?? throw new InvalidDataException($"Backtest result '{backtestId}' has an empty bar chunk.")).Where(filter.Includes));
        return bars;
    }

    private PersistedBarPage ReadPersistedBarPage(string outputFolder, string backtestId, string instrumentId, string timeframe, int offset, int count)
    {
        // Reads every bar of the series and pages it in memory; the count is that of all the
        // series' bars, not of the page.
        var bars = ReadPersistedBars(outputFolder, backtestId, instrumentId, timeframe, null, null);
        return new PersistedBarPage(bars.Count, bars.Skip(offset).Take(count).ToList());
    }

    /// <summary>The stored indicator series of a timeframe, cut to the anchors' range.</summary>
    private IReadOnlyList<ChartIndicatorSeriesDto>? LoadStoredChartIndicators(string folderPath, string jobId, string timeframe, DateTime anchorStart, DateTime anchorEnd)
    {
        var databasePath = GetArtifactDatabasePath(folderPath);
        if (!File.Exists(databasePath))
            return null;
        using var connection = SqliteSchemaChecker.OpenReadOnlyConnection(databasePath);
        var series = new List<(string InstrumentId, string IndicatorId, WELVORO.Algorithms.PluginIndicatorSeriesMetadata Metadata)>();
        // The series rows are collected and their reader disposed before the chunk queries run on
        // the same connection.
        using (var command = connection.CreateCommand())
        {
            command.CommandText = IndicatorSeriesSql;
            command.Parameters.AddWithValue("$timeframe", timeframe);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                series.Add((reader.GetString(0), reader.GetString(1),
                    SqliteSchemaChecker.DecompressJson<WELVORO.Algorithms.PluginIndicatorSeriesMetadata>((byte[])reader[2])
                        ?? throw new InvalidDataException($"Backtest result '{jobId}' has an empty indicator metadata row.")));
        }
        var result = new List<ChartIndicatorSeriesDto>(series.Count);
        foreach (var (instrumentId, indicatorId, metadata) in series)
        {
            using var command = connection.CreateCommand();
            command.CommandText = IndicatorChunksSql;
            command.Parameters.AddWithValue("$instrument_id", instrumentId);
            command.Parameters.AddWithValue("$timeframe", timeframe);
            command.Parameters.AddWithValue("$indicator_id", indicatorId);
            command.Parameters.AddWithValue("$from", anchorStart.Ticks);
            command.Parameters.AddWithValue("$to", anchorEnd.Ticks);
            using var reader = command.ExecuteReader();
            var points = new List<ChartIndicatorPointDto>();
            while (reader.Read())
            {
                foreach (var sample in SqliteSchemaChecker.DecompressJson<List<PersistedIndicatorSample>>((byte[])reader[0]) ?? [])
                {
                    // Samples without a value are skipped, and both anchor bounds are inclusive,
                    // since a selected chunk may reach past them.
                    if (sample.Value is { } value && sample.Timestamp >= anchorStart && sample.Timestamp <= anchorEnd)
                        points.Add(new ChartIndicatorPointDto { Timestamp = sample.Timestamp, Value = value, DisplayOccurrence = sample.DisplayOccurrence });
                }
            }
            result.Add(new ChartIndicatorSeriesDto
            {
                Label = metadata.ValueLabel ?? indicatorId,
                FullInstrumentIdentifier = instrumentId,
                Timeframe = timeframe,
                IndicatorId = indicatorId,
                Points = points,
            });
        }
        return result;
    }

    /// <summary>A header without indicators gets an empty list, so readers tell "none stored" from "not read".</summary>
    private static void MaterializeChartIndicatorsFromManifest(BacktestResultResponse result)
    {
        // An empty array serializes to the JSON element [], which marks "none stored" as opposed
        // to null.
        if (result.ChartIndicators is null)
            result.ChartIndicators = JsonSerializer.SerializeToElement(Array.Empty<ChartIndicatorSeriesDto>());
    }

    /// <summary>The header carries no page data: the bars, chart drawings and indicators are read by page.</summary>
    private static void StripOutOfViewportWorkspaceData(BacktestResultResponse result)
    {
        // All three page-read fields are cleared, so a header never carries data that is served by
        // page.
        result.Bars = null;
        result.ChartDrawings = null;
        result.ChartIndicators = null;
    }
    /// <summary>The times of a stored series: each in UTC, its bounds in ticks.</summary>
    private sealed class SequenceProbe<T>
    {
        /// <summary>
        /// Must be set before use. A single timestamp serves as both the minimum and the maximum
        /// key of an item.
        /// </summary>
        public Func<T, DateTime> TimeSelector = null!;

        internal bool IsInvalid(T item) => TimeSelector(item).Kind != DateTimeKind.Utc;

        internal long MinKey(T item) => TimeSelector(item).Ticks;

        internal long MaxKey(T item) => TimeSelector(item).Ticks;
    }

    private static bool AreEquivalent<T>(List<T> left, List<T> right) => SchemaEquals(left, right);

    /// <summary>The stored header is the result the caller expects, field by field, its ledger aside.</summary>
    private static void VerifyResultMatches(BacktestResultResponse stored, BacktestResultResponse expected)
    {
        // Both headers are compared after WithOrdersAndTrades gives each of them empty order and
        // trade lists, so the ledger, checked in VerifyStoredLedger, takes no part here.
        if (!SchemaEquals(WithOrdersAndTrades(stored, [], []), WithOrdersAndTrades(expected, [], [])))
            throw new InvalidDataException("Backtest result '" + stored.Id + "' does not match the result it was stored from.");
    }

    /// <summary>
    /// The stored trades and orders: every row in UTC, as many as expected, and the same rows as
    /// the expected result where one is given.
    /// </summary>
    private static void VerifyStoredLedger(SqliteConnection connection, string jobId, BacktestResultResponse? expectedResult, int? expectedTradeCount, int? expectedOrderCount)
    {
        // Each segment file is read whole, in chunk order.
        var trades = ReadSegmentRows(connection, Resources.ProviderCatalog.gn(), DelegateCache.KeySelectors.DeserializeTrades);
        var orders = ReadSegmentRows(connection, Resources.ProviderCatalog.aAk(), DelegateCache.KeySelectors.DeserializeOrders);
        // An explicit expected count wins over the count of the expected result's list; with
        // neither given, no count is checked. Example: a null expectedTradeCount with an expected
        // result of 3 trades requires 3 stored trades.
        if ((expectedTradeCount ?? expectedResult?.Trades.Count) is { } tradeCount && trades.Count != tradeCount
            || (expectedOrderCount ?? expectedResult?.Orders.Count) is { } orderCount && orders.Count != orderCount)
            throw new InvalidDataException("Backtest result '" + jobId + "' stores another number of trades or orders than its run.");
        // Guarded because Min and Max throw on an empty list; the time bounds are passed in ticks.
        if (trades.Count != 0)
            AssertSameItems(jobId, "trades", trades, expectedResult?.Trades, static trade => trade.EntryTime, trades.Min(static trade => trade.EntryTime.Ticks), trades.Max(static trade => trade.EntryTime.Ticks));
        if (orders.Count != 0)
            AssertSameItems(jobId, "orders", orders, expectedResult?.Orders, static order => order.SubmittedTime, orders.Min(static order => order.SubmittedTime.Ticks), orders.Max(static order => order.SubmittedTime.Ticks));
    }

    private static List<T> ReadSegmentRows<T>(SqliteConnection connection, string file, Func<byte[], List<T>> decode)
    {
        using var command = connection.CreateCommand();
        // Ordering by idx restores the rows' stored order across chunks.
        command.CommandText = "SELECT data FROM segment WHERE file = $file ORDER BY idx;";
        command.Parameters.AddWithValue("$file", file);
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read())
            rows.AddRange(decode((byte[])reader[0]));
        return rows;
    }

    /// <summary>The run's own rows: the store's record row, when it has one, is whole.</summary>
    private static void VerifyRunRows(SqliteConnection connection, string jobId) => VerifyDatabaseRows(connection);

    /// <summary>A stored payload is a JSON object.</summary>
    private static void ValidateStoredPayload(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            // The InvalidDataException thrown here is not a JsonException, so it leaves the catch
            // below unchanged.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("A stored run payload is not a JSON object.");
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("A stored run payload is not valid JSON.", error);
        }
    }
}

/// <summary>A history entry's small equity line: at most a fixed number of evenly spaced points, the last included.</summary>
internal static class BacktestHistorySparkline
{
    internal static List<decimal>? Build(IReadOnlyList<EquityPointDto>? curve, int points = 64)
    {
        // A null or empty curve gives null rather than an empty list.
        if (curve is null || curve.Count == 0)
            return null;
        // A curve no longer than the point budget is returned whole.
        if (curve.Count <= points)
            return curve.Select(point => point.Equity).ToList();
        // The step spreads indexes from the first point to the last. Example: 129 points with a
        // budget of 64 give a step of 128/63, about 2.03; index 63 rounds to 128, the last point.
        var step = (curve.Count - 1) / (double)(points - 1);
        return Enumerable.Range(0, points).Select(index => curve[(int)Math.Round(index * step)].Equity).ToList();
    }
}
