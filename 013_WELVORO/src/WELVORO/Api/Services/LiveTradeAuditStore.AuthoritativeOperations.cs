/*
 * Reads and updates audit and recovery records in a SQLite store, scoped either to a strategy run
 * plus its ancestors or to one provider account. Two lookups walk a recovery chain by following
 * parent_strategy_run_id links in session_records, collecting broker order ids or external
 * allocation adjustments for each run they visit. MarkAuthoritativeOperationApplied moves a
 * recovery operation from Committed to Applied inside a transaction held under
 * _recoveryOperationLock, verifying the applied projection before commit and rolling back on any
 * exception. GetPendingAuthoritativeOperations lists operations still in Committed or Applying
 * state for one provider scope, oldest first.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using WELVORO.Engine;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradeAuditStore
{
    /// <summary>
    /// Returns the union of broker order ids for a run and all its ancestors; for run C with parent
    /// B and grandparent A, ids from C, B and A are merged, and an id repeated across runs appears
    /// once.
    /// </summary>
    public HashSet<long> GetBrokerOrderIdsForRecoveryChain(string strategyRunId)
    {
        // A blank id returns an empty set without opening a connection.
        if (string.IsNullOrWhiteSpace(strategyRunId))
            return new HashSet<long>();

        var result = new HashSet<long>();
        using var conn = Open();
        // The seen set stops the walk on a cycle: if A's parent is B and B's parent is A, the walk
        // ends when Add returns false for A on the second visit.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var current = strategyRunId;

        while (!string.IsNullOrWhiteSpace(current) && seen.Add(current))
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = """
SELECT broker_order_id
FROM trade_audit_log
WHERE strategy_run_id = @sid
  AND broker_order_id IS NOT NULL;
""";
                cmd.Parameters.AddWithValue("@sid", current);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    result.Add(reader.GetInt64(0));
            }

            using var cmd2 = conn.CreateCommand();
            cmd2.CommandText = "SELECT parent_strategy_run_id FROM session_records WHERE strategy_run_id = @sid;";
            cmd2.Parameters.AddWithValue("@sid", current);
            // A run with no session row, a NULL parent or a non-string value yields null here,
            // which ends the loop.
            var next = cmd2.ExecuteScalar() as string;
            current = next ?? null;
        }

        return result;
    }

    // === Correctness: external runtime-capital adjustments directly affecting recovery chain ===
    public IReadOnlyList<ExternalAllocationAdjustmentAuditEntry> GetExternalAllocationAdjustmentsForRecoveryChain(string strategyRunId)
    {
        // Walks the same parent chain as the order-id lookup; results list the starting run's
        // entries first, then each ancestor's, and within one run they are ordered by source
        // sequence index. A blank id returns an empty list.
        if (string.IsNullOrWhiteSpace(strategyRunId))
            return Array.Empty<ExternalAllocationAdjustmentAuditEntry>();

        var results = new List<ExternalAllocationAdjustmentAuditEntry>();
        using var conn = Open();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var current = strategyRunId;

        while (!string.IsNullOrWhiteSpace(current) && seen.Add(current))
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = """
SELECT strategy_run_id, terminal_type, target_allocation_mode, resource_delta_mode, reason,
       source_zero_based_sequence_index, previous_target_allocation_balance,
       target_allocation_amount, absolute_exposure_limit,
       effective_from_utc, resulting_target_allocation_balance, resulting_broker_equity,
       resulting_high_water_mark, broker_timestamp_raw, evidence_json
FROM external_allocation_adjustment_audit_events
WHERE strategy_run_id = @sid
ORDER BY source_zero_based_sequence_index ASC;
""";
                cmd.Parameters.AddWithValue("@sid", current);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Reason, resulting equity, high-water mark, remaining liability, broker
                    // timestamp, operation id and sourceLocalId come from keys in evidence_json
                    // rather than from columns. A NULL resource_delta_mode becomes "none", a NULL
                    // target amount becomes 0, and a NULL resulting balance falls back to the raw
                    // target amount, which may itself be null. sourceLocalId is read as a decimal
                    // and cast to long, so 12.7 becomes 12.
                    var evidence = GetNullableString(reader, "evidence_json");
                    results.Add(new ExternalAllocationAdjustmentAuditEntry(
                        reader.GetString(reader.GetOrdinal("strategy_run_id")),
                        reader.GetString(reader.GetOrdinal("terminal_type")),
                        reader.GetString(reader.GetOrdinal("target_allocation_mode")),
                        GetNullableString(reader, "resource_delta_mode") ?? "none",
                        ReadNullableStringMetadata(evidence, "reason"),
                        reader.GetInt64(reader.GetOrdinal("source_zero_based_sequence_index")),
                        GetNullableString(reader, "broker_timestamp_raw"),
                        ReadNullableDecimalColumn(reader, "target_allocation_amount") ?? 0m,
                        ReadNullableInt64Column(reader, "absolute_exposure_limit"),
                        ReadNullableDecimalColumn(reader, "resulting_target_allocation_balance") ?? ReadNullableDecimalColumn(reader, "target_allocation_amount"),
                        GetUtcDateTime(reader, "effective_from_utc"),
                        ReadNullableDecimalMetadata(evidence, "resultingBrokerEquity"),
                        ReadNullableDecimalMetadata(evidence, "resultingHighWaterMark"),
                        ReadNullableDecimalMetadata(evidence, "relevantRemainingLiability"),
                        ReadNullableStringMetadata(evidence, "brokerTimestampUtc"),
                        ReadNullableStringMetadata(evidence, "brokerOperationId"),
                        ReadNullableDecimalMetadata(evidence, "sourceLocalId") is { } sourceLocalId
                            ? (long?)sourceLocalId
                            : null));
                }
            }
            using var cmd2 = conn.CreateCommand();
            cmd2.CommandText = "SELECT parent_strategy_run_id FROM session_records WHERE strategy_run_id = @sid;";
            cmd2.Parameters.AddWithValue("@sid", current);
            var next = cmd2.ExecuteScalar() as string;
            // A null parent ends the walk after this run.
            current = next;
        }

        return results;
    }
    /// <summary>
    /// Records that a Committed operation has been applied, storing the applied projection JSON and
    /// its hash, and returns the stored record.
    /// </summary>
    public AuthoritativeOperationRecord MarkAuthoritativeOperationApplied(
        string operationId,
        string? appliedProjectionJson,
        byte[]? appliedProjectionSha256)
    {
        RequireNonWhitespace(operationId, nameof(operationId));

        // The hash is copied so that changes to the caller's array after this point cannot affect
        // what is validated and stored.
        byte[]? copiedAppliedSha256 = appliedProjectionSha256?.ToArray();
        RequireOptionalSha256(copiedAppliedSha256, "Applied projection SHA-256 must be exactly 32 bytes.");
        // 4194304 bytes is a 4 MiB cap on the UTF-8 size of the JSON.
        RequireUtf8Max(appliedProjectionJson, 4194304, "Applied projection JSON exceeds the configured UTF-8 byte limit.");
        RequireAppliedProofPair(appliedProjectionJson, copiedAppliedSha256, "Applied projection JSON exceeds the configured UTF-8 byte limit.", "Applied projection SHA-256 must be exactly 32 bytes.");

        // The process-wide lock plus the transaction opened by BeginImmediateRecovery keep the
        // load, the state check, the update and the verification together, so they commit or roll
        // back as one unit.
        lock (_recoveryOperationLock)
        {
            using var conn = Open();
            BeginImmediateRecovery(conn);
            // Any exception, including a failed verification after the update, rolls the
            // transaction back and is rethrown, so a half-marked operation is never committed.
            try
            {
                // An unknown operation id throws and so rolls back.
                var operation = LoadAuthoritativeOperationByIdCore(conn, operationId)
                    ?? throw new InvalidDataException($"Authoritative operation '{operationId}' is not present.");

                // MarkApplied is idempotent only for identical proof.
                if (operation.State is AuthoritativeOperationState.Applied or AuthoritativeOperationState.Compensated)
                {
                    // A repeated call on an Applied or Compensated operation writes nothing: it
                    // checks that the proof matches, re-verifies the projection, commits and
                    // returns the stored record.
                    EnsureSameAppliedProof(operation, appliedProjectionJson, copiedAppliedSha256);
                    VerifyAppliedProjection(conn, operation, appliedProjectionJson);
                    CommitRecoveryTransaction(conn);
                    return operation;
                }

                using (var cmd = conn.CreateCommand())
                {
                    // The state = 'Committed' condition means only a Committed row can change; an
                    // operation in Applying or any other state matches zero rows, and the count
                    // check below throws.
                    cmd.CommandText = """
UPDATE authoritative_recovery_operations
SET state = 'Applied',
    applied_at_utc = @applied,
    applied_projection_json = @json,
    applied_projection_sha256 = @sha
WHERE operation_id = @operationId AND state = 'Committed';
""";
                    cmd.Parameters.AddWithValue("@operationId", operationId);
                    cmd.Parameters.AddWithValue("@applied", RequireUtc(DateTime.UtcNow));
                    cmd.Parameters.AddWithValue("@json", appliedProjectionJson);
                    cmd.Parameters.AddWithValue("@sha", copiedAppliedSha256);
                    if (cmd.ExecuteNonQuery() != 1)
                        throw new InvalidDataException($"Authoritative operation '{operationId}' could not be marked applied.");
                }
                // Reloading returns the record as persisted, including the new applied time, and
                // that record is what gets verified.
                var applied = LoadAuthoritativeOperationByIdCore(conn, operationId)
                    ?? throw new InvalidDataException($"Authoritative operation '{operationId}' disappeared after applied commit.");
                VerifyAppliedProjection(conn, applied, appliedProjectionJson);
                CommitRecoveryTransaction(conn);
                return applied;
            }
            catch { RollbackRecoveryTransaction(conn); throw; }
        }
    }

    /// <summary>
    /// Returns unfinished operations (Committed or Applying) for one provider, environment and
    /// account after validating the scope; ties on creation time are ordered by operation id, so
    /// repeated calls return the same order.
    /// </summary>
    public IReadOnlyList<AuthoritativeOperationRecord> GetPendingAuthoritativeOperations(string providerId, string environment, string brokerAccountId)
    {
        RequireProviderScope(providerId, environment, brokerAccountId);
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT operation_id, operation_type, provider_id, provider_environment, broker_account_id,
    strategy_run_id, parent_strategy_run_id, state, created_at_utc, applying_at_utc,
    committed_at_utc, applied_at_utc, compensated_at_utc, apply_attempt_count,
    last_apply_error, last_apply_error_at_utc, requested_projection_json,
    requested_projection_sha256, persisted_snapshot_revision, persisted_snapshot_canonical_json,
    persisted_snapshot_sha256, applied_projection_json, applied_projection_sha256
FROM authoritative_recovery_operations
WHERE provider_id = @providerId
  AND provider_environment = @environment
  AND broker_account_id = @brokerAccountId
  AND state IN ('Committed', 'Applying')
ORDER BY created_at_utc ASC, operation_id ASC;
""";
        cmd.Parameters.AddWithValue("@providerId", providerId);
        cmd.Parameters.AddWithValue("@environment", environment);
        cmd.Parameters.AddWithValue("@brokerAccountId", brokerAccountId);
        var results = new List<AuthoritativeOperationRecord>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            results.Add(MapAuthoritativeOperation(reader));
        return results;
    }
}
