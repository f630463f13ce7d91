/*
 * Keeps authoritative recovery operations in an SQLite table and reads them back. An operation is
 * prepared once under its id and stored as Committed; a repeat prepare must match the stored row.
 * Once the operation is Applied or Compensated, publishing adds its single projection event and
 * stamps the time. Each write runs under _recoveryOperationLock inside a BEGIN IMMEDIATE
 * transaction, which is rolled back on any error and then rethrown. The remaining helpers validate
 * hashes, UTF-8 sizes and UTC times, and read nullable columns. They also parse metadata JSON and
 * build a running profit curve.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace WELVORO.Api.Services;

/// <summary>
/// The audit store's authoritative operations: the table, preparing and publishing an operation,
/// its transaction, and its checks and readers.
/// </summary>
public sealed partial class LiveTradeAuditStore
{
    /// <summary>
    /// Serializes prepare and publish within this process; the SQLite write lock taken by BEGIN
    /// IMMEDIATE covers other connections.
    /// </summary>
    private readonly object _recoveryOperationLock = new();

    /// <summary>
    /// operation_id is the primary key, so one row exists per operation; the time columns hold
    /// text, and hashes and states are stored beside the payload.
    /// </summary>
    private const string RecoveryOperationsSchemaSql = """
        CREATE TABLE IF NOT EXISTS authoritative_recovery_operations (
            operation_id TEXT PRIMARY KEY, operation_type TEXT NOT NULL, payload_sha256 BLOB NOT NULL,
            provider_id TEXT NOT NULL, provider_environment TEXT NOT NULL, broker_account_id TEXT NOT NULL,
            account_currency TEXT NOT NULL, balance_version INTEGER, resulting_account_balance TEXT,
            balance_event_time_utc TEXT, event_time_utc TEXT NOT NULL, native_pre_revision INTEGER NOT NULL,
            native_post_revision INTEGER NOT NULL, pre_state_sha256 BLOB NOT NULL, post_state_sha256 BLOB NOT NULL,
            payload_json TEXT NOT NULL, strategy_run_id TEXT, parent_strategy_run_id TEXT, state TEXT NOT NULL,
            created_at_utc TEXT NOT NULL, updated_at_utc TEXT NOT NULL, applying_at_utc TEXT, committed_at_utc TEXT,
            applied_at_utc TEXT, compensated_at_utc TEXT, published_at_utc TEXT, apply_attempt_count INTEGER NOT NULL DEFAULT 0,
            last_apply_error TEXT, last_apply_error_at_utc TEXT, requested_projection_json TEXT,
            requested_projection_sha256 BLOB, persisted_snapshot_revision INTEGER,
            persisted_snapshot_canonical_json TEXT, persisted_snapshot_sha256 BLOB,
            applied_projection_json TEXT, applied_projection_sha256 BLOB);
        """;

    /// <summary>
    /// Stores a prepared operation as Committed. Preparing the same operation again returns the
    /// stored record when every field matches and throws when any differs.
    /// </summary>
    public AuthoritativeOperationRecord PrepareAuthoritativeOperation(AuthoritativeOperationPrepareRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Validation runs before the lock and the connection, so a bad request never opens a
        // transaction.
        ValidatePrepareRequest(request);
        lock (_recoveryOperationLock)
        {
            using var conn = Open();
            // BEGIN IMMEDIATE takes the write lock before the existence check, so no other writer
            // can insert the same id between the read and the insert.
            BeginImmediateRecovery(conn);
            try
            {
                var existing = LoadAuthoritativeOperationByIdCore(conn, request.OperationId);
                if (existing is not null)
                {
                    // A repeat prepare with any differing field throws, and the catch below rolls
                    // the transaction back.
                    EnsureRecordMatchesRequest(existing, request);
                    // The transaction is committed even though nothing changed, so it does not
                    // stay open.
                    CommitRecoveryTransaction(conn);
                    return existing;
                }

                // One timestamp fills created, updated and committed, so a new row has all three
                // equal.
                var now = RequireUtc(DateTime.UtcNow);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = """
                        INSERT INTO authoritative_recovery_operations (
                            operation_id, operation_type, payload_sha256, provider_id, provider_environment,
                            broker_account_id, account_currency, balance_version, resulting_account_balance,
                            balance_event_time_utc, event_time_utc, native_pre_revision, native_post_revision,
                            pre_state_sha256, post_state_sha256, payload_json, state, created_at_utc,
                            updated_at_utc, committed_at_utc)
                        VALUES (
                            @operationId, @kind, @payloadSha, @providerId, @environment, @brokerAccountId,
                            @currency, @balanceVersion, @balance, @balanceTime, @eventTime, @preRevision,
                            @postRevision, @preSha, @postSha, @payload, 'Committed', @now, @now, @now);
                        """;
                    cmd.Parameters.AddWithValue("@operationId", request.OperationId);
                    cmd.Parameters.AddWithValue("@kind", request.OperationKind);
                    cmd.Parameters.AddWithValue("@payloadSha", request.PayloadSha256);
                    cmd.Parameters.AddWithValue("@providerId", request.ProviderId);
                    cmd.Parameters.AddWithValue("@environment", request.Environment);
                    cmd.Parameters.AddWithValue("@brokerAccountId", request.BrokerAccountId);
                    cmd.Parameters.AddWithValue("@currency", request.AccountCurrency);
                    cmd.Parameters.AddWithValue("@balanceVersion", DbValue(request.BalanceVersion));
                    // The balance is written as invariant-culture text, so the decimal separator
                    // does not depend on the machine; 1234.5 is stored as "1234.5".
                    cmd.Parameters.AddWithValue("@balance", DbValue(request.ResultingAccountBalance?.ToString(CultureInfo.InvariantCulture)));
                    cmd.Parameters.AddWithValue("@balanceTime", ToDbUtc(request.BalanceEventTimeUtc));
                    cmd.Parameters.AddWithValue("@eventTime", Utc(request.EventTimeUtc));
                    cmd.Parameters.AddWithValue("@preRevision", request.NativePreRevision);
                    cmd.Parameters.AddWithValue("@postRevision", request.NativePostRevision);
                    cmd.Parameters.AddWithValue("@preSha", request.PreStateSha256);
                    cmd.Parameters.AddWithValue("@postSha", request.PostStateSha256);
                    cmd.Parameters.AddWithValue("@payload", request.PayloadJson);
                    cmd.Parameters.AddWithValue("@now", now);
                    cmd.ExecuteNonQuery();
                }

                // The row is read back so the caller gets the record as stored and mapped, not the
                // request.
                var prepared = LoadAuthoritativeOperationByIdCore(conn, request.OperationId)
                    ?? throw new InvalidDataException($"Authoritative operation '{request.OperationId}' disappeared after prepare.");
                CommitRecoveryTransaction(conn);
                return prepared;
            }
            catch { RollbackRecoveryTransaction(conn); throw; }
        }
    }

    /// <summary>
    /// Publishes an applied operation: its one projection event (the operation's kind, time and
    /// payload) is written once; publishing again writes nothing.
    /// </summary>
    public void MarkAuthoritativeOperationPublished(string operationId)
    {
        RequireNonWhitespace(operationId, nameof(operationId));
        lock (_recoveryOperationLock)
        {
            using var conn = Open();
            BeginImmediateRecovery(conn);
            try
            {
                var now = RequireUtc(DateTime.UtcNow);
                using var cmd = conn.CreateCommand();
                // The event id is the operation id, so if that id is unique a repeat publish is
                // ignored instead of failing; the SELECT only yields a row for an Applied or
                // Compensated operation.
                cmd.CommandText = """
                    INSERT OR IGNORE INTO authoritative_projection_events (
                        event_id, operation_id, event_type, event_time_utc, provider_id, environment,
                        broker_account_id, payload_json, created_at_utc)
                    SELECT operation_id, operation_id, operation_type, event_time_utc, provider_id,
                           provider_environment, broker_account_id, payload_json, @now
                    FROM authoritative_recovery_operations
                    WHERE operation_id = @operationId AND state IN ('Applied', 'Compensated');
                    """;
                cmd.Parameters.AddWithValue("@operationId", operationId);
                cmd.Parameters.AddWithValue("@now", now);
                cmd.ExecuteNonQuery();
                using var published = conn.CreateCommand();
                // COALESCE keeps the first publish time on later calls.
                published.CommandText = """
                    UPDATE authoritative_recovery_operations SET published_at_utc = COALESCE(published_at_utc, @now)
                    WHERE operation_id = @operationId AND state IN ('Applied', 'Compensated');
                    """;
                published.Parameters.AddWithValue("@operationId", operationId);
                published.Parameters.AddWithValue("@now", now);
                // SQLite counts a row matched by the WHERE clause even when its value is
                // unchanged, so a repeat publish returns 1 and succeeds; a missing or unapplied
                // operation returns 0 and throws.
                if (published.ExecuteNonQuery() != 1)
                    throw new InvalidDataException($"Authoritative operation '{operationId}' is not applied and cannot be published.");
                CommitRecoveryTransaction(conn);
            }
            catch { RollbackRecoveryTransaction(conn); throw; }
        }
    }

    /// <summary>
    /// SELECT * lets MapAuthoritativeOperation read every column by name.
    /// </summary>
    private static AuthoritativeOperationRecord? LoadAuthoritativeOperationByIdCore(SqliteConnection conn, string operationId)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM authoritative_recovery_operations WHERE operation_id = @operationId;";
        cmd.Parameters.AddWithValue("@operationId", operationId);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? MapAuthoritativeOperation(reader) : null;
    }

    private static void BeginImmediateRecovery(SqliteConnection conn) => ExecuteRecoveryStatement(conn, "BEGIN IMMEDIATE;");

    private static void CommitRecoveryTransaction(SqliteConnection conn) => ExecuteRecoveryStatement(conn, "COMMIT;");

    /// <summary>Rolls back when a transaction is still open; a rollback failure leaves the first error to the caller.</summary>
    private static void RollbackRecoveryTransaction(SqliteConnection conn)
    {
        // A rollback with no open transaction, such as after a failed BEGIN or a finished COMMIT,
        // raises SqliteException; it is swallowed so the original exception reaches the caller.
        try { ExecuteRecoveryStatement(conn, "ROLLBACK;"); }
        catch (SqliteException) { }
    }

    private static void ExecuteRecoveryStatement(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>A repeated mark-applied succeeds only with the proof already stored.</summary>
    private static void EnsureSameAppliedProof(AuthoritativeOperationRecord operation, string? json, byte[]? sha256)
    {
        // A null stored or given hash counts as empty, so a stored null proof matches a repeat
        // with null json and null hash.
        if (operation.AppliedProjectionJson != json ||
            !(operation.AppliedProjectionSha256 ?? []).AsSpan().SequenceEqual(sha256 ?? []))
            throw new InvalidDataException($"Authoritative operation '{operation.OperationId}' was already applied with a different projection.");
    }

    /// <summary>The stored applied projection must be the one asked for, with its hash.</summary>
    private static void VerifyAppliedProjection(SqliteConnection conn, AuthoritativeOperationRecord operation, string? json)
    {
        // When json is null only the equality with the stored JSON is checked; otherwise the
        // stored hash must equal the SHA-256 of the UTF-8 json.
        if (operation.AppliedProjectionJson != json ||
            (json is not null && !SHA256.HashData(Encoding.UTF8.GetBytes(json)).AsSpan().SequenceEqual(operation.AppliedProjectionSha256 ?? [])))
            throw new InvalidDataException($"Authoritative operation '{operation.OperationId}' does not hold the applied projection.");
    }

    private static void RequireNonWhitespace(string? value, string name) => ValidateNonWhitespace(value, name);

    /// <summary>
    /// 32 bytes is the length of a SHA-256 hash; null is allowed.
    /// </summary>
    private static void RequireOptionalSha256(byte[]? value, string message)
    {
        if (value is not null && value.Length != 32)
            throw new ArgumentException(message);
    }

    /// <summary>
    /// The limit is in UTF-8 bytes, not characters; "é" counts as 2.
    /// </summary>
    private static void RequireUtf8Max(string? text, int maxBytes, string message)
    {
        if (text is not null && Encoding.UTF8.GetByteCount(text) > maxBytes)
            throw new ArgumentException(message);
    }

    /// <summary>Projection and hash come together or not at all, and the hash is the projection's.</summary>
    private static void RequireAppliedProofPair(string? json, byte[]? sha256, string jsonMessage, string shaMessage)
    {
        // Exactly one of the two being null fails; the message names the one that is missing.
        if ((json is null) != (sha256 is null))
            throw new ArgumentException(json is null ? jsonMessage : shaMessage);
        // Here both are non-null, so the hash is checked against the json's UTF-8 SHA-256.
        if (json is not null && !SHA256.HashData(Encoding.UTF8.GetBytes(json)).AsSpan().SequenceEqual(sha256))
            throw new ArgumentException(shaMessage);
    }

    private static string RequireUtc(DateTime value)
    {
        // Local and unspecified times are rejected rather than converted; DateTime.UtcNow always
        // passes.
        if (value.Kind != DateTimeKind.Utc)
            throw new ArgumentException("The time must be UTC.", nameof(value));
        return Utc(value);
    }

    private static void RequireProviderScope(string providerId, string environment, string brokerAccountId) =>
        ValidateAuthoritativeSessionScope(providerId, environment, brokerAccountId);

    private static void ValidateBrokerScope(string providerId, string environment, string brokerAccountId) =>
        ValidateAuthoritativeSessionScope(providerId, environment, brokerAccountId);

    private static void ValidateOperationKind(string? kind, string name) => ValidateNonWhitespace(kind, name);

    private static void ValidateBoundedText(string? text, int maxBytes, string message)
    {
        // Null and empty fail, but text of only spaces passes this check.
        if (string.IsNullOrEmpty(text))
            throw new ArgumentException(message);
        RequireUtf8Max(text, maxBytes, message);
    }

    private static void ValidatePayloadHash(string text, byte[] sha256, string textMessage, string hashMessage)
    {
        // The hash must be the SHA-256 of the text's UTF-8 bytes.
        if (!SHA256.HashData(Encoding.UTF8.GetBytes(text)).AsSpan().SequenceEqual(sha256))
            throw new ArgumentException(hashMessage);
    }

    private static string? ReadNullableString(SqliteDataReader reader, string column) => ReadNullableStringColumn(reader, column);

    private static string? GetNullableString(SqliteDataReader reader, string column) => ReadNullableStringColumn(reader, column);

    private static long? ReadNullableInt64(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        // A NULL column gives null instead of throwing from GetInt64.
        return reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal);
    }

    private static long? ReadNullableInt64Column(SqliteDataReader reader, string column) => ReadNullableInt64(reader, column);

    private static DateTime ReadDateTime(SqliteDataReader reader, string column) => ReadUtc(reader, column);

    private static DateTime GetUtcDateTime(SqliteDataReader reader, string column) => ReadUtc(reader, column);

    private static DateTime? ParseNullableDateTime(string? value) => ParseStoredUtcDate(value);

    /// <summary>
    /// The column must hold bytes, as the schema's BLOB hash columns do.
    /// </summary>
    private static byte[] ReadBytes(SqliteDataReader reader, string column) => (byte[])reader.GetValue(reader.GetOrdinal(column));

    private static byte[]? ReadOptionalValue(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : (byte[])reader.GetValue(ordinal);
    }

    /// <summary>A string property of optional metadata JSON, or null.</summary>
    private static string? ReadNullableStringMetadata(string? metadataJson, string propertyName)
    {
        // Blank metadata, JSON that fails to parse, a root that is not an object, and a property
        // that is missing or not a string all give null.
        if (string.IsNullOrWhiteSpace(metadataJson))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(metadataJson);
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   doc.RootElement.TryGetProperty(propertyName, out var el) &&
                   el.ValueKind == JsonValueKind.String
                ? el.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Stored request JSON as it is, blank as none.</summary>
    private static string? NormalizeRequestJson(string? requestJson) =>
        string.IsNullOrWhiteSpace(requestJson) ? null : requestJson;

    private static DateTime? ParseDate(string? value) => ParseStoredUtcDate(value);

    /// <summary>
    /// The running total of the events' realized results, oldest first; events without an amount
    /// add no point.
    /// </summary>
    private static IEnumerable<decimal> ReadPnlCurve(IEnumerable<WELVORO.Api.Models.LiveTradeAuditEventDto> tradeEvents)
    {
        // Events without an amount are dropped, and the rest are summed in time order; amounts 10,
        // -4 and 6 yield 10, 6 and 12.
        var total = 0m;
        // OrderBy is stable, so events with the same time keep their input order; the iterator
        // does not run until the curve is enumerated.
        foreach (var tradeEvent in tradeEvents.Where(e => e.PnlAmount.HasValue).OrderBy(e => e.EventTimeUtc))
        {
            total += tradeEvent.PnlAmount!.Value;
            yield return total;
        }
    }

    /// <summary>A persisted session request as it was stored.</summary>
    private static WELVORO.Api.Models.LiveSessionStartRequest? DeserializeSessionRequest(string requestJson) =>
        WELVORO.Api.Serialization.WelvoroJsonSerializer.Deserialize<WELVORO.Api.Models.LiveSessionStartRequest>(requestJson, SessionRequestJsonOptions);
}
