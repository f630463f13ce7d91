/*
 * Reads one result job's stored data from its job folder, mainly the SQLite result database, and
 * throws InvalidDataException when stored content breaks the expected shape. LoadTradeMarkersAsync
 * resolves the job's history entry first. It returns null when there is no usable result, and only
 * then loads the instrument's trades in the requested time window. LoadChartSettingsAsync turns
 * saved chart settings into a PriceChartSettings value, accepting only exact enum names. The
 * public methods do their work synchronously and hand back completed tasks.
 */
using WELVORO.Api.Models;
using WELVORO.Engine.ResultsDatabase;

namespace WELVORO.Api.Services;

public sealed partial class ResultSerializer
{
    /// <summary>
    /// Returns (initial capital, multiplier) in that order. Each settings row must use one of those
    /// two keys, carry type code 1024 and hold a value from 0 to 2147483647, or the method throws.
    /// </summary>
    private (int, int) ReadJobCounts(string jobId)
    {
        var settingsPath = Path.Combine(GetJobFolder(jobId), ResultsDatabaseLayout.ResultDatabaseFileName);
        using var connection = WalkForwardAudit.SqliteSchemaChecker.OpenConnection(settingsPath);
        using var command = connection.CreateCommand();
        command.CommandText = ResultsDatabaseLayout.SettingsSelectSql;

        using var reader = command.ExecuteReader();
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        while (reader.Read())
        {
            var key = reader.GetString(0);
            var value = reader.GetInt64(1);
            var valueType = reader.GetInt64(2);
            // The range test runs before the checked cast, so a value such as 3000000000 is
            // reported as an invalid row and never reaches an overflow.
            var invalid = (key != ResultsDatabaseLayout.MultiplierSettingKey && key != ResultsDatabaseLayout.InitialCapitalSettingKey)
                || value < 0L
                || value > 2147483647L;
            // A second row with the same key makes TryAdd fail, so duplicates throw here rather
            // than overwrite the first value.
            if (invalid || valueType != 1024L || !counts.TryAdd(key, checked((int)value)))
            {
                throw new InvalidDataException("Result database '" + jobId + "' contains an invalid settings row.");
            }
        }

        // Every stored row already matched one of the two keys, so this check mainly catches a
        // database where one of them is absent.
        if (counts.Count != 2
            || !counts.ContainsKey(ResultsDatabaseLayout.InitialCapitalSettingKey)
            || !counts.ContainsKey(ResultsDatabaseLayout.MultiplierSettingKey))
        {
            throw new InvalidDataException("Result database '" + jobId + "' is missing a required setting.");
        }

        return (counts[ResultsDatabaseLayout.InitialCapitalSettingKey], counts[ResultsDatabaseLayout.MultiplierSettingKey]);
    }

    public Task<BacktestTradeMarkerPageResponse?> LoadTradeMarkersAsync(string jobId, string instrumentId, DateTime fromUtc, DateTime toUtc, int limit)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instrumentId);
        if (limit < 1 || limit > 2000)
        {
            throw new ArgumentOutOfRangeException(nameof(limit), "The trade marker limit must be between 1 and 2000.");
        }

        var historyEntry = LoadHistoryEntry(jobId);
        if (historyEntry == null)
        {
            return Task.FromResult<BacktestTradeMarkerPageResponse?>(null);
        }

        if (!historyEntry.Instruments.Any(i => string.Equals(i.InstrumentId, instrumentId, StringComparison.Ordinal)))
        {
            throw new ArgumentException($"Instrument '{instrumentId}' is not part of result job '{jobId}'.", nameof(instrumentId));
        }

        // Truncated is true only when more than limit trades come back, and the response keeps
        // just the first limit of them.
        var trades = LoadRowsInRange<TradeDto>(jobId, ResultsDatabaseLayout.TradesFileName, fromUtc, toUtc, limit, DecodeTrades, (TradeDto trade) => trade.TimestampUtc, (TradeDto trade) => trade.TradeId, (TradeDto trade) => string.Equals(trade.InstrumentId, instrumentId, StringComparison.Ordinal));
        // The check sees every loaded trade, including any past the limit that are trimmed
        // afterwards.
        CheckTradesAgainstHistory(jobId, historyEntry, trades);
        var truncated = trades.Count > limit;
        return Task.FromResult<BacktestTradeMarkerPageResponse?>(new BacktestTradeMarkerPageResponse
        {
            InstrumentId = instrumentId,
            FromUtc = fromUtc,
            ToUtc = toUtc,
            Limit = limit,
            Truncated = truncated,
            Trades = trades.Take(limit).ToList()
        });
    }

    private BacktestHistoryEntry? LoadHistoryEntry(string jobId)
    {
        var jobFolder = GetJobFolder(jobId);
        if (!Directory.Exists(jobFolder))
        {
            return null;
        }

        var databasePath = Path.Combine(jobFolder, ResultsDatabaseLayout.ResultDatabaseFileName);
        var markerPath = GetCompletionMarkerPath(jobFolder);
        // A folder with neither the database nor the marker has no result yet and yields null, as
        // does a marker without a database.
        if (!File.Exists(databasePath) && !File.Exists(markerPath))
        {
            return null;
        }

        if (!File.Exists(databasePath))
        {
            return null;
        }

        // The incomplete-result check comes before the marker check, so a discarded result returns
        // null instead of throwing for a missing marker.
        if (TryDiscardIncompleteResult(databasePath, jobId, out var discarded))
        {
            RecordDiscardedResults(discarded ? 1 : 0);
            return null;
        }

        if (!File.Exists(markerPath))
        {
            throw new InvalidDataException("Result job '" + jobId + "' has no completion marker.");
        }

        return ReadHistoryEntry(databasePath, jobId);
    }

    public Task<PriceChartSettings?> LoadChartSettingsAsync(string jobId)
    {
        var savedChartSettings = ReadSettings<SavedChartSettings>(jobId, ResultsDatabaseLayout.ChartSettingsFileName);
        if (savedChartSettings == null)
        {
            return Task.FromResult<PriceChartSettings?>(null);
        }

        // The round-trip comparison rejects strings that parse but differ from the member's name,
        // such as a number for a defined member or a name with spaces around it.
        if (!Enum.TryParse<PriceChartType>(savedChartSettings.ChartType, ignoreCase: false, out var chartType)
            || !string.Equals(chartType.ToString(), savedChartSettings.ChartType, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Result job '{jobId}' contains unsupported chart type '{savedChartSettings.ChartType}'.");
        }

        decimal? renkoBrickSize = savedChartSettings.RenkoBrickSize;
        // Only Renko needs a brick size above zero. Other chart types pass the stored brick size
        // through unchanged, even when it is null.
        if (chartType == PriceChartType.Renko && (!renkoBrickSize.HasValue || renkoBrickSize.GetValueOrDefault() <= decimal.Zero))
        {
            throw new InvalidDataException($"Result job '{jobId}' contains a Renko chart setting without a valid positive brick size.");
        }

        return Task.FromResult<PriceChartSettings?>(new PriceChartSettings(chartType, savedChartSettings.RenkoBrickSize));
    }
}
