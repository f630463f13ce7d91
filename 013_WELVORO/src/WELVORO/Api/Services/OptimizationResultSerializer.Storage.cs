/*
 * Stores optimization results in a per-job SQLite file and reads them back. SaveOptimizationResult
 * serializes every run up front. It then writes one OptimizationRuns row per run and one summary
 * row inside a single transaction, committing after both. LoadBacktestResult and
 * ParseBacktestResponse read stored snapshot documents. When the stored schema version equals the
 * legacy version, they hand off to legacy readers. Otherwise they check the header, sections and
 * run manifest before using the data. ReadBacktestRows returns the stored run results in run-index
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using Analytics.Series;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

public partial class OptimizationResultSerializer
{
    private Action? ProgressCallback;
    private Action? CompletionCallback;
    /// <summary>
    /// Only version 8 is routed to the legacy readers below; every other stored version takes the
    /// validated path.
    /// </summary>
    private const int CurrentSchemaVersion = 9;
    private const int LegacySchemaVersion = 8;
    private const string EncodingTagC11 = "c11";
    private const string EncodingTagM6 = "m6";
    private const string EncodingTagM7 = "m7";
    private const string TicksEncodingTag = "ticks";
    /// <summary>
    /// The same scale of 10^8 is kept as long and as decimal, so 1.5 corresponds to 150000000 units
    /// in either form.
    /// </summary>
    private const long FixedPointScale = 100000000L;
    private const decimal FixedPointScaleDecimal = 100000000m;
    private readonly string _rootDirectory;
    private long _sequence;
    private static readonly JsonSerializerOptions s_serializerOptions;
    private static readonly JsonSerializerOptions s_rowSerializerOptions;
    private static readonly JsonSerializerOptions s_documentSerializerOptions;
    private const string RemoteTransferPrefix = ".optimization.remote-transfer-";
    private const string RemoteImportFileName = ".optimization.remote-import.sqlite";
    /// <summary>
    /// SQL range predicate bounded by plus and minus double.MaxValue; infinities fall outside it,
    /// so a REAL that passes is finite.
    /// </summary>
    private const string FiniteRealRangeSql = "BETWEEN -1.7976931348623157e308 AND 1.7976931348623157e308";

    /// <summary>
    /// Runs synchronously and returns a completed task. It yields null when the job's SQLite file
    /// or the requested snapshot row is missing, and throws InvalidDataException when a snapshot
    /// exists but fails any consistency check.
    /// </summary>
    internal Task<LoadedBacktest?> LoadBacktestResult(
        string jobId,
        string backtestJobId)
    {
        var sqlitePath = GetSqlitePath(GetJobFolder(jobId));
        if (!File.Exists(sqlitePath))
        {
            return Task.FromResult<LoadedBacktest?>(null);
        }

        using var connection = OpenSqlite(sqlitePath);
        // The legacy reader is called with the ids only and does not reuse this connection; its
        // result is reduced to just its run manifest.
        if (GetPersistenceSchemaVersion(connection, null) == LegacySchemaVersion)
        {
            var legacyResult = LoadLegacyBacktestResult(jobId, backtestJobId);
            return Task.FromResult<LoadedBacktest?>(
                legacyResult != null ? new LoadedBacktest(legacyResult.RunManifest) : null);
        }

        // Every read below shares this one deferred transaction, so the snapshot, sections and
        // manifest all come from one consistent view of the database.
        using var transaction = connection.BeginTransaction(deferred: true);
        using var snapshotCommand = connection.CreateCommand();
        snapshotCommand.Transaction = transaction;
        snapshotCommand.CommandText = "SELECT SnapshotJson FROM BacktestSnapshots WHERE JobId = $jobId;";
        snapshotCommand.Parameters.AddWithValue("$jobId", backtestJobId);
        // ExecuteScalar gives null when no row matches, and the as-cast also turns a non-blob
        // value into null, so both cases return "not found".
        var snapshotBytes = snapshotCommand.ExecuteScalar() as byte[];
        if (snapshotBytes == null)
        {
            return Task.FromResult<LoadedBacktest?>(null);
        }

        // Optional delegate invoked after the snapshot bytes are read and before any validation
        // runs.
        AfterBacktestHeaderReadForTesting?.Invoke();
        using var snapshotDocument = SqliteSchemaChecker.Deserialize<JsonDocument>(snapshotBytes)
                                     ?? throw new InvalidDataException(
                                         "Cannot deserialize the backtest snapshot.");
        ValidateOptimizationDocumentHeader(connection, snapshotDocument.RootElement, transaction);

        // The jobId stored inside the JSON must equal the key used to find the row; a mismatch is
        // treated as corruption rather than a miss.
        if (GetPropertyString(snapshotDocument.RootElement, "jobId") != backtestJobId)
        {
            throw new InvalidDataException("The backtest snapshot belongs to a different job.");
        }

        SectionCodec.VerifySections(connection, snapshotDocument.RootElement, transaction);
        using var runManifestDocument = ReadOptimizationRunManifest(
            connection,
            snapshotDocument.RootElement,
            transaction);
        var manifest = ReadOptimizationRunManifestValue(runManifestDocument.RootElement);
        // Both snapshot dates must exactly equal the manifest request's dates. A mismatch throws
        // instead of returning null.
        if (ReadDateTime(GetRequiredProperty(snapshotDocument.RootElement, "startDate"), true) !=
            manifest.Request.StartDate)
        {
            throw new InvalidDataException("The backtest snapshot does not match its run manifest request.");
        }
        if (ReadDateTime(GetRequiredProperty(snapshotDocument.RootElement, "endDate"), true) !=
            manifest.Request.EndDate)
        {
            throw new InvalidDataException("The backtest snapshot does not match its run manifest request.");
        }

        // Only the manifest is returned; the snapshot document itself is disposed on exit.
        return Task.FromResult<LoadedBacktest?>(new LoadedBacktest(manifest));
    }

    /// <summary>
    /// The header is validated and the manifest is read before the version check, so legacy
    /// documents must pass header validation too. Non-legacy documents also get section
    /// verification, and their sections are read through context.ReadSection.
    /// </summary>
    private static BacktestResultResponse ParseBacktestResponse(
        SqliteConnection connection,
        JsonElement element,
        SqliteTransaction? transaction = null)
    {
        var context = new ImportContext
        {
            Connection = connection,
            Element = element,
            Transaction = transaction
        };
        ValidateOptimizationDocumentHeader(context.Connection, context.Element, context.Transaction);
        using var runManifestDocument = ReadOptimizationRunManifest(
            context.Connection,
            context.Element,
            context.Transaction);
        if (GetPersistenceSchemaVersion(context.Connection, context.Transaction) == LegacySchemaVersion)
        {
            return BuildBacktestResponse(context.Element, runManifestDocument.RootElement);
        }

        SectionCodec.VerifySections(context.Connection, context.Element, context.Transaction);
        return BuildBacktestResponse(context.Element, runManifestDocument.RootElement, context.ReadSection);
    }

    /// <summary>
    /// All rows are serialized before the connection opens, so a serialization failure leaves the
    /// database untouched. An exception before Commit leaves the transaction uncommitted, so it is
    /// rolled back when disposed.
    /// </summary>
    private void SaveOptimizationResult(string jobFolder, OptimizationResultResponse response,
        IReadOnlyList<OptimizationBacktestResultDto> resultsCopy)
    {
        var rows = new byte[resultsCopy.Count][];
        for (var i = 0; i < resultsCopy.Count; i++)
        {
            rows[i] = SqliteSchemaChecker.Serialize(resultsCopy[i]);
        }

        var sqlitePath = GetSqlitePath(jobFolder);
        using var connection = SqliteSchemaChecker.OpenConnection(sqlitePath);
        ApplyReadWriteConcurrencySettings(connection);
        using var transaction = connection.BeginTransaction();

        const string insertRunSql =
            @"INSERT INTO OptimizationRuns (RunIndex, BacktestId, TargetMetricValue, SuccessFlag, ResultJson, ParametersJson, ParametersHash)
              VALUES ($runIndex, $backtestId, $metricValue, $success, $resultJson, $paramsJson, $parametersHash);";
        byte[] optimizationResultJson;
        byte[]? bestParametersJson;
        int? bestRunIndex = null;
        // One command is built once and reused for every run; only the parameter values change per
        // row.
        using (var insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            insert.CommandText = insertRunSql;
            var runIndexParam = insert.Parameters.Add("$runIndex", SqliteType.Integer);
            var backtestIdParam = insert.Parameters.Add("$backtestId", SqliteType.Text);
            var metricValueParam = insert.Parameters.Add("$metricValue", SqliteType.Real);
            var successParam = insert.Parameters.Add("$success", SqliteType.Integer);
            var resultJsonParam = insert.Parameters.Add("$resultJson", SqliteType.Blob);
            var paramsJsonParam = insert.Parameters.Add("$paramsJson", SqliteType.Text);
            var parametersHashParam = insert.Parameters.Add("$parametersHash", SqliteType.Text);

            // The summary's BestResultJson is a shallow copy of the response that carries the best
            // backtest and null for the other three arguments.
            optimizationResultJson = SqliteSchemaChecker.Serialize(
                CreateShallowResultResponse(response,
                    response.BestBacktest,
                    null,
                    null,
                    null));
            bestParametersJson = response.BestParameters != null
                ? SqliteSchemaChecker.Serialize<Dictionary<string, object>>(response.BestParameters)
                : null;

            for (var i = 0; i < resultsCopy.Count; i++)
            {
                var backtest = resultsCopy[i];
                var paramsJson = ParameterComparer.SerializeParameters(backtest.Parameters);
                successParam.Value = backtest.Success ? 1 : 0;

                runIndexParam.Value = i;
                backtestIdParam.Value = backtest.BacktestId;
                // The best index is the first run whose BacktestId matches. For ids a, b, b with
                // best b, it becomes 1. If nothing matches, it stays null and is stored as SQL
                // NULL.
                if (bestRunIndex == null && response.BestBacktest != null &&
                    backtest.BacktestId == response.BestBacktest.BacktestId)
                {
                    bestRunIndex = i;
                }
                // A missing target metric is written as SQL NULL rather than zero.
                metricValueParam.Value = backtest.TargetMetricValue ?? (object)DBNull.Value;
                paramsJsonParam.Value = paramsJson;
                resultJsonParam.Value = rows[i];
                // The hash is computed from the same serialized text written to ParametersJson, so
                // the two columns always agree for a row.
                parametersHashParam.Value = ParameterComparer.ComputeParametersHash(paramsJson);
                insert.ExecuteNonQuery();
            }
        }

        // INSERT OR REPLACE overwrites a row that conflicts on a unique key instead of failing, so
        // saving again refreshes the summary.
        const string upsertSummarySql =
            @"INSERT OR REPLACE INTO OptimizationRunSummary (BestRunIndex, BestMetricValue, BestParametersJson, SuccessfulBacktests, FailedBacktests, TotalExecutionTimeMs, UpdatedAtUtcTicks, BestResultJson, Status, CompletedAtUtcTicks, Error, CompletedBacktests)
              VALUES ($bestRunIndex, $bestMetricValue, $bestParametersJson, $successfulBacktests, $failedBacktests, $totalExecutionTimeMs, $updatedAtUtcTicks, $bestResultJson, $status, $completedAtUtcTicks, $error, $completedBacktests);";
        using (var summary = connection.CreateCommand())
        {
            summary.Transaction = transaction;
            summary.CommandText = upsertSummarySql;
            summary.Parameters.Add(
                SqliteSchemaChecker.CreateBlobParameter("$bestResultJson", optimizationResultJson));
            summary.Parameters.AddWithValue("$bestRunIndex", (object?)bestRunIndex ?? DBNull.Value);
            summary.Parameters.AddWithValue("$bestMetricValue", (object?)response.BestMetricValue ?? DBNull.Value);
            // Best parameters are stored as a blob, or as NULL when the response has none.
            summary.Parameters.Add(
                new SqliteParameter("$bestParametersJson", SqliteType.Blob)
                {
                    Value = (object?)bestParametersJson ?? DBNull.Value
                });
            summary.Parameters.AddWithValue("$successfulBacktests", response.SuccessfulBacktests);
            summary.Parameters.AddWithValue("$failedBacktests", response.FailedBacktests);
            summary.Parameters.AddWithValue("$totalExecutionTimeMs", response.TotalExecutionTimeMs);
            summary.Parameters.AddWithValue("$status", response.Status);
            summary.Parameters.AddWithValue("$completedAtUtcTicks",
                (object?)response.CompletedAt?.Ticks ?? DBNull.Value);
            summary.Parameters.AddWithValue("$error", (object?)response.Error ?? DBNull.Value);
            summary.Parameters.AddWithValue("$completedBacktests", response.CompletedBacktests);
            // UpdatedAtUtcTicks records the save time, separately from CompletedAt, which comes
            // from the response and may be NULL.
            summary.Parameters.AddWithValue("$updatedAtUtcTicks", DateTime.UtcNow.Ticks);
            summary.ExecuteNonQuery();
        }

        // Run rows and the summary become visible together only here.
        transaction.Commit();
    }

    /// <summary>
    /// Returns null when the SQLite file does not exist, and an empty list when it exists but holds
    /// no runs.
    /// </summary>
    private List<OptimizationBacktestResultDto>? ReadBacktestRows(string jobFolder)
    {
        var sqlitePath = GetSqlitePath(jobFolder);
        if (!File.Exists(sqlitePath))
            return null;

        using var connection = OpenSqlite(sqlitePath);
        using var command = connection.CreateCommand();
        // Ordering by RunIndex restores the loop order used when saving, where RunIndex was the
        // list position i.
        command.CommandText =
            "SELECT ResultJson FROM OptimizationRuns ORDER BY RunIndex ASC;";

        using var reader = command.ExecuteReader();
        var results = new List<OptimizationBacktestResultDto>();
        while (reader.Read())
        {
            // The direct cast throws if ResultJson is NULL or not stored as a blob.
            var bytes = (byte[])reader["ResultJson"];
            // A blob that deserializes to null is rejected with the file path in the message
            // rather than added as a null entry.
            var item = SqliteSchemaChecker.Deserialize<OptimizationBacktestResultDto>(bytes)
                       ?? throw new InvalidDataException($"Cannot deserialize run result from {sqlitePath}.");
            results.Add(item);
        }

        return results;
    }
}
