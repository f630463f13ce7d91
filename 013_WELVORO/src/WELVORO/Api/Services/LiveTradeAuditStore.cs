/*
 * Records live strategy runs in a SQLite audit database and purges old terminal trade-attempt
 * rows. Each write takes the SqliteWriteSync lock, opens its own connection through Open, and
 * disposes it before the lock is released, so writes guarded by that lock run one at a time.
 * RegisterStrategyRun creates a run row and returns its generated id. Callers then pass that id to
 * UpdateStrategyRunStatus, UpdateStrategyRunRequest or the batched UpdateStrategyRunStatuses.
 * Timestamps are written through Ticks, and all SQL text and parameter names come from
 * Localization.Messages. PurgeExpiredRows logs and swallows its own failures, while the run
 * methods have no catch and let SQLite errors reach the caller.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradeAuditStore
{
    private const string AuditTag = "live-trade-audit-current-broker-deal-terminal-compaction-20260714";
    /// <summary>
    /// These work out to 1,048,576 bytes (1 MiB), 4,194,304 bytes (4 MiB) and 262,144 bytes (256
    /// KiB), plus a row count of 10,000. They are internal so the rest of the assembly can share
    /// them.
    /// </summary>
    internal const int MebibyteLimit = 1024 * 1024;
    internal const int FourMebibyteLimit = 4 * 1024 * 1024;
    internal const int BatchRowLimit = 10_000;
    internal const int QuarterMebibyteLimit = 256 * 1024;
    private readonly string connectionString;
    private readonly ILogger<LiveTradeAuditStore> logger;

    /// <summary>
    /// Deletes terminal trade-attempt rows in two statements on one connection. Both run under the
    /// write lock so they cannot interleave with the run writes below.
    /// </summary>
    private void PurgeExpiredRows(int? retentionDays)
    {
        // A null, zero or negative retention turns purging off entirely, and no connection is
        // opened.
        if (retentionDays is not > 0) return;
        lock (SqliteWriteSync)
        {
            // Everything after the lock sits in this try, so a failed open or delete is only
            // logged as a warning and the caller carries on.
            try
            {
                // With retentionDays = 30, the cutoff is the current UTC time minus 30 days, and
                // that instant is passed to the SQL as Ticks.
                var cutoffUtc = DateTime.UtcNow.AddDays(-retentionDays.Value);
                using var connection = Open();
                // The unreferenced-row pass runs first and is given no cutoff parameter, so it is
                // not limited by the retention window.
                using (var orphanCommand = connection.CreateCommand())
                {
                    orphanCommand.CommandText = Localization.Messages.LiveTradeAuditUnreferencedTerminalTradeAttemptPurgeSql();
                    orphanCommand.ExecuteNonQuery();
                }
                using var command = connection.CreateCommand();
                command.CommandText = Localization.Messages.LiveTradeAuditTerminalTradeAttemptPurgeSql();
                command.Parameters.AddWithValue(Localization.Messages.LiveTradeAuditPurgeCutoffParameterName(), Ticks(cutoffUtc));
                // ExecuteNonQuery returns the number of rows the cutoff statement removed. The
                // orphan pass's count is not captured.
                var deleted = command.ExecuteNonQuery();
                // Only a purge that actually removed rows writes an information entry, so idle
                // runs leave no log noise.
                if (deleted > 0)
                    logger.LogInformation(Localization.Messages.LiveTradeAuditBoundedTerminalPurgeCompletionMessage(),
                        deleted, cutoffUtc, retentionDays.Value);
            }
            catch (Exception ex) { logger.LogWarning(ex, Localization.Messages.LiveTradeAuditPurgeFailureMessage()); }
        }
    }
    public const string FleetRunAlgorithmName = "WELVORO fleet risk";
    public const string FleetRunSymbol = "*";

    /// <summary>
    /// Inserts or upserts one run row and returns the new id for later status and request updates.
    /// </summary>
    public string RegisterStrategyRun(
        LiveSessionStartRequest request,
        string sessionId,
        string portfolioId,
        string strategyKey,
        long accountId,
        string accountCode,
        bool isDemo,
        string runOn,
        DateTime startedAtUtc,
        string status,
        string strategyCode,
        string? strategyCodePath,
        string? strategyCodeHash)
    {
        // The prefix and formatted Guid are joined and then cut to their first 15 characters. Only
        // the Guid characters that fit after the prefix end up in the id. A combined string
        // shorter than 15 characters would make the range throw.
        var id = $"{Localization.Messages.LiveStrategyRunIdPrefix()}{Guid.NewGuid().ToString(Localization.Messages.LiveStrategyRunIdFormat())}"[..15];
        // A null parameter dictionary is stored as a serialized empty dictionary rather than null.
        // Both payloads are serialized before taking the lock, so the lock covers only database
        // work.
        var parameters = SerializeAuditPayload(request.Parameters ?? new Dictionary<string, object>());
        // The stored request copy is the one returned by RedactSecrets, not the raw request.
        var redacted = SerializeAuditPayload(LiveSettingsStore.RedactSecrets(request));
        lock (SqliteWriteSync)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = Localization.Messages.LiveStrategyRunRegistrationUpsertSql();
            // One timestamp feeds both the registered and updated columns, so a fresh row has
            // equal values in each.
            var updatedUtc = DateTime.UtcNow;
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunIdParameterName(), id);
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunSessionIdParameterName(), sessionId);
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunPortfolioIdParameterName(), NullIfWhiteSpace(portfolioId));
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunStrategyKeyParameterName(), NullIfWhiteSpace(strategyKey));
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunAccountCodeParameterName(), NullIfWhiteSpace(accountCode));
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunAccountIdParameterName(), accountId);
            // The flag is stored as the integer 1 or 0.
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunIsDemoParameterName(), isDemo ? 1 : 0);
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunAlgorithmParameterName(), request.Algorithm);
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunSymbolParameterName(), request.Symbol);
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunResolutionParameterName(), request.DataResolution);
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunParametersJsonParameterName(), parameters);
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunRedactedRequestJsonParameterName(), redacted);
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunRunOnParameterName(), NullIfWhiteSpace(runOn));
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunStrategyCodeParameterName(), NullIfWhiteSpace(strategyCode));
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunStrategyCodePathParameterName(), NullIfWhiteSpace(strategyCodePath));
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunStrategyCodeHashParameterName(), NullIfWhiteSpace(strategyCodeHash));
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunStatusParameterName(), status);
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunStartedAtUtcParameterName(), Ticks(startedAtUtc));
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunRegisteredAtUtcParameterName(), Ticks(updatedUtc));
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunUpdatedAtUtcParameterName(), Ticks(updatedUtc));
            command.ExecuteNonQuery();
        }

        return id;
    }

    /// <summary>
    /// Sets status, optional milestone times and error for one run. The affected-row count is not
    /// checked, so an unknown id raises no error here.
    /// </summary>
    public void UpdateStrategyRunStatus(
        string strategyRunId,
        string status,
        DateTime? warmupCompletedAtUtc,
        DateTime? completedAtUtc,
        string? error)
    {
        lock (SqliteWriteSync)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = Localization.Messages.LiveStrategyRunStatusUpdateSql();
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunIdParameterName(), strategyRunId);
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunStatusParameterName(), status);
            // Null milestone times go through the nullable Ticks overload.
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunWarmupCompletedAtUtcParameterName(), Ticks(warmupCompletedAtUtc));
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunCompletedAtUtcParameterName(), Ticks(completedAtUtc));
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunErrorParameterName(), NullIfWhiteSpace(error));
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunUpdatedAtUtcParameterName(), Ticks(DateTime.UtcNow));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Replaces only the stored redacted request and the updated time of an existing run.
    /// </summary>
    public void UpdateStrategyRunRequest(string strategyRunId, LiveSessionStartRequest request)
    {
        // Arguments are validated before any serialization or locking takes place.
        ArgumentException.ThrowIfNullOrWhiteSpace(strategyRunId, Localization.Messages.StrategyRunIdArgumentName());
        ArgumentNullException.ThrowIfNull(request, Localization.Messages.RequestArgumentName());
        var redacted = SerializeAuditPayload(LiveSettingsStore.RedactSecrets(request));
        lock (SqliteWriteSync)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = Localization.Messages.LiveStrategyRunRequestUpdateSql();
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunIdParameterName(), strategyRunId);
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunRedactedRequestJsonParameterName(), redacted);
            command.Parameters.AddWithValue(Localization.Messages.LiveStrategyRunUpdatedAtUtcParameterName(), Ticks(DateTime.UtcNow));
            // Exactly one row must change; a count of 0 throws with the run id in the message. The
            // using declarations still dispose the connection when this throws.
            if (command.ExecuteNonQuery() != 1)
                throw new InvalidOperationException(Localization.Messages.LiveStrategyRunUnavailablePrefix() + strategyRunId + Localization.Messages.LiveStrategyRunUnavailableSuffix());
        }
    }

    /// <summary>
    /// Applies many status updates in one transaction using a single reused command.
    /// </summary>
    public void UpdateStrategyRunStatuses(IReadOnlyList<(string Id, string Status, DateTime? WarmupCompletedAtUtc, DateTime? CompletedAtUtc, string? Error)> updates)
    {
        // An empty list returns before opening a connection.
        if (updates.Count == 0) return;
        lock (SqliteWriteSync)
        {
            using var connection = Open();
            // If any update throws, Commit is never reached and disposing the transaction rolls
            // back every update in the batch.
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = Localization.Messages.LiveStrategyRunStatusUpdateSql();
            // The parameters are created once and only their values change per row, which avoids
            // rebuilding the command for each update.
            var id = command.Parameters.Add(Localization.Messages.LiveStrategyRunIdParameterName(), SqliteType.Text);
            var status = command.Parameters.Add(Localization.Messages.LiveStrategyRunStatusParameterName(), SqliteType.Text);
            var warmup = command.Parameters.Add(Localization.Messages.LiveStrategyRunWarmupCompletedAtUtcParameterName(), SqliteType.Text);
            var completed = command.Parameters.Add(Localization.Messages.LiveStrategyRunCompletedAtUtcParameterName(), SqliteType.Text);
            var error = command.Parameters.Add(Localization.Messages.LiveStrategyRunErrorParameterName(), SqliteType.Text);
            var updatedAt = command.Parameters.Add(Localization.Messages.LiveStrategyRunUpdatedAtUtcParameterName(), SqliteType.Text);
            // The time is taken once, so every row in the batch gets the same updated timestamp.
            var updatedAtUtc = Ticks(DateTime.UtcNow);
            foreach (var update in updates)
            {
                id.Value = update.Id;
                status.Value = update.Status;
                warmup.Value = Ticks(update.WarmupCompletedAtUtc);
                completed.Value = Ticks(update.CompletedAtUtc);
                error.Value = NullIfWhiteSpace(update.Error);
                updatedAt.Value = updatedAtUtc;
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }
    }
}
