/*
 * Holds the working state of the backtest bar artifact writer. Bar series and indicator streams
 * each keep pending rows in an in-memory buffer, write them to SQLite as compressed JSON chunks
 * with rising chunk indexes, and count what they have committed. Registering an instrument creates
 * its bar series and opens one indicator stream per applicable indicator, inside the caller's
 * transaction; indicators that fail to start are collected and saved as one named artifact value.
 * Readers of a running backtest take the lock and copy the pending buffer so they can join it with
 * the committed rows.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using Microsoft.Data.Sqlite;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

/// <summary>One stored indicator sample: its display bar's time and occurrence, its value and extra values.</summary>
public sealed record PersistedIndicatorSample
{
    public DateTime Timestamp { get; init; }
    /// <summary>
    /// Set from the occurrence passed to ToPersistedSample. It separates samples that share a
    /// Timestamp, as every brick of one Renko group does once ProcessCompletedRenkoGroup restamps
    /// them with the previous group's time.
    /// </summary>
    public int DisplayOccurrence { get; init; }
    public decimal? Value { get; init; }
    /// <summary>
    /// Keys ignore case. ToPersistedSample copies the stream's extra values into a new dictionary
    /// with this comparer, so two keys that differ only by case make that copy throw
    /// ArgumentException.
    /// </summary>
    public Dictionary<string, decimal> ExtraValues { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>The bars of a series that a running writer holds: how many are committed, and the pending ones.</summary>
internal sealed record ArtifactBarSnapshot(int CommittedCount, IReadOnlyList<BarDto> Bars);

/// <summary>
/// The writer's state: one entry an instrument, its bar series and indicator streams with their
/// pending chunk buffers, and the plain SQL of the rows it adds beside the given statements.
/// </summary>
public sealed partial class BacktestBarArtifactWriter
{
    /// <summary>
    /// One metadata row is written per instrument, timeframe and indicator when the stream opens;
    /// the metadata goes in as a compressed JSON blob.
    /// </summary>
    private const string IndicatorSeriesInsertSql =
        "INSERT INTO indicator_series (instrument_id, timeframe, indicator_id, metadata) VALUES ($instrument_id, $timeframe, $indicator_id, $metadata);";
    /// <summary>
    /// The whole unavailable list is stored in one artifact_values row. Each write replaces the
    /// row, so the in-memory list must hold every entry collected so far.
    /// </summary>
    private const string UnavailableIndicatorsUpsertSql =
        "INSERT INTO artifact_values (name, value) VALUES ($name, $value) ON CONFLICT(name) DO UPDATE SET value = excluded.value;";
    /// <summary>
    /// Ordering by chunk_index returns the chunks in the order they were written, so the
    /// decompressed bars come back in sequence.
    /// </summary>
    private const string StoredBarsSelectSql =
        "SELECT payload FROM bars WHERE kind = $kind AND instrument_id = $instrument_id AND timeframe = $timeframe ORDER BY chunk_index;";
    private const string UnavailableIndicatorsName = "unavailable_indicators";

    /// <summary>
    /// Value equality makes this record struct usable as a dictionary key; its strings compare
    /// ordinally.
    /// </summary>
    internal readonly record struct IndicatorKey(string InstrumentId, string Timeframe, string IndicatorId);

    /// <summary>
    /// Kind holds the table name, so one instrument and timeframe can have both a bars series and a
    /// signal-bars series.
    /// </summary>
    internal readonly record struct BarSeriesKey(string Kind, string InstrumentId, string Timeframe);

    /// <summary>
    /// Buffer holds bars not yet written, and NextChunkIndex is the index the next chunk will take.
    /// CommittedCount plus Buffer.Count is the full series length; the snapshot relies on this.
    /// </summary>
    internal sealed class BarSeriesState(BarSeriesKey identity)
    {
        public BarSeriesKey Identity { get; } = identity;
        public List<BarDto> Buffer { get; set; } = new(MaxChunkSize);
        public int NextChunkIndex { get; set; }
        public int CommittedCount { get; set; }
    }

    /// <summary>
    /// FullHistoryFactory exists only for indicators that need warm-up bars, and it builds a fresh
    /// stream from the same plug-in. FailureReason keeps only the first failure.
    /// </summary>
    internal sealed class IndicatorStreamState(
        IndicatorKey identity,
        IChartIndicatorStream stream,
        PluginIndicatorSeriesMetadata metadata,
        Func<IChartIndicatorStream>? fullHistoryFactory)
    {
        public IndicatorKey Identity { get; } = identity;
        public IChartIndicatorStream Stream { get; } = stream;
        public PluginIndicatorSeriesMetadata Metadata { get; } = metadata;
        public Func<IChartIndicatorStream>? FullHistoryFactory { get; } = fullHistoryFactory;
        public List<PersistedIndicatorSample> Buffer { get; set; } = new(MaxChunkSize);
        public int NextChunkIndex { get; set; }
        public int CommittedCount { get; set; }
        public DateTime? LastTimestamp { get; set; }
        public string? FailureReason { get; set; }
    }

    /// <summary>
    /// Per-instrument state. Renko bricks wait in PendingRenkoBricks until their group closes, and
    /// LastRenkoBar keeps the last brick processed.
    /// </summary>
    internal sealed class InstrumentState(string instrumentId, string symbol, Timeframe timeframe)
    {
        public string InstrumentId { get; } = instrumentId;
        public string Symbol { get; } = symbol;
        public Timeframe Timeframe { get; } = timeframe;
        public List<IndicatorStreamState> IndicatorStreams { get; } = [];
        public List<IndicatorStreamState> FailedFullHistoryStreams { get; } = [];
        public HeikinAshiBarBuilder HeikinAshiBuilder { get; } = new();
        public List<BarDto> PendingRenkoBricks { get; } = [];
        /// <summary>
        /// Used only for Renko, where EnumerateDisplayBars passes it to the projector; other chart
        /// types pass null instead.
        /// </summary>
        public decimal? LatestMarketClose { get; set; }
        public DateTime? CurrentRenkoGroupTimestamp { get; set; }
        public DateTime? PreviousRenkoGroupTimestamp { get; set; }
        public BarDto? LastRenkoBar { get; set; }
        public DateTime? LastDisplayTimestamp { get; set; }
        public int DisplayOccurrence { get; set; }
    }

    /// <summary>The SHA-256 (lower-case hex) of the chart settings and indicators the request's parameters give.</summary>
    internal static string ComputeChartConfigurationSha256(BacktestRequest request)
    {
        // A null parameter set hashes the same as an empty one.
        var parameters = request.Parameters ?? new Dictionary<string, object>();
        var settings = PriceChartProjector.FromParameters(parameters);
        // Each value is turned into JSON text and the keys are sorted ordinally, so the hash does
        // not depend on insertion order. For example, {b: 1, a: "x"} and {a: "x", b: 1} give the
        // same canonical text. Default serializer options are used, so changing the anonymous
        // type's property names changes every hash.
        var canonical = JsonSerializer.Serialize(new
        {
            ChartType = settings.ChartType.ToString(),
            settings.RenkoBrickSize,
            Parameters = new SortedDictionary<string, string>(
                parameters.ToDictionary(pair => pair.Key, pair => JsonSerializer.Serialize(pair.Value), StringComparer.Ordinal),
                StringComparer.Ordinal),
        });
        // The 32-byte digest becomes 64 lower-case hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    /// <summary>The bars of one series that a read may join to the stored rows: the committed count and the pending buffer.</summary>
    internal ArtifactBarSnapshot Snapshot(string backtestId, string instrumentId, string timeframe)
    {
        // Under _sync, the committed count and the buffer copy are read together. ToList copies
        // the buffer, so later appends to it do not reach the caller.
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A writer answers only for its own job; any other id throws ArgumentException.
            if (!string.Equals(backtestId, _jobId, StringComparison.Ordinal))
                throw new ArgumentException("The writer belongs to another backtest.", nameof(backtestId));
            // A series that was never registered returns zero committed bars and an empty buffer
            // rather than an error. Only the plain bars kind is looked up.
            return _barStates.TryGetValue(new BarSeriesKey(BarsTableName, instrumentId, timeframe), out var state)
                ? new ArtifactBarSnapshot(state.CommittedCount, state.Buffer.ToList())
                : new ArtifactBarSnapshot(0, []);
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Opens a stream for each visible indicator of the instrument (an indicator without an
    /// instrument id applies to every instrument) and stores its metadata row; an indicator whose
    /// plug-in cannot be resolved or started is listed as unavailable.
    /// </summary>
    private void RegisterInstrumentIndicators(BacktestInstrumentRequest instrument, InstrumentState state, SqliteTransaction transaction)
    {
        var timeframe = state.Timeframe.ToString();
        // Registration replaces any earlier state for the same key. Renko charts also get a
        // signal-bars series, because EnumerateDisplayBars builds the Renko display from the
        // stored bricks.
        _barStates[new BarSeriesKey(BarsTableName, state.InstrumentId, timeframe)] = new BarSeriesState(new BarSeriesKey(BarsTableName, state.InstrumentId, timeframe));
        if (_chartSettings.IsRenko)
            _barStates[new BarSeriesKey(SignalBarsTableName, state.InstrumentId, timeframe)] = new BarSeriesState(new BarSeriesKey(SignalBarsTableName, state.InstrumentId, timeframe));
        // One calendar adapter per instrument, shared by all its streams, including full-history
        // streams that the factory builds later.
        var calendar = new SessionCalendarAdapter(_resolveCalendar(instrument));
        // A definition with no instrument id applies to every instrument; otherwise the ids must
        // match exactly.
        foreach (var definition in _indicators.Where(indicator => indicator.InstrumentId is null || indicator.InstrumentId == state.InstrumentId))
        {
            IndicatorStreamState stream;
            try
            {
                var plugin = _resolvePlugin(definition);
                // The factory captures the plug-in, the definition and the calendar, so a new
                // stream can be built from the start of history when warm-up is needed.
                Func<IChartIndicatorStream>? fullHistory = plugin.GetRequiredWarmupBars(definition) > 0
                    ? () => plugin.CreateStream(definition, calendar)
                    : null;
                var created = plugin.CreateStream(definition, calendar);
                stream = new IndicatorStreamState(new IndicatorKey(state.InstrumentId, timeframe, definition.Id), created, created.Metadata, fullHistory);
            }
            catch (Exception exception) when (ChartIndicatorSeriesBuilder.IsRecoverable(exception))
            {
                AddUnavailableIndicator(state.InstrumentId, definition.Id, ChartIndicatorSeriesBuilder.DescribeFailure(exception));
                continue;
            }
            // The metadata row is inserted in the caller's transaction before the stream is kept.
            // If the insert throws, the stream is added to neither collection.
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = IndicatorSeriesInsertSql;
            command.Parameters.AddWithValue("$instrument_id", state.InstrumentId);
            command.Parameters.AddWithValue("$timeframe", timeframe);
            command.Parameters.AddWithValue("$indicator_id", definition.Id);
            command.Parameters.Add(SqliteSchemaChecker.BlobParameter("$metadata", SqliteSchemaChecker.CompressJson(stream.Metadata)));
            command.ExecuteNonQuery();
            state.IndicatorStreams.Add(stream);
            // The stream is kept twice: in its instrument's list for per-instrument processing,
            // and by key in the writer-wide map.
            _indicatorStates.Add(stream.Identity, stream);
        }
    }

    /// <summary>
    /// A null reason falls back to UnavailableIndicatorCode. Entries only collect in memory until
    /// WriteUnavailableIndicators stores the whole list.
    /// </summary>
    private void AddUnavailableIndicator(string instrumentId, string indicatorId, string? reason) =>
        _unavailableIndicators.Add(new UnavailableChartIndicatorDto
        {
            InstrumentId = instrumentId,
            IndicatorId = indicatorId,
            Reason = reason ?? UnavailableIndicatorCode,
        });

    /// <summary>
    /// Accepts a null transaction, in which case the upsert runs as its own statement. The full
    /// list is compressed into one blob under the fixed name.
    /// </summary>
    private void WriteUnavailableIndicators(SqliteTransaction? transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = UnavailableIndicatorsUpsertSql;
        command.Parameters.AddWithValue("$name", UnavailableIndicatorsName);
        command.Parameters.Add(SqliteSchemaChecker.BlobParameter("$value", SqliteSchemaChecker.CompressJson(_unavailableIndicators)));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Wraps the upsert in a transaction of its own, for callers that are not holding one.
    /// </summary>
    private void PersistUnavailableIndicators()
    {
        using var transaction = _connection.BeginTransaction();
        WriteUnavailableIndicators(transaction);
        transaction.Commit();
    }

    /// <summary>
    /// The ??= keeps the first failure, so later errors on the same stream do not overwrite it. The
    /// text ends with the bar time in round-trip (O) format.
    /// </summary>
    private void MarkIndicatorFailed(IndicatorStreamState state, DateTime timestamp, Exception exception) =>
        state.FailureReason ??= $"{ChartIndicatorSeriesBuilder.DescribeFailure(exception)} (at {timestamp:O})";

    private static PluginIndicatorBar ToIndicatorBar(Bar bar) => PluginIndicatorBar.FromBar(bar);

    /// <summary>The plug-in's view of a stored or display bar, at another time where one is given.</summary>
    internal static PluginIndicatorBar ToIndicatorBar(BarDto bar, DateTime? timestamp) => new()
    {
        Timestamp = timestamp ?? bar.Timestamp,
        Open = bar.Open,
        High = bar.High,
        Low = bar.Low,
        Close = bar.Close,
        Volume = bar.Volume,
        VolumeScale = bar.VolumeScale,
        VolumeKind = (PluginIndicatorVolumeKind)bar.VolumeKind,
        SourceTickCount = bar.SourceTickCount,
    };

    /// <summary>A closed Renko group: its bricks are shown at the previous group's time.</summary>
    private void ProcessCompletedRenkoGroup(InstrumentState state, DateTime current, DateTime previous)
    {
        // The loop runs over a copy, so the pending list can be cleared first and is not
        // enumerated while it may change.
        var bricks = state.PendingRenkoBricks.ToList();
        state.PendingRenkoBricks.Clear();
        foreach (var brick in bricks)
        {
            ProcessDisplayBar(state, ToIndicatorBar(brick, previous));
            // After the loop, LastRenkoBar is the group's final brick. For example, bricks b1, b2
            // and b3 all go out stamped with the previous group's time, and LastRenkoBar ends as
            // b3.
            state.LastRenkoBar = brick;
        }
    }

    /// <summary>The stream's value at a display bar, or null when it gives none.</summary>
    private static PersistedIndicatorSample? ToPersistedSample(IndicatorStreamState state, PluginIndicatorBar bar, int occurrence)
    {
        // Each call moves the stream forward by one display bar, whether or not a sample is kept.
        var sample = state.Stream.OnDisplayBar(bar);
        // A sample with neither a value nor any extra values is dropped.
        if (sample is null || (sample.Value is null && sample.ExtraValues.Count == 0))
            return null;
        return new PersistedIndicatorSample
        {
            Timestamp = bar.Timestamp,
            DisplayOccurrence = occurrence,
            Value = sample.Value,
            ExtraValues = new Dictionary<string, decimal>(sample.ExtraValues, StringComparer.OrdinalIgnoreCase),
        };
    }

    /// <summary>The committed bars of one kind of the instrument's series, in chunk order.</summary>
    private IEnumerable<BarDto> ReadStoredBars(InstrumentState state, string kind)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = StoredBarsSelectSql;
        command.Parameters.AddWithValue("$kind", kind);
        command.Parameters.AddWithValue("$instrument_id", state.InstrumentId);
        command.Parameters.AddWithValue("$timeframe", state.Timeframe.ToString());
        // Only chunks already written are read; bars still waiting in a buffer are not included.
        using var reader = command.ExecuteReader();
        var bars = new List<BarDto>();
        while (reader.Read())
            bars.AddRange(SqliteSchemaChecker.DecompressJson<List<BarDto>>((byte[])reader[0]) ?? []);
        return bars;
    }

    /// <summary>The display bars the chart draws from the stored bars (Renko from its stored bricks).</summary>
    private IEnumerable<PluginIndicatorBar> EnumerateDisplayBars(InstrumentState state)
    {
        // Renko reads its stored bricks from the signal-bars series and passes the latest market
        // close to the projector. Other chart types read the plain bars and pass null.
        var stored = ReadStoredBars(state, _chartSettings.IsRenko ? SignalBarsTableName : BarsTableName);
        return PriceChartProjector.ProjectStoredSignalBars(stored, _chartSettings, _chartSettings.IsRenko ? state.LatestMarketClose : null)
            .Select(bar => ToIndicatorBar(bar, null));
    }

    private void FlushIndicatorBuffer(IndicatorStreamState state, SqliteTransaction transaction)
    {
        // An empty buffer writes nothing and leaves the chunk index unchanged.
        if (state.Buffer.Count == 0)
            return;
        // The index and count move only after WriteChunk returns, so a failed write leaves them as
        // they were. For example, 500 committed with 250 buffered becomes 750 committed and the
        // next index. The checked addition throws OverflowException rather than wrapping.
        WriteChunk(state, CreateSignalChunkBlob(state), transaction);
        state.NextChunkIndex++;
        state.CommittedCount = checked(state.CommittedCount + state.Buffer.Count);
        // A new list is assigned instead of clearing the old one, so a list handed out earlier
        // keeps its contents.
        state.Buffer = new List<PersistedIndicatorSample>(MaxChunkSize);
    }

    /// <summary>
    /// Bar chunks and indicator chunks use the same compressed JSON form.
    /// </summary>
    private static byte[] CreateChunkBlob(BarSeriesState state) => SqliteSchemaChecker.CompressJson(state.Buffer);

    private static byte[] CreateSignalChunkBlob(IndicatorStreamState state) => SqliteSchemaChecker.CompressJson(state.Buffer);

    /// <summary>The host's session calendar as the plug-in's indicator calendar.</summary>
    internal sealed class SessionCalendarAdapter(IChartSessionCalendar calendar) : IPluginIndicatorSessionCalendar
    {
        /// <summary>
        /// The session key is the daily bar's open time in UTC, and the session end is its
        /// completion time.
        /// </summary>
        public DateTime GetSessionKeyUtc(DateTime timestampUtc) => calendar.GetDailyBarOpenUtc(timestampUtc);

        public DateTime GetSessionEndUtc(DateTime timestampUtc) => calendar.GetDailyBarCompletionUtc(timestampUtc);
    }
}
