/*
 * Classifies a SQLite results store and reads and writes the records kept in it. DetectStoreKind
 * opens the database, reads its schema version and picks a store kind. If an exception passes the
 * filter, it logs the failure and returns Invalid. IsSchemaCurrent and ColumnsMatch check the
 * layout by comparing the exact table list and each table's column list with fixed expectations.
 * LoadResponse reads a single stored response and, when that row points to one, a separate result
 * payload. BuildMetadata flattens a backtest response into a keyed row and returns the run
 * manifest data through an out parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Engine;

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

public partial class OptimizationResultSerializer
{
    /// <summary>
    /// Returns Invalid instead of throwing when an exception matches the filter, so callers can
    /// branch on the returned kind.
    /// </summary>
    private UnpublishedRecoveryStoreKind DetectStoreKind(string jobId, string database)
    {
        // Starts as null so the catch block can tell whether the version had been read before the
        // failure.
        int? schemaVersion = null;
        try
        {
            using var connection = SqliteSchemaChecker.B(database);
            // Reading .Value on the next line throws if this call yields no version, and that
            // exception then goes through the same filter.
            schemaVersion = A(connection, default(SqliteTransaction));
            var kind = A(connection, schemaVersion.Value);
            // A non-default kind ends the check here; only the default kind goes on to the call
            // below and then reports Current.
            if (kind != default)
                return kind;
            a(connection);
            return UnpublishedRecoveryStoreKind.Current;
        }
        catch (Exception ex) when (A(ex))
        {
            // Versions 8 and 9 get a separate log message that also carries the number 9; any
            // other version, including an unread one, gets the general message.
            if (schemaVersion is 8 or 9)
            {
                _logger.LogError(ex,
                    Resources.ProviderCatalog.aQN(),
                    jobId,
                    database,
                    9);
            }
            else
            {
                _logger.LogError(ex,
                    Resources.ProviderCatalog.aQn(),
                    jobId,
                    database);
            }
            return UnpublishedRecoveryStoreKind.Invalid;
        }
    }

    /// <summary>
    /// Every check must pass for a true result. The table list, each table's columns and the
    /// optional third table are compared strictly, so an extra, missing or reordered item fails.
    /// </summary>
    private static bool IsSchemaCurrent(SqliteConnection connection)
    {
        var tables = C(connection);
        var baseTables = new[] { Resources.ProviderCatalog.apb(), Resources.ProviderCatalog.aPR() };
        var extendedTables = new[] { Resources.ProviderCatalog.apb(), Resources.ProviderCatalog.apD(), Resources.ProviderCatalog.aPR() };
        // SequenceEqual is order sensitive, so the list must match one of the two sets element by
        // element and in this exact order. For example, the two-table set passes, but the same two
        // names in reverse order do not.
        if (!tables.SequenceEqual(baseTables, StringComparer.Ordinal) &&
            !tables.SequenceEqual(extendedTables, StringComparer.Ordinal))
            return false;
        // Column lists are compared in full, so an added, dropped or reordered column makes the
        // schema not current.
        if (!ColumnsMatch(connection, Resources.ProviderCatalog.aPR(), new ReadOnlyArrayList<ColumnSchema>(new[]
            {
                a(Resources.ProviderCatalog.aPr(), Resources.ProviderCatalog.aeY()),
                b(Resources.ProviderCatalog.aPS(), Resources.ProviderCatalog.aeX()),
                a(Resources.ProviderCatalog.aPs(), Resources.ProviderCatalog.aFg()),
                a(Resources.ProviderCatalog.Jr(), Resources.ProviderCatalog.aeY()),
                a(Resources.ProviderCatalog.aPT(), Resources.ProviderCatalog.aPt())
            })))
            return false;
        if (!ColumnsMatch(connection, Resources.ProviderCatalog.apb(), new ReadOnlyArrayList<ColumnSchema>(new[]
            {
                b(Resources.ProviderCatalog.aPS(), Resources.ProviderCatalog.aeX()),
                a(Resources.ProviderCatalog.apC(), Resources.ProviderCatalog.aPt()),
                B(Resources.ProviderCatalog.apc(), Resources.ProviderCatalog.aPt())
            })))
            return false;
        // The third table is optional; when it is absent, the two required tables are enough.
        if (!tables.Contains(Resources.ProviderCatalog.apD(), StringComparer.Ordinal))
            return true;
        return ColumnsMatch(connection, Resources.ProviderCatalog.apD(), new ReadOnlyArrayList<ColumnSchema>(new[]
        {
            b(Resources.ProviderCatalog.apd(), Resources.ProviderCatalog.aeX()),
            a(Resources.ProviderCatalog.apE(), Resources.ProviderCatalog.aPt())
        }));
    }

    /// <summary>
    /// Builds one ColumnSchema per returned row and compares the sequence with expected using the
    /// type's default equality. Count and order both matter, and a query with no rows matches only
    /// an empty expectation.
    /// </summary>
    private static bool ColumnsMatch(SqliteConnection connection, string table, IReadOnlyList<ColumnSchema> expected)
    {
        using var command = connection.CreateCommand();
        command.CommandText = Resources.ProviderCatalog.aFL() + table + Resources.ProviderCatalog.aFl();
        using var reader = command.ExecuteReader();
        var columns = new List<ColumnSchema>();
        while (reader.Read())
        {
            // Values are read by position: name, type, not-null flag and key position. The type is
            // upper-cased, so expected type strings must be upper case to match. The not-null flag
            // is true only when the value is exactly 1.
            columns.Add(new ColumnSchema(
                reader.GetString(1),
                reader.GetString(2).ToUpperInvariant(),
                reader.GetInt32(3) == 1,
                reader.GetInt32(5)));
        }
        return columns.SequenceEqual(expected);
    }

    /// <summary>
    /// Returns null when the query yields no row. Throws InvalidDataException when stored bytes
    /// don't deserialize, when the envelope belongs to a different job or when a referenced result
    /// is missing. Only the first row is read.
    /// </summary>
    private static OptimizationResultResponse? LoadResponse(
        SqliteConnection connection,
        string jobId,
        IReadOnlyList<string>? warnings,
        List<GeneticGenerationDiagnostics>? diagnostics)
    {
        using var command = connection.CreateCommand();
        command.CommandText = Resources.ProviderCatalog.aQP();
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return null;
        var envelope = SqliteSchemaChecker.A<OptimizationResultResponse>((byte[])reader[Resources.ProviderCatalog.apa()])
            ?? throw new InvalidDataException(Resources.ProviderCatalog.Nb() + jobId + Resources.ProviderCatalog.aQp());
        // An ordinal comparison, so ids that differ only in case count as a mismatch and are
        // rejected.
        if (!string.Equals(envelope.Id, jobId, StringComparison.Ordinal))
            throw new InvalidDataException(Resources.ProviderCatalog.Nb() + jobId + Resources.ProviderCatalog.aQQ());
        var label = reader.GetString(0);
        // The stored value is treated as UTC ticks; a NULL column leaves recordedAt null instead
        // of failing.
        DateTime? recordedAt = reader.IsDBNull(1) ? null : new DateTime(reader.GetInt64(1), DateTimeKind.Utc);
        var detail = reader.IsDBNull(2) ? null : reader.GetString(2);
        var generation = reader.GetInt32(3);
        var rank = reader.GetInt32(4);
        var total = reader.GetInt32(5);
        var sequence = reader.GetInt64(6);
        double? score = reader.IsDBNull(7) ? null : reader.GetDouble(7);
        var resultKey = reader.IsDBNull(8) ? null : reader.GetString(8);
        Dictionary<string, object>? metadata = null;
        // Metadata is optional, but a non-null blob that fails to deserialize is an error rather
        // than a silent null.
        if (!reader.IsDBNull(9))
        {
            metadata = SqliteSchemaChecker.A<Dictionary<string, object>>((byte[])reader[9])
                ?? throw new InvalidDataException(Resources.ProviderCatalog.Nb() + jobId + Resources.ProviderCatalog.aQq());
        }
        // The first reader is disposed before the second command runs on the same connection; all
        // values needed later have already been copied into locals.
        reader.Dispose();

        OptimizationBacktestResultDto? result = null;
        if (resultKey is not null)
        {
            using var select = connection.CreateCommand();
            select.CommandText = Resources.ProviderCatalog.aQR();
            select.Parameters.AddWithValue(Resources.ProviderCatalog.aQc(), resultKey);
            // ExecuteScalar gives null when no row matches and DBNull for a NULL column; both fail
            // the byte array pattern, so a dangling key is reported together with the key value.
            if (select.ExecuteScalar() is not byte[] payload)
                throw new InvalidDataException(
                    $"{Resources.ProviderCatalog.Nb()}{jobId}{Resources.ProviderCatalog.aQr()}{resultKey}{Resources.ProviderCatalog.WM()}");
            result = SqliteSchemaChecker.A<OptimizationBacktestResultDto>(payload)
                ?? throw new InvalidDataException(Resources.ProviderCatalog.Nb() + jobId + Resources.ProviderCatalog.aQS());
        }

        // Warnings and diagnostics passed in by the caller take precedence; the values stored in
        // the envelope are used only when the caller passes null.
        var persisted = new PersistedResult(
            label,
            recordedAt,
            detail,
            generation,
            rank,
            total,
            sequence,
            score,
            metadata,
            warnings ?? envelope.Warnings,
            diagnostics ?? envelope.GeneticGenerationDiagnostics);
        // The result list and failure classification are passed as defaults, so the rebuilt
        // response carries only the single optional result loaded above.
        return A(envelope, result, default(List<OptimizationBacktestResultDto>), persisted, default(JobFailureClassification?));
    }

    /// <summary>
    /// The returned row and the out metadata are separate dictionaries: the row holds the flattened
    /// response, and metadata comes from the run manifest.
    /// </summary>
    private static Dictionary<string, object?> BuildMetadata(
        BacktestResultResponse response,
        string id,
        out Dictionary<string, object?> metadata)
    {
        var holder = new ResultHolder { A = response };
        Serialize(response);
        // A response without a run manifest is rejected before any row is built, so partial rows
        // are never returned.
        metadata = A(response.RunManifest ?? throw new InvalidDataException(Resources.ProviderCatalog.aQW()));
        var row = new Dictionary<string, object?>
        {
            [Resources.ProviderCatalog.anY()] = Resources.ProviderCatalog.aPG(),
            [Resources.ProviderCatalog.iX()] = id
        };
        // A null, empty or whitespace status is replaced by a fixed fallback, so the status entry
        // is never blank.
        row[Resources.ProviderCatalog.aQw()] = string.IsNullOrWhiteSpace(response.Status) ? Resources.ProviderCatalog.Fv() : response.Status;
        row[Resources.ProviderCatalog.aQX()] = a(response.StartedAt);
        row[Resources.ProviderCatalog.aQx()] = A(response.CompletedAt);
        row[Resources.ProviderCatalog.aPc()] = a(response.BacktestStartDate);
        row[Resources.ProviderCatalog.aPD()] = a(response.BacktestEndDate);
        row[Resources.ProviderCatalog.aQY()] = A(response.StartingEquity);
        row[Resources.ProviderCatalog.aQy()] = A(response.FinalEquity);
        row[Resources.ProviderCatalog.aQZ()] = A(response.TotalReturnPct);
        row[Resources.ProviderCatalog.aQz()] = A(response.MaxDrawdownPct);
        row[Resources.ProviderCatalog.aqA()] = A(response.MaxPositiveEquityDelta);
        row[Resources.ProviderCatalog.aqa()] = A(response.TimeWeightedTradeProfit);
        // Optional nested objects are stored as JSON elements, or as null when absent, using the
        // serializer's registered type info.
        row[Resources.ProviderCatalog.aqB()] = response.CapitalUsageMetrics is null
            ? null
            : JsonSerializer.SerializeToElement(response.CapitalUsageMetrics,
                WelvoroJsonSerializer.GetRequiredTypeInfo<BacktestCapitalUsageMetrics>(apal));
        row[Resources.ProviderCatalog.aqb()] = response.TotalTrades;
        row[Resources.ProviderCatalog.aqC()] = response.WinningTrades;
        row[Resources.ProviderCatalog.aqc()] = response.LosingTrades;
        row[Resources.ProviderCatalog.aqD()] = A(response.WinRate);
        row[Resources.ProviderCatalog.aqd()] = A(response.AverageWin);
        row[Resources.ProviderCatalog.aqE()] = A(response.AverageLoss);
        row[Resources.ProviderCatalog.aqe()] = A(response.ProfitFactor);
        row[Resources.ProviderCatalog.aqF()] = A(response.TotalSwaps);
        row[Resources.ProviderCatalog.aqf()] = A(response.LongSwaps);
        row[Resources.ProviderCatalog.aqG()] = A(response.ShortSwaps);
        row[Resources.ProviderCatalog.aqg()] = response.StoppedEarly;
        row[Resources.ProviderCatalog.aqH()] = response.StopReason;
        row[Resources.ProviderCatalog.aqh()] = A(response.StoppedAt);
        row[Resources.ProviderCatalog.aqI()] = JsonSerializer.SerializeToElement(response.TickQuoteQuality.ToList(),
            WelvoroJsonSerializer.GetRequiredTypeInfo<List<TickQuoteQualityAudit>>(apal));
        row[Resources.ProviderCatalog.aqi()] = JsonSerializer.SerializeToElement(response.RecordedQuoteScenarioAudits.ToList(),
            WelvoroJsonSerializer.GetRequiredTypeInfo<List<RecordedQuoteScenarioAudit>>(apal));
        row[Resources.ProviderCatalog.aqJ()] = JsonSerializer.SerializeToElement(response.PercentageSwapValuationAudits.ToList(),
            WelvoroJsonSerializer.GetRequiredTypeInfo<List<PercentageSwapValuationAudit>>(apal));
        row[Resources.ProviderCatalog.aqj()] = response.TerminalPositionAudit is null
            ? null
            : JsonSerializer.SerializeToElement(response.TerminalPositionAudit,
                WelvoroJsonSerializer.GetRequiredTypeInfo<TerminalPositionAudit>(apal));
        // Missing warnings become an empty list, so this entry is always a list and never null.
        row[Resources.ProviderCatalog.aqK()] = response.Warnings?.ToList() ?? new List<string>();
        row[Resources.ProviderCatalog.aqk()] = response.RunningOn;
        row[Resources.ProviderCatalog.aqL()] = response.RemoteJobId;
        row[Resources.ProviderCatalog.aql()] = response.ExecutionAccountResults
            .Select<BacktestExecutionAccountResultDto, object[]>(A)
            .ToList();
        // The equity curve, trades and orders fall back to empty lists when null, and each item
        // becomes one object array through the holder's projection.
        row[Resources.ProviderCatalog.aOh()] = (response.EquityCurve ?? new List<EquityPointDto>())
            .Select<EquityPointDto, object[]>(holder.apgi)
            .ToList();
        row[Resources.ProviderCatalog.aOI()] = (response.Trades ?? new List<TradeDto>())
            .Select<TradeDto, object[]>(holder.apgj)
            .ToList();
        row[Resources.ProviderCatalog.aOi()] = (response.Orders ?? new List<BacktestOrderDto>())
            .Select<BacktestOrderDto, object[]>(holder.apgk)
            .ToList();
        // Commission settlements and corporate actions have no null fallback, so these collections
        // must be non-null on the response.
        row[Resources.ProviderCatalog.aOJ()] = response.CommissionSettlements
            .Select<CommissionSettlementDto, object[]>(holder.apgl)
            .ToList();
        row[Resources.ProviderCatalog.aOj()] = response.CorporateActions
            .Select<CorporateActionLedgerEntryDto, object[]>(holder.apgm)
            .ToList();
        // The market depth replay data is added to the row last, after every other entry has been
        // set.
        A(row, response.MarketDepthReplay);
        return row;
    }
}
