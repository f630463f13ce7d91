/*
 * Turns a backtest's bars into chunked bar and indicator sample series and writes them to a
 * per-job SQLite result database through one connection, with all public work serialised on a
 * single lock. CaptureInstrument registers each instrument and its indicators in one transaction.
 * The processing methods then feed completed source bars to indicator streams, derive display bars
 * (candlestick, Heikin Ashi or Renko groups) and buffer samples, writing full buffers as numbered
 * chunks. FinalizeCapture must be called once at the end: it closes open Renko groups, writes
 * partial buffers, rebuilds full-history indicators from stored bars and stamps completion.
 * Indicators that fail are kept in a persisted unavailable list.
 */
using System.Data.Common;
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Core.Models;
using Microsoft.Data.Sqlite;
using WalkForwardAudit;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services;

public sealed partial class BacktestBarArtifactWriter : IDisposable
{
    /// <summary>
    /// Number of samples per written chunk. It is also the most a stream buffer may hold between
    /// flushes.
    /// </summary>
    internal const int MaxChunkSize = 2048;
    internal const int MaxCommitAttempts = 2;
    internal const string ResultDatabaseFileName = "result.sqlite";
    internal const string UnavailableIndicatorCode = "chart_indicator_unavailable";
    private const string BarsTableName = "bars";
    private const string SignalBarsTableName = "signal_bars";
    private readonly object _sync = new();
    private readonly Dictionary<IndicatorKey, IndicatorStreamState> _indicatorStates = [];
    private readonly Dictionary<BarSeriesKey, BarSeriesState> _barStates = [];
    private readonly List<UnavailableChartIndicatorDto> _unavailableIndicators = [];
    private readonly string _jobId;
    private readonly SqliteConnection _connection;
    private readonly Dictionary<Symbol, InstrumentState> _instruments;
    private readonly PriceChartSettings _chartSettings;
    private readonly IReadOnlyList<ChartIndicatorDefinition> _indicators;
    private readonly HashSet<string> _instrumentIds;
    private readonly Func<ChartIndicatorDefinition, IChartIndicatorPlugin> _resolvePlugin;
    private readonly Func<BacktestInstrumentRequest, IChartSessionCalendar> _resolveCalendar;
    private readonly Action<BacktestBarArtifactWriter> _onDisposed;
    /// <summary>
    /// Set only after the completion stamp commits, so a second FinalizeCapture call throws.
    /// </summary>
    private bool _finalized;
    private bool _disposed;

    /// <summary>
    /// Keeps only visible indicators, and treats a null list as empty.
    /// </summary>
    private BacktestBarArtifactWriter(
        string jobId,
        SqliteConnection connection,
        Dictionary<Symbol, InstrumentState> instruments,
        PriceChartSettings chartSettings,
        IReadOnlyList<ChartIndicatorDefinition> indicators,
        Func<ChartIndicatorDefinition, IChartIndicatorPlugin> resolvePlugin,
        Func<BacktestInstrumentRequest, IChartSessionCalendar> resolveCalendar,
        Action<BacktestBarArtifactWriter> onDisposed)
    {
        _jobId = jobId;
        _connection = connection;
        _instruments = instruments;
        _chartSettings = chartSettings;
        _indicators = indicators?.Where(indicator => indicator.Visible).ToArray() ?? [];
        // Holds instrument ids (ordinal comparison) that appear on more than one visible
        // indicator.
        _instrumentIds = _indicators
            .GroupBy(indicator => indicator.InstrumentId, StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.Ordinal);
        _resolvePlugin = resolvePlugin;
        _resolveCalendar = resolveCalendar;
        _onDisposed = onDisposed;
    }

