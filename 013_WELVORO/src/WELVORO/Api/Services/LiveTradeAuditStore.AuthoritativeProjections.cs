/*
 * Stores and reads authoritative projection data in SQLite, scoped by provider, environment and
 * broker account. It serves a newest-first, keyset-paged event feed, a per-operation event
 * history, and session projection records that start pending (state 0) and are later marked
 * completed (state 3). Preparing a record is an idempotent upsert keyed by operation ID that
 * refuses to rebind an ID to a different scope, owner or payload, compared through its SHA-256
 * hash. The write methods hold the shared _lock and every method opens its own connection. The
 * expected flow is to prepare a record, list pending records for the scope, then mark each one
 * completed with the hash it was prepared with.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradeAuditStore
{
    /// <summary>
    /// Returns one page of events for a scope, newest first. To get the next page, pass back the
    /// cursor values from the previous page as beforeEventTimeUtc and beforeEventId.
    /// </summary>
    public AuthoritativeProjectionEventPage GetAuthoritativeProjectionEvents(
        string providerId,
        string environment,
        string brokerAccountId,
        int pageSize = 200,
        DateTime? beforeEventTimeUtc = null,
        string? beforeEventId = null)
    {
        ValidateAuthoritativeSessionScope(providerId, environment, brokerAccountId);
        // Accepts page sizes from 1 to 500 inclusive.
        if (pageSize < 1 || pageSize > 500)
            throw new ArgumentOutOfRangeException(nameof(pageSize), "pageSize must be positive.");
        // The cursor is all or nothing: both values or neither. A whitespace-only event ID counts
        // as absent here.
        if (beforeEventTimeUtc.HasValue != !string.IsNullOrWhiteSpace(beforeEventId))
            throw new ArgumentException("beforeEventTimeUtc and beforeEventId must be supplied together.");
        // Only DateTimeKind.Utc is accepted, because the value is bound as a ToIso string and
        // compared against stored times. Local or Unspecified values are rejected rather than
        // converted.
        if (beforeEventTimeUtc.HasValue && beforeEventTimeUtc.Value.Kind != DateTimeKind.Utc)
            throw new ArgumentException("beforeEventTimeUtc must be UTC.", nameof(beforeEventTimeUtc));
        if (beforeEventId != null)
            ValidateEventId(beforeEventId, nameof(beforeEventId));

        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        // The cursor predicate takes rows strictly older than the cursor, or rows with the same
        // time and a smaller event_id. This matches the ORDER BY tie-breaker, so rows sharing a
        // timestamp are neither skipped nor repeated across pages.
        cmd.CommandText = beforeEventTimeUtc.HasValue
            ? @"SELECT event_id, operation_id, event_type, event_time_utc, provider_id,
                       environment, broker_account_id, payload_json, created_at_utc
                FROM authoritative_projection_events
                WHERE provider_id = @provider_id AND environment = @environment
                  AND broker_account_id = @broker_account_id
                  AND (event_time_utc < @before_time
                       OR (event_time_utc = @before_time AND event_id < @before_event_id))
                ORDER BY event_time_utc DESC, event_id DESC
                LIMIT @page_size;"
            : @"SELECT event_id, operation_id, event_type, event_time_utc, provider_id,
                       environment, broker_account_id, payload_json, created_at_utc
                FROM authoritative_projection_events
                WHERE provider_id = @provider_id AND environment = @environment
                  AND broker_account_id = @broker_account_id
                ORDER BY event_time_utc DESC, event_id DESC
                LIMIT @page_size;";
        cmd.Parameters.AddWithValue("@provider_id", providerId);
        cmd.Parameters.AddWithValue("@environment", environment);
        cmd.Parameters.AddWithValue("@broker_account_id", brokerAccountId);
        // One row beyond the page size is fetched to detect whether another page exists, without a
        // separate COUNT query.
        cmd.Parameters.AddWithValue("@page_size", pageSize + 1);
        if (beforeEventTimeUtc.HasValue)
        {
            cmd.Parameters.AddWithValue("@before_time", ToIso(beforeEventTimeUtc.Value));
            cmd.Parameters.AddWithValue("@before_event_id", beforeEventId);
        }

        var rows = new List<AuthoritativeProjectionEventRecord>(pageSize + 1);
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read()) rows.Add(ReadProjectionEvent(reader));
        }

        // Example: pageSize 200 returns 201 rows, so hasMore is true and the extra row is dropped.
        // The cursor then becomes row 200. With 200 or fewer rows, the cursor fields are null.
        var hasMore = rows.Count > pageSize;
        if (hasMore) rows.RemoveAt(rows.Count - 1);
        var cursor = hasMore ? rows[rows.Count - 1] : null;
        return new AuthoritativeProjectionEventPage(
            rows,
            cursor?.EventTimeUtc,
            cursor?.EventId,
            hasMore);
    }

    /// <summary>
    /// Returns every event carrying this operation ID, oldest first, across all scopes and without
    /// paging.
    /// </summary>
    public IReadOnlyList<AuthoritativeProjectionEventRecord> GetAuthoritativeProjectionEventsByOperationId(string operationId)
    {
        ValidateNonWhitespace(operationId, nameof(operationId));
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"SELECT event_id, operation_id, event_type, event_time_utc, provider_id,
                                   environment, broker_account_id, payload_json, created_at_utc
                            FROM authoritative_projection_events
                            WHERE operation_id = @operation_id
                            ORDER BY event_time_utc, event_id;";
        cmd.Parameters.AddWithValue("@operation_id", operationId);
        using var reader = cmd.ExecuteReader();
        var results = new List<AuthoritativeProjectionEventRecord>();
        while (reader.Read()) results.Add(ReadProjectionEvent(reader));
        return results;
    }

    /// <summary>
    /// Creates a pending projection for an operation, or returns the existing one when the identity
    /// matches. A call that repeats earlier arguments returns the stored record, whatever state it
    /// has reached.
    /// </summary>
    public AuthoritativeSessionProjectionRecord PrepareAuthoritativeSessionProjection(
        string operationId,
        string providerId,
        string environment,
        string brokerAccountId,
        string ownerSessionId,
        string ownerStrategyRunId,
        byte[] executionProto)
    {
        ValidateNonWhitespace(operationId, nameof(operationId));
        ValidateAuthoritativeSessionScope(providerId, environment, brokerAccountId);
        ValidateNonWhitespace(ownerSessionId, nameof(ownerSessionId));
        ValidateNonWhitespace(ownerStrategyRunId, nameof(ownerStrategyRunId));
        // ToArray copies the caller's array, so later changes by the caller cannot alter the bytes
        // that are hashed, stored and compared. A null payload throws.
        executionProto = executionProto?.ToArray()
            ?? throw new ArgumentNullException(nameof(executionProto));
        var executionSize = executionProto.Length;
        // The payload must be 1 to 262144 bytes long.
        if (executionSize == 0 || executionSize > 262144)
            throw new ArgumentOutOfRangeException(nameof(executionProto));
        var executionSha256 = SHA256.HashData(executionProto);

        // The lock makes the upsert and its read-back one step with respect to the other locked
        // writers in this class.
        lock (_lock)
        {
            using var connection = OpenConnection();
            using var cmd = connection.CreateCommand();
            // A new ID is inserted with execution_state 0. For an existing ID, the update fires
            // only when every identity column and the payload match, and it touches nothing but
            // updated_at_utc, so the state is never reset. On a mismatch the row is left
            // unchanged, and the check below catches it.
            cmd.CommandText = @"INSERT INTO authoritative_session_projections (
                                operation_id, provider_id, environment, broker_account_id,
                                owner_session_id, owner_strategy_run_id, execution_proto, execution_sha256,
                                execution_state, client_order_id, broker_order_id,
                                failure_result_code, failure_message, created_at_utc, updated_at_utc
                            ) VALUES (
                                @operation_id, @provider_id, @environment, @broker_account_id,
                                @owner_session_id, @owner_strategy_run_id, @execution_proto, @execution_sha256,
                                0, NULL, NULL, NULL, NULL, @now, @now
                            )
                            ON CONFLICT(operation_id) DO UPDATE SET
                                updated_at_utc = excluded.updated_at_utc
                            WHERE provider_id = excluded.provider_id
                              AND environment = excluded.environment
                              AND broker_account_id = excluded.broker_account_id
                              AND owner_session_id = excluded.owner_session_id
                              AND owner_strategy_run_id = excluded.owner_strategy_run_id
                              AND execution_proto = excluded.execution_proto
                              AND execution_sha256 = excluded.execution_sha256;";
            cmd.Parameters.AddWithValue("@operation_id", operationId);
            cmd.Parameters.AddWithValue("@provider_id", providerId);
            cmd.Parameters.AddWithValue("@environment", environment);
            cmd.Parameters.AddWithValue("@broker_account_id", brokerAccountId);
            cmd.Parameters.AddWithValue("@owner_session_id", ownerSessionId);
            cmd.Parameters.AddWithValue("@owner_strategy_run_id", ownerStrategyRunId);
            cmd.Parameters.AddWithValue("@execution_proto", executionProto);
            cmd.Parameters.AddWithValue("@execution_sha256", executionSha256);
            cmd.Parameters.AddWithValue("@now", ToIso(DateTime.UtcNow));
            cmd.ExecuteNonQuery();

            // The row is read back on the same connection to see what is actually stored, whether
            // it was just inserted or already existed.
            var prepared = GetAuthoritativeSessionProjection(connection, operationId)
                ?? throw new InvalidDataException("authoritative projection record was not persisted");
            // Identity is compared by scope, owner and payload hash. A different hash means the
            // operation ID already belongs to another execution.
            if (prepared.ProviderId != providerId ||
                prepared.Environment != environment ||
                prepared.BrokerAccountId != brokerAccountId ||
                prepared.OwnerSessionId != ownerSessionId ||
                prepared.OwnerStrategyRunId != ownerStrategyRunId ||
                !prepared.ExecutionSha256.AsSpan().SequenceEqual(executionSha256))
            {
                throw new InvalidDataException(
                    "authoritative operation ID is already bound to a different execution identity: "
                    + operationId);
            }

            // A record that has left the pending state is returned as is, without comparing its
            // stored payload.
            if (prepared.State != AuthoritativeSessionProjectionState.Pending)
                return prepared;

            // A pending record must still hold the exact payload bytes, not just a matching hash,
            // before it is handed back for execution.
            if (prepared.ExecutionProto is null ||
                !prepared.ExecutionProto.AsSpan().SequenceEqual(executionProto))
            {
                throw new InvalidDataException(
                    "pending authoritative projection record has an inconsistent execution payload: "
                    + operationId);
            }

            return prepared;
        }
    }

    /// <summary>
    /// Lists records still in state 0 for a scope, oldest created first, with operation ID breaking
    /// ties. The query selects neither execution_proto nor execution_sha256.
    /// </summary>
    public IReadOnlyList<AuthoritativeSessionProjectionRecord> GetPendingAuthoritativeSessionProjections(
        string providerId,
        string environment,
        string brokerAccountId)
    {
        ValidateAuthoritativeSessionScope(providerId, environment, brokerAccountId);
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"SELECT operation_id, provider_id, environment, broker_account_id,
                                   owner_session_id, owner_strategy_run_id, execution_state,
                                   client_order_id, broker_order_id,
                                   created_at_utc, updated_at_utc, failure_result_code, failure_message
                            FROM authoritative_session_projections
                            WHERE provider_id = @provider_id
                              AND environment = @environment
                              AND broker_account_id = @broker_account_id
                              AND execution_state = 0
                            ORDER BY created_at_utc, operation_id;";
        cmd.Parameters.AddWithValue("@provider_id", providerId);
        cmd.Parameters.AddWithValue("@environment", environment);
        cmd.Parameters.AddWithValue("@broker_account_id", brokerAccountId);
        using var reader = cmd.ExecuteReader();
        var results = new List<AuthoritativeSessionProjectionRecord>();
        while (reader.Read()) results.Add(ReadAuthoritativeSessionProjection(reader));
        return results;
    }

    /// <summary>
    /// Moves a record to state 3 only when both the operation ID and the stored hash match. No
    /// starting state is required, so an already-completed record is simply updated again.
    /// </summary>
    public void MarkAuthoritativeSessionProjectionCompleted(string operationId, byte[] executionSha256)
    {
        ValidateNonWhitespace(operationId, nameof(operationId));
        ValidateSha256(executionSha256, nameof(executionSha256));
        lock (_lock)
        {
            using var connection = OpenConnection();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"UPDATE authoritative_session_projections
                                SET execution_state = 3, updated_at_utc = @now
                                WHERE operation_id = @operation_id
                                  AND execution_sha256 = @execution_sha256;";
            cmd.Parameters.AddWithValue("@operation_id", operationId);
            cmd.Parameters.AddWithValue("@execution_sha256", executionSha256);
            cmd.Parameters.AddWithValue("@now", ToIso(DateTime.UtcNow));
            // If zero rows are affected, because the ID is unknown or the hash differs, the same
            // error is raised.
            if (cmd.ExecuteNonQuery() != 1)
                throw new InvalidDataException(
                    "authoritative projection record does not exist: " + operationId);
        }
    }
}
