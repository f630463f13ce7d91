/*
 * Checks a backtest stored in a SQLite database against the request that produced it, and throws
 * InvalidDataException with the run id in its message at the first mismatch. One method checks a
 * single header row against the run id and a hash of the request's chart settings. The other two
 * read chunked, compressed bar blobs and indicator-sample blobs. For each series they check that
 * chunks are numbered from zero without gaps, that each holds 1 to 2048 items, and that time never
 * runs backward. A dictionary keyed by series holds the next expected chunk index and the last end
 * tick, so rows for a series must arrive in chunk order. Nothing is returned; reaching the end
 * means the data passed.
 */
using Microsoft.Data.Sqlite;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class ResultSerializer
{
    private static void VerifyStoredBacktest(SqliteConnection connection, string runId, BacktestRequest request)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = Resources.ProviderCatalog.Bgl();
        using var reader = cmd.ExecuteReader();
        // Exactly one row must come back, and the trailing reader.Read() rejects a second one.
        // Column 0 must be 2, column 4 must be non-null, and column 2 must equal the hash
        // recomputed from the request, so a request with different chart settings fails here.
        if (!reader.Read()
            || reader.GetInt32(0) != 2
            || !string.Equals(reader.GetString(1), runId, StringComparison.Ordinal)
            || !string.Equals(reader.GetString(2), BacktestBarArtifactWriter.ComputeChartConfigurationSha256(request), StringComparison.Ordinal)
            || !string.Equals(reader.GetString(3), Resources.ProviderCatalog.Bef(), StringComparison.Ordinal)
            || reader.IsDBNull(4)
            || reader.Read())
            throw new InvalidDataException(Resources.ProviderCatalog.Gb() + runId + Resources.ProviderCatalog.BgM());
    }
    private static void LoadBarsForInstruments(SqliteConnection connection, string runId, IReadOnlyList<BacktestInstrumentRequest> requests)
    {
        // Maps each series key to the next chunk index it expects and the end tick of its last
        // accepted chunk.
        Dictionary<(string Symbol, string DataType, string TimeFrame), (int Count, long? LastTimestamp)> expected = new();
        using var command = connection.CreateCommand();
        command.CommandText = Resources.ProviderCatalog.Bgm();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var instrument = new InstrumentKey();
            var kind = reader.GetString(0);
            instrument.Symbol = reader.GetString(1);
            instrument.Timeframe = reader.GetString(2);
            var chunkIndex = reader.GetInt32(3);
            var firstTicks = reader.GetInt64(4);
            var lastTicks = reader.GetInt64(5);
            var count = reader.GetInt32(6);
            var key = (kind, instrument.Symbol, instrument.Timeframe);
            // An unseen key yields the default (0, null), so its first chunk must have index 0 and
            // skips the overlap test. After chunk 0 ends at tick 500 the state is (1, 500). The
            // next chunk must be index 1 and start at 501 or later when strictly ordered,
            // otherwise at 500 or later.
            expected.TryGetValue(key, out var state);
            // Under IsStrictlyOrdered the next chunk must start strictly after the previous end; otherwise it may
            // start on the same tick.
            var overlaps = state.LastTimestamp.HasValue
                && (IsStrictlyOrdered(kind, instrument.Timeframe) ? firstTicks <= state.LastTimestamp.Value : firstTicks < state.LastTimestamp.Value);
            // The kind must be one of two catalog values, and chunkIndex must equal the number of
            // chunks already accepted for this key.
            if (!(kind == Resources.ProviderCatalog.Bz() || kind == Resources.ProviderCatalog.dh())
                || chunkIndex != state.Count
                || count < 1 || count > 2048
                || firstTicks > lastTicks
                || overlaps)
                throw new InvalidDataException(Resources.ProviderCatalog.Gb() + runId + Resources.ProviderCatalog.BgN());
            // Column 7 holds the compressed JSON list; a null result is treated as corrupt data.
            var bars = global::WalkForwardAudit.SqliteSchemaChecker.DecompressJson<List<BarDto>>((byte[])reader[7]) ?? throw new InvalidDataException(Resources.ProviderCatalog.Gb() + runId + Resources.ProviderCatalog.Bgn());
            // The order of the checks matters: Count is compared with count, already known to be
            // at least 1, before bars[0] and bars[^1] are read, so an empty list is never indexed.
            if (bars.Count != count
                || bars[0].Timestamp.Ticks != firstTicks
                || bars[^1].Timestamp.Ticks != lastTicks
                || bars.Any(instrument.IsStrayOrNotUtc))
                throw new InvalidDataException(Resources.ProviderCatalog.Gb() + runId + Resources.ProviderCatalog.BgO());
            ValidateBarPrices(bars);
            ValidateBarInstruments(bars, requests);
            // Inside a chunk, bars follow the same rule as across chunks: strictly increasing for
            // strictly ordered kinds, otherwise non-decreasing.
            for (var index = 1; index < bars.Count; index++)
                if (IsStrictlyOrdered(kind, instrument.Timeframe)
                    ? bars[index].Timestamp <= bars[index - 1].Timestamp
                    : bars[index].Timestamp < bars[index - 1].Timestamp)
                    throw new InvalidDataException(Resources.ProviderCatalog.Gb() + runId + Resources.ProviderCatalog.Bgo());
            // The next row for the same key is checked against this chunk index plus one and this
            // end tick.
            expected[key] = (chunkIndex + 1, lastTicks);
        }
    }
    private static void LoadIndicatorSeries(SqliteConnection connection, string runId, IReadOnlyList<BacktestInstrumentRequest> request)
    {
        // Symbols are matched case-sensitively.
        var requestedSymbols = request.Select(instrument => instrument.Symbol).ToHashSet(StringComparer.Ordinal);
        var metadata = new Dictionary<(string Symbol, string DataType, string TimeFrame), WELVORO.Algorithms.PluginIndicatorSeriesMetadata>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = Resources.ProviderCatalog.BgP();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var key = (reader.GetString(0), reader.GetString(1), reader.GetString(2));
                var metadataSeries = global::WalkForwardAudit.SqliteSchemaChecker.DecompressJson<WELVORO.Algorithms.PluginIndicatorSeriesMetadata>((byte[])reader[3]) ?? throw new InvalidDataException(Resources.ProviderCatalog.Gb() + runId + Resources.ProviderCatalog.Bgp());
                // Metadata is rejected for a symbol not in the request, for a duplicate key
                // (TryAdd returns false), for a blank Type, or when IndicatorId differs from the
                // third key column.
                if (!requestedSymbols.Contains(key.Item1) || !metadata.TryAdd(key, metadataSeries) || string.IsNullOrWhiteSpace(metadataSeries.Type) || !string.Equals(metadataSeries.IndicatorId, key.Item3, StringComparison.Ordinal))
                    throw new InvalidDataException(Resources.ProviderCatalog.Gb() + runId + Resources.ProviderCatalog.BgQ());
            }
        }
        var state = new Dictionary<(string Symbol, string DataType, string TimeFrame), (int Count, long? LastTimestamp)>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = Resources.ProviderCatalog.Bgq();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var key = (reader.GetString(0), reader.GetString(1), reader.GetString(2));
                // Sample chunks need a metadata row, which is why the metadata query runs to
                // completion first.
                if (!metadata.TryGetValue(key, out var series))
                    throw new InvalidDataException(Resources.ProviderCatalog.Gb() + runId + Resources.ProviderCatalog.BgR());
                state.TryGetValue(key, out var current);
                var chunkIndex = reader.GetInt32(3);
                var firstTicks = reader.GetInt64(4);
                var lastTicks = reader.GetInt64(5);
                var count = reader.GetInt32(6);
                // Unlike bars, a chunk may always start on the previous end tick; only a start
                // before it fails.
                if (chunkIndex != current.Count
                    || count < 1 || count > 2048
                    || firstTicks > lastTicks
                    || (current.LastTimestamp is { } previous && firstTicks < previous))
                    throw new InvalidDataException(Resources.ProviderCatalog.Gb() + runId + Resources.ProviderCatalog.Bgr());
                var samples = global::WalkForwardAudit.SqliteSchemaChecker.DecompressJson<List<PersistedIndicatorSample>>((byte[])reader[7]) ?? throw new InvalidDataException(Resources.ProviderCatalog.Gb() + runId + Resources.ProviderCatalog.BgS());
                // Because count is at least 1 and checked first, samples[0] and samples[^1] are
                // only read on a non-empty list.
                if (samples.Count != count
                    || samples[0].Timestamp.Ticks != firstTicks
                    || samples[^1].Timestamp.Ticks != lastTicks)
                    throw new InvalidDataException(Resources.ProviderCatalog.Gb() + runId + Resources.ProviderCatalog.Bgs());
                // Allowed extra-value names are the union of the order list, the label keys and
                // the style keys, compared ignoring case. For example, a sample value named
                // "Upper" passes if "upper" appears in any of the three.
                var allowedExtraValues = series.ExtraValueOrder.Concat(series.ExtraValueLabels.Keys).Concat(series.ExtraValueStyles.Keys).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Each sample must be UTC and no earlier than the one before it; index 0 skips
                // that comparison.
                for (var index = 0; index < samples.Count; index++)
                    if (samples[index].Timestamp.Kind != DateTimeKind.Utc
                        || (index > 0 && samples[index].Timestamp < samples[index - 1].Timestamp)
                        || samples[index].ExtraValues.Keys.Any(name => !allowedExtraValues.Contains(name)))
                        throw new InvalidDataException(Resources.ProviderCatalog.Gb() + runId + Resources.ProviderCatalog.BgT());
                state[key] = (chunkIndex + 1, lastTicks);
            }
        }
    }
}