    /// <summary>
    /// Registers one instrument in a single transaction. If the configuration-digest command does
    /// not affect exactly one row, it throws before any in-memory state changes, and the
    /// uncommitted transaction is discarded.
    /// </summary>
    internal void CaptureInstrument(BacktestRequest request, BacktestInstrumentRequest instrument, Symbol symbol)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            var definition = new InstrumentState(instrument.Id, instrument.Symbol, Timeframe.Parse(instrument.DataResolution));
            // SHA-256 digest of the request's chart configuration, bound as the command's only
            // parameter.
            var digest = ComputeChartConfigurationSha256(request);

            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = Messages.dG();
            command.Parameters.AddWithValue(Messages.dg(), digest);
            if (command.ExecuteNonQuery() != 1)
            {
                throw new InvalidOperationException(Messages.dH());
            }

            // Dictionary.Add throws on a symbol that is already captured. This happens before the
            // try, so nothing needs undoing.
            _instruments.Add(symbol, definition);
            // Marks where this call's unavailable entries begin, so a failure can trim back to
            // exactly this point.
            var unavailableCountBefore = _unavailableIndicators.Count;
            try
            {
                RegisterInstrumentIndicators(instrument, definition, transaction);
                if (_unavailableIndicators.Count > unavailableCountBefore)
                {
                    // The unavailable list is rewritten only when this instrument added entries,
                    // inside the same transaction as the registration.
                    WriteUnavailableIndicators(transaction);
                }
                transaction.Commit();
            }
            catch
            {
                // Undoes the in-memory registration so it matches the rolled-back database: the
                // instrument, its stream lookups and any unavailable entries it added.
                _instruments.Remove(symbol);
                foreach (var state in definition.IndicatorStreams)
                {
                    _indicatorStates.Remove(state.Identity);
                }
                _unavailableIndicators.RemoveRange(unavailableCountBefore, _unavailableIndicators.Count - unavailableCountBefore);
                throw;
            }
        }
    }

    /// <summary>
    /// Order matters here. Renko groups are closed first so their final display bar reaches the
    /// buffers. Every non-empty buffer is then written, so full-history rebuilds can read the
    /// complete stored bar history. Only after that is the completion timestamp (UTC ticks)
    /// written, and it must affect exactly one row.
    /// </summary>
    public void FinalizeCapture()
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            if (_finalized)
            {
                throw new InvalidOperationException(Messages.dI() + _jobId + Messages.di());
            }
            CompleteStreamingWarmups();
            FlushBars(completeOnly: false);
            RetryFullHistoryIndicators();

            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = Messages.dJ();
            command.Parameters.AddWithValue(Messages.dj(), DateTime.UtcNow.Ticks);

            if (command.ExecuteNonQuery() != 1)
            {
                throw new InvalidDataException(Messages.dI() + _jobId + Messages.dK());
            }
            transaction.Commit();
            _finalized = true;
        }
    }

    /// <summary>
    /// Safe to call more than once. Only the first call disposes the connection and runs the
    /// callback.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _connection.Dispose();
        }

        // The callback runs outside the lock, once per writer.
        _onDisposed(this);
    }

    /// <summary>
    /// Moves every stream with a FailureReason out of live processing. Iterating a snapshot list
    /// lets the loop remove entries from IndicatorStreams.
    /// </summary>
    private void RetireFailedIndicators(InstrumentState state)
    {
        var failedStreams = state.IndicatorStreams.Where(stream => stream.FailureReason is not null).ToList();
        if (failedStreams.Count == 0)
        {
            return;
        }

        foreach (var failedStream in failedStreams)
        {
            // Streams that can be rebuilt from stored history are parked for
            // RetryFullHistoryIndicators at finalisation.
            if (failedStream.FullHistoryFactory is not null)
            {
                state.FailedFullHistoryStreams.Add(failedStream);
            }
            state.IndicatorStreams.Remove(failedStream);
            // Removing the lookup entry takes the stream out of FlushBars, so its buffered samples
            // are never written.
            _indicatorStates.Remove(failedStream.Identity);
            AddUnavailableIndicator(failedStream.Identity.InstrumentId, failedStream.Identity.IndicatorId, failedStream.FailureReason);
        }

        // Rewrites the persisted unavailable list once per call, and only when at least one stream
        // failed.
        PersistUnavailableIndicators();
    }

    /// <summary>
    /// Reads the persisted unavailable list. It returns an empty list when the file, the table or
    /// the stored blob is missing, and throws when the blob decodes to null.
    /// </summary>
    internal static IReadOnlyList<UnavailableChartIndicatorDto> LoadUnavailableIndicators(
        string artifactPath,
        string? instrumentId)
    {
        if (!File.Exists(artifactPath)) return Array.Empty<UnavailableChartIndicatorDto>();
        using var connection = SqliteSchemaChecker.OpenReadOnlyDatabase(artifactPath);
        using var tableCommand = connection.CreateCommand();
        tableCommand.CommandText = Messages.dY();
        if (tableCommand.ExecuteScalar() is null) return Array.Empty<UnavailableChartIndicatorDto>();
        using var command = connection.CreateCommand();
        command.CommandText = Messages.dy();
        command.Parameters.AddWithValue(Messages.dv(), Messages.dW());
        var json = command.ExecuteScalar() as byte[];
        if (json is null) return Array.Empty<UnavailableChartIndicatorDto>();
        var unavailable = SqliteSchemaChecker.DecompressJson<List<UnavailableChartIndicatorDto>>(json)
            ?? throw new InvalidDataException(Messages.dZ());
        // A null instrumentId returns every entry. Otherwise entries are filtered by exact string
        // match.
        return instrumentId is null ? unavailable : unavailable.Where(item => item.InstrumentId == instrumentId).ToList();
    }

    /// <summary>
    /// Feeds one completed source bar to every live indicator stream. It then derives at most one
    /// display bar from it.
    /// </summary>
    private void ProcessCompletedBar(InstrumentState state, Bar bar)
    {
        // Remembered so CompleteStreamingWarmups can price the last Renko brick.
        state.LatestMarketClose = bar.Close;
        var signalBar = ToIndicatorBar(bar);
        foreach (var indicatorState in state.IndicatorStreams)
        {
            try
            {
                indicatorState.Stream.OnSourceBar(signalBar);
            }
            catch (Exception exception) when (ChartIndicatorSeriesBuilder.IsRecoverable(exception))
            {
                MarkIndicatorFailed(indicatorState, bar.Timestamp, exception);
            }
        }

        RetireFailedIndicators(state);

        // For candlesticks the display bar is the source bar itself.
        if (_chartSettings.ChartType == PriceChartType.Candlestick)
        {
            ProcessDisplayBar(state, signalBar);
            return;
        }

        // For chart types other than candlestick and Heikin Ashi, no display bar is produced here.
        if (!_chartSettings.IsHeikinAshi)
        {
            return;
        }

        var heikinAshiBar = state.HeikinAshiBuilder.AddSourceBar(bar);
        ProcessDisplayBar(state, ToIndicatorBar(heikinAshiBar));
    }

    /// <summary>
    /// Groups Renko input by timestamp. A group is processed only when a strictly later timestamp
    /// arrives, and timestamps going backwards throw. Example: t1, t1, t2. The first t1 opens the
    /// group, the second returns early, and t2 processes group t1 with previous t1 (the first group
    /// is its own previous). It then sets previous to t1 and current to t2.
    /// </summary>
    private void UpdateTimestampGroup(InstrumentState state, DateTime timestamp)
    {
        if (state.CurrentRenkoGroupTimestamp is null)
        {
            state.CurrentRenkoGroupTimestamp = timestamp;
            return;
        }
        if (timestamp < state.CurrentRenkoGroupTimestamp.Value)
        {
            throw new InvalidDataException(Messages.dI() + _jobId + Messages.dz());
        }
        if (state.CurrentRenkoGroupTimestamp.Value == timestamp)
        {
            return;
        }

        var current = state.CurrentRenkoGroupTimestamp.Value;
        var previous = state.PreviousRenkoGroupTimestamp ?? current;
        ProcessCompletedRenkoGroup(state, current, previous);
        state.PreviousRenkoGroupTimestamp = current;
        state.CurrentRenkoGroupTimestamp = timestamp;
    }

    /// <summary>
    /// Runs only for Renko charts. The last open group of each instrument is never closed by
    /// UpdateTimestampGroup, so it is processed here.
    /// </summary>
    private void CompleteStreamingWarmups()
    {
        if (!_chartSettings.IsRenko)
        {
            return;
        }

        foreach (var state in _instruments.Values)
        {
            if (state.CurrentRenkoGroupTimestamp is null)
            {
                continue;
            }

            var current = state.CurrentRenkoGroupTimestamp.Value;
            var previous = state.PreviousRenkoGroupTimestamp ?? current;
            ProcessCompletedRenkoGroup(state, current, previous);

            // Adds one extra display bar that places the last brick at the latest market close,
            // using the configured brick size.
            if (state.LastRenkoBar is not null && state.LatestMarketClose is not null)
            {
                var displayBar = PriceChartProjector.WithLatestRenkoPrice(
                    state.LastRenkoBar,
                    current,
                    _chartSettings.RenkoBrickSize.Value,
                    state.LatestMarketClose.Value);
                ProcessDisplayBar(state, ToIndicatorBar(displayBar, null));
            }
        }
    }

    /// <summary>
    /// Turns one display bar into a sample per live indicator stream, then writes any buffer that
    /// has reached a full chunk.
    /// </summary>
    private void ProcessDisplayBar(InstrumentState state, PluginIndicatorBar indicatorBar)
    {
        // Counts display bars that share a timestamp, so their samples stay distinct. Example:
        // three bricks at time t get occurrences 0, 1 and 2, and the next timestamp resets to 0.
        // Overflow throws.
        state.DisplayOccurrence = state.LastDisplayTimestamp == indicatorBar.Timestamp ? checked(state.DisplayOccurrence + 1) : 0;
        state.LastDisplayTimestamp = indicatorBar.Timestamp;

        foreach (var indicatorState in state.IndicatorStreams)
        {
            PersistedIndicatorSample? sample;
            try
            {
                sample = ToPersistedSample(indicatorState, indicatorBar, state.DisplayOccurrence);
            }
            catch (Exception exception) when (ChartIndicatorSeriesBuilder.IsRecoverable(exception))
            {
                MarkIndicatorFailed(indicatorState, indicatorBar.Timestamp, exception);
                continue;
            }
            if (sample is null)
            {
                continue;
            }
            indicatorState.Buffer.Add(sample);
            indicatorState.LastTimestamp = sample.Timestamp;
            // Each call adds at most one sample per stream and FlushBars writes buffers at
            // MaxChunkSize, so exceeding it breaks that invariant and aborts.
            if (indicatorState.Buffer.Count > MaxChunkSize)
            {
                throw new InvalidOperationException(Messages.EA());
            }
        }
        RetireFailedIndicators(state);
        FlushBars(completeOnly: true);
    }

    /// <summary>
    /// Rebuilds every indicator that has a full-history factory, including ones retired after
    /// failing during streaming. Each is replayed over the stored bars, and its persisted samples
    /// are replaced.
    /// </summary>
    private void RetryFullHistoryIndicators()
    {
        foreach (var state in _instruments.Values)
        {
            // Copied to an array because the loop modifies the unavailable list and the lookup
            // dictionary.
            var streams = state.IndicatorStreams
                .Where(stream => stream.FullHistoryFactory is not null)
                .Concat(state.FailedFullHistoryStreams)
                .ToArray();

            for (var index = 0; index < streams.Length; index++)
            {
                var stream = streams[index];
                IndicatorStreamState? replacement = null;
                string? failureReason = null;
                try
                {
                    // A fresh stream from the factory, so the replay starts from no prior state.
                    replacement = new IndicatorStreamState(stream.Identity, stream.FullHistoryFactory!(), stream.Metadata, null);
                }
                catch (Exception exception) when (ChartIndicatorSeriesBuilder.IsRecoverable(exception))
                {
                    failureReason = ChartIndicatorSeriesBuilder.DescribeFailure(exception);
                }

                if (replacement is not null)
                {
                    failureReason = CreateFullHistoryStream(state, replacement);
                }

                // Clears any earlier unavailable entry for this indicator first, so a successful
                // rebuild ends with no entry and a failed one ends with exactly one.
                _unavailableIndicators.RemoveAll(item =>
                    item.InstrumentId == state.InstrumentId && item.IndicatorId == stream.Identity.IndicatorId);

                if (failureReason is not null)
                {
                    AddUnavailableIndicator(state.InstrumentId, stream.Identity.IndicatorId, failureReason);
                    _indicatorStates.Remove(stream.Identity);
                }
                else
                {
                    // Points the lookup at the rebuilt stream. Its buffer is already empty because
                    // CreateFullHistoryStream flushes before committing.
                    _indicatorStates[stream.Identity] = replacement!;
                }
            }

            if (streams.Length != 0)
            {
                PersistUnavailableIndicators();
            }
        }
    }

    /// <summary>
    /// Returns null on success or the failure reason. A failure while feeding stored bars returns
    /// before the transaction opens. A failure while sampling returns without Commit, so the
    /// disposed transaction discards that indicator's writes.
    /// </summary>
    private string? CreateFullHistoryStream(InstrumentState state, IndicatorStreamState indicatorState)
    {
        foreach (var storedBar in ReadStoredBars(state, Messages.Bz()))
        {
            try
            {
                indicatorState.Stream.OnSourceBar(ToIndicatorBar(storedBar, null));
            }
            catch (Exception exception) when (ChartIndicatorSeriesBuilder.IsRecoverable(exception))
            {
                MarkIndicatorFailed(indicatorState, storedBar.Timestamp, exception);
                return indicatorState.FailureReason;
            }
        }

        // The identity-keyed statement runs in the same transaction as the new chunks, so the
        // indicator's rows change all at once or not at all.
        using var transaction = _connection.BeginTransaction();
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Messages.ED();
        command.Parameters.AddWithValue(Messages.Ed(), indicatorState.Identity.InstrumentId);
        command.Parameters.AddWithValue(Messages.EE(), indicatorState.Identity.Timeframe);
        command.Parameters.AddWithValue(Messages.Ee(), indicatorState.Identity.IndicatorId);
        command.ExecuteNonQuery();

        DateTime? previousTimestamp = null;
        var occurrence = 0;
        foreach (var displayBar in EnumerateDisplayBars(state))
        {
            // Same occurrence numbering as ProcessDisplayBar, so rebuilt samples line up with
            // streamed ones.
            occurrence = previousTimestamp.HasValue && displayBar.Timestamp == previousTimestamp.Value
                ? checked(occurrence + 1)
                : 0;
            previousTimestamp = displayBar.Timestamp;

            PersistedIndicatorSample? sample;
            try
            {
                sample = ToPersistedSample(indicatorState, displayBar, occurrence);
            }
            catch (Exception exception) when (ChartIndicatorSeriesBuilder.IsRecoverable(exception))
            {
                MarkIndicatorFailed(indicatorState, displayBar.Timestamp, exception);
                return indicatorState.FailureReason;
            }
            if (sample is null)
            {
                continue;
            }

            indicatorState.Buffer.Add(sample);
            indicatorState.LastTimestamp = displayBar.Timestamp;

            // Writes each full chunk as soon as it fills, so the buffer never holds more than
            // MaxChunkSize samples.
            if (indicatorState.Buffer.Count == MaxChunkSize)
            {
                FlushIndicatorBuffer(indicatorState, transaction);
            }
        }

        FlushIndicatorBuffer(indicatorState, transaction);
        transaction.Commit();
        return null;
    }

    /// <summary>
    /// With completeOnly set, only buffers holding at least MaxChunkSize items are written.
    /// Otherwise every non-empty buffer is written. Because of these filters, WriteChunk never
    /// receives an empty buffer.
    /// </summary>
    private void FlushBars(bool completeOnly)
    {
        List<BarSeriesState> readyBarStates = _barStates.Values
            .Where(state => completeOnly ? state.Buffer.Count >= MaxChunkSize : state.Buffer.Count > 0)
            .ToList();

        List<IndicatorStreamState> readySignalStates = _indicatorStates.Values
            .Where(state => completeOnly ? state.Buffer.Count >= MaxChunkSize : state.Buffer.Count > 0)
            .ToList();

        if (readyBarStates.Count == 0 && readySignalStates.Count == 0)
        {
            return;
        }

        // Blobs are encoded before the transaction opens, so an encoding failure writes nothing.
        var encodedBarChunks = readyBarStates.Select(state => (State: state, Bytes: CreateChunkBlob(state))).ToList();
        var encodedSignalChunks = readySignalStates.Select(state => (State: state, Bytes: CreateSignalChunkBlob(state))).ToList();

        using var transaction = _connection.BeginTransaction();

        foreach (var encodedChunk in encodedBarChunks)
        {
            WriteChunk(encodedChunk.State, encodedChunk.Bytes, transaction);
        }

        foreach (var encodedChunk in encodedSignalChunks)
        {
            WriteChunk(encodedChunk.State, encodedChunk.Bytes, transaction);
        }

        transaction.Commit();

        // Counters and buffers advance only after the commit succeeds. If writing fails, the same
        // chunk index and data remain for the next attempt. Example: a 2048-item buffer at chunk
        // index 3 is written as chunk 3, then the index becomes 4 and CommittedCount grows by
        // 2048.
        foreach (var state in readyBarStates)
        {
            state.NextChunkIndex++;
            state.CommittedCount = checked(state.CommittedCount + state.Buffer.Count);
            state.Buffer = new List<BarDto>(MaxChunkSize);
        }

        foreach (var state in readySignalStates)
        {
            state.NextChunkIndex++;
            state.CommittedCount = checked(state.CommittedCount + state.Buffer.Count);
            state.Buffer = new List<PersistedIndicatorSample>(MaxChunkSize);
        }
    }

    /// <summary>
    /// Inserts one bar chunk keyed by series kind, instrument, timeframe and chunk index. It
    /// records the first and last timestamps as ticks, which assumes the buffer is in time order.
    /// </summary>
    private void WriteChunk(BarSeriesState state, byte[] encoded, SqliteTransaction transaction)
    {
        var bars = state.Buffer;
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Messages.Eh();
        command.Parameters.AddWithValue(Messages.EI(), state.Identity.Kind);
        command.Parameters.AddWithValue(Messages.Ef(), state.Identity.InstrumentId);
        command.Parameters.AddWithValue(Messages.EE(), state.Identity.Timeframe);
        command.Parameters.AddWithValue(Messages.Ei(), state.NextChunkIndex);
        command.Parameters.AddWithValue(Messages.EJ(), bars[0].Timestamp.Ticks);
        command.Parameters.AddWithValue(Messages.Ej(), bars[^1].Timestamp.Ticks);
        command.Parameters.AddWithValue(Messages.EK(), bars.Count);
        command.Parameters.Add(SqliteSchemaChecker.BlobParameter(Messages.dw(), encoded));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Same layout as the bar chunk, except the key uses the indicator id instead of the series
    /// kind.
    /// </summary>
    private void WriteChunk(IndicatorStreamState state, byte[] encoded, SqliteTransaction transaction)
    {
        var bars = state.Buffer;
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Messages.Ek();
        command.Parameters.AddWithValue(Messages.Ef(), state.Identity.InstrumentId);
        command.Parameters.AddWithValue(Messages.EE(), state.Identity.Timeframe);
        command.Parameters.AddWithValue(Messages.EG(), state.Identity.IndicatorId);
        command.Parameters.AddWithValue(Messages.Ei(), state.NextChunkIndex);
        command.Parameters.AddWithValue(Messages.EJ(), bars[0].Timestamp.Ticks);
        command.Parameters.AddWithValue(Messages.Ej(), bars[^1].Timestamp.Ticks);
        command.Parameters.AddWithValue(Messages.EK(), bars.Count);
        command.Parameters.Add(SqliteSchemaChecker.BlobParameter(Messages.dw(), encoded));
        command.ExecuteNonQuery();
    }
}
