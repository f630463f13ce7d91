using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WELVORO.Api.Serialization;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

/// <summary>
/// The audit store's construction, its SQLite connection and write lock, the schema of the tables
/// it writes and reads, and its shared value helpers.
/// </summary>
public sealed partial class LiveTradeAuditStore
{
    public const string DatabaseFileName = "live-trade-audit.db";

    private static readonly JsonSerializerOptions SessionRequestJsonOptions = new(WelvoroJsonSerializer.Options);
    private static readonly JsonSerializerOptions PayloadJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>One lock serialises every write of this process, under whichever name it is taken.</summary>
    private readonly object gate = new();

    private object _lock => gate;
    private object Gate => gate;
    private object SqliteWriteSync => gate;

    public LiveTradeAuditStore(WelvoroConfiguration config, ILogger<LiveTradeAuditStore> logger)
    {
        var folder = Path.GetFullPath(config.DataFolder ?? AppContext.BaseDirectory);
        Directory.CreateDirectory(folder);
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(folder, DatabaseFileName),
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString();
        this.logger = logger;
        EnsureSchema();
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(connectionString);
        connection.Open();
        return connection;
    }

    private SqliteConnection OpenConnection() => Open();

    /// <summary>The tables that the store names in plain SQL, created when missing.</summary>
    private void EnsureSchema()
    {
        lock (gate)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS trade_events (
                    event_id TEXT PRIMARY KEY, strategy_run_id TEXT NOT NULL, session_id TEXT NOT NULL, portfolio_id TEXT,
                    event_type TEXT NOT NULL, event_time_utc TEXT NOT NULL, instrument TEXT, direction TEXT,
                    welvoro_trade_id INTEGER NOT NULL, welvoro_order_id INTEGER, ctrader_order_id INTEGER, ctrader_position_id INTEGER,
                    ctrader_trade_id TEXT, broker_label TEXT, quantity_lots TEXT, volume_units INTEGER, entry_price TEXT, exit_price TEXT,
                    stop_loss TEXT, target_price TEXT, pnl_amount TEXT, pnl_currency TEXT, broker_error TEXT, metadata_json TEXT,
                    pending_fingerprint BLOB NOT NULL, created_at_utc TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS trade_links (
                    id TEXT PRIMARY KEY, strategy_run_id TEXT NOT NULL, session_id TEXT NOT NULL, welvoro_trade_id INTEGER NOT NULL,
                    ctrader_order_id INTEGER, ctrader_position_id INTEGER, ctrader_trade_id TEXT, broker_label TEXT,
                    created_at_utc TEXT NOT NULL, updated_at_utc TEXT NOT NULL, UNIQUE (strategy_run_id, welvoro_trade_id));
                CREATE TABLE IF NOT EXISTS broker_position_recoveries (
                    id TEXT PRIMARY KEY, strategy_run_id TEXT NOT NULL, session_id TEXT NOT NULL, ctrader_position_id INTEGER NOT NULL,
                    instrument TEXT, direction TEXT, broker_label TEXT, state TEXT NOT NULL, first_seen_at_utc TEXT NOT NULL,
                    updated_at_utc TEXT NOT NULL, UNIQUE (strategy_run_id, ctrader_position_id));
                CREATE TABLE IF NOT EXISTS authoritative_session_projections (
                    operation_id TEXT PRIMARY KEY, provider_id TEXT NOT NULL, environment TEXT NOT NULL, broker_account_id TEXT NOT NULL,
                    owner_session_id TEXT NOT NULL, owner_strategy_run_id TEXT NOT NULL, execution_proto BLOB, execution_sha256 BLOB NOT NULL,
                    execution_state INTEGER NOT NULL, client_order_id TEXT, broker_order_id TEXT, failure_result_code TEXT,
                    failure_message TEXT, created_at_utc TEXT NOT NULL, updated_at_utc TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS authoritative_projection_events (
                    event_id TEXT PRIMARY KEY, operation_id TEXT NOT NULL, event_type TEXT NOT NULL, event_time_utc TEXT NOT NULL,
                    provider_id TEXT NOT NULL, environment TEXT NOT NULL, broker_account_id TEXT NOT NULL, payload_json TEXT NOT NULL,
                    created_at_utc TEXT NOT NULL);
                """ + RecoveryOperationsSchemaSql + LiveAuditRecoverySql.SessionAuditSchemaSql;
            command.ExecuteNonQuery();
        }
    }

    // Times are stored as UTC: ticks where a column holds ticks, round-trip ISO 8601 text elsewhere.
    private static object Ticks(DateTime value) => value.ToUniversalTime().Ticks;

    private static object Ticks(DateTime? value) => value is { } time ? Ticks(time) : DBNull.Value;

    private static string Utc(DateTime value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    private static string ToIso(DateTime value) => Utc(value);

    private static object ToDbUtc(DateTime? value) => value is { } time ? Utc(time) : DBNull.Value;

    /// <summary>Stored UTC text back to a UTC time; blank text is no time.</summary>
    private static DateTime? ParseStoredUtcDate(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? null
            : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    private static DateTime ReadUtc(SqliteDataReader reader, string column) => ParseStoredUtcDate(ReadString(reader, column))!.Value;

    private static object NullIfWhiteSpace(string? value) => string.IsNullOrWhiteSpace(value) ? DBNull.Value : value;

    private static object ValueOrDbNull(object? value) => value ?? DBNull.Value;

    /// <summary>A null parameter value is stored as SQL NULL.</summary>
    private static object DbValue(object? value) => value ?? DBNull.Value;

    /// <summary>The kind of a legacy request that runs an algorithm, the rule-based kind.</summary>
    private static string AutomatedExecutionSessionKind => WELVORO.Api.Models.LiveSessionKinds.RuleBased;

    private static string ReadString(SqliteDataReader reader, string column) => reader.GetString(reader.GetOrdinal(column));

    private static string? ReadNullableStringColumn(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    private static string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    private static void ValidateNonWhitespace(string? value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException(name + " is required.", name);
    }

    private static void ValidateSha256(byte[]? value, string name)
    {
        if (value is not { Length: 32 })
            throw new ArgumentException(name + " must be a 32-byte SHA-256 hash.", name);
    }

    private static void ValidateEventId(string? value, string name) => ValidateNonWhitespace(value, name);

    private static void ValidateIdentifier(string? value, string name) => ValidateNonWhitespace(value, name);

    private static string QuoteName(string name) => QuoteIdentifier(name);

    private static string Timestamp(DateTime value) => Utc(value);

    /// <summary>The expected columns of a table by name: declared type, NOT NULL and key position.</summary>
    private static Dictionary<string, ColumnInfo> BuildColumns((string Name, string Type, bool NotNull, int PrimaryKeyPosition)[] columns) =>
        columns.ToDictionary(c => c.Name, c => new ColumnInfo(c.Type, c.NotNull, c.PrimaryKeyPosition), StringComparer.Ordinal);

    /// <summary>
    /// True when every column of the table is an expected one with the expected type, NOT NULL and
    /// key position, and every required column (all expected ones unless named) is there.
    /// </summary>
    private static bool HasColumns(SqliteConnection connection, string table, IReadOnlyDictionary<string, ColumnInfo> expected, IReadOnlySet<string>? required = null)
    {
        var actual = ReadTableColumns(connection, table);
        foreach (var (name, column) in actual)
        {
            if (!expected.TryGetValue(name, out var want) || want != column)
                return false;
        }

        return (required ?? expected.Keys.ToHashSet(StringComparer.Ordinal)).All(actual.ContainsKey);
    }

    /// <summary>True when the table's primary key is exactly these columns, in this order.</summary>
    private static bool HasKeyColumns(SqliteConnection connection, string table, string[] keyColumns) =>
        ReadTableColumns(connection, table)
            .Where(column => column.Value.PrimaryKeyPosition > 0)
            .OrderBy(column => column.Value.PrimaryKeyPosition)
            .Select(column => column.Key)
            .SequenceEqual(keyColumns, StringComparer.Ordinal);

    /// <summary>
    /// The foreign key the audit tables other than the trade table hold: their trade id refers to
    /// the trade table's key and follows its deletion.
    /// </summary>
    private static readonly ExpectedObject TradeForeignKey = new(Localization.Messages.aeL(), Localization.Messages.aDB(), Localization.Messages.aDB(), "NO ACTION", "CASCADE", "NONE");

    /// <summary>Index names of an older layout whose presence rejects the schema.</summary>
    private sealed class ExpectationSet
    {
        public HashSet<string> LegacyIndexNames = new(StringComparer.Ordinal);

        public bool IsLegacyIndex((string Type, string Name) schemaObject) => LegacyIndexNames.Contains(schemaObject.Name);
    }

    /// <summary>The schema-object filters of the audit schema check.</summary>
    private static class AuditEventOrdering
    {
        public static class Lambdas
        {
            private static string TableType => Localization.Messages.aeK();
            private static string IndexType => Localization.Messages.aep();

            /// <summary>Any object that is neither a table nor an index (a view or trigger).</summary>
            public static readonly Func<(string Type, string Name), bool> IsNeitherTableNorIndex = o => o.Type != TableType && o.Type != IndexType;
            public static readonly Func<(string Type, string Name), bool> IsTable = o => o.Type == TableType;
            public static readonly Func<(string Type, string Name), string> ObjectName = o => o.Name;
            public static readonly Func<(string Type, string Name), bool> IsIndex = o => o.Type == IndexType;
        }
    }

    private static void ValidateAuthoritativeSessionScope(string providerId, string environment, string brokerAccountId)
    {
        ValidateNonWhitespace(providerId, nameof(providerId));
        ValidateNonWhitespace(environment, nameof(environment));
        ValidateNonWhitespace(brokerAccountId, nameof(brokerAccountId));
    }

    private static AuthoritativeProjectionEventRecord ReadProjectionEvent(SqliteDataReader reader) => new(
        ReadString(reader, "event_id"),
        ReadString(reader, "operation_id"),
        ReadString(reader, "event_type"),
        ReadUtc(reader, "event_time_utc"),
        ReadString(reader, "provider_id"),
        ReadString(reader, "environment"),
        ReadString(reader, "broker_account_id"),
        ReadString(reader, "payload_json"),
        ReadUtc(reader, "created_at_utc"));

    private static AuthoritativeSessionProjectionRecord ReadAuthoritativeSessionProjection(SqliteDataReader reader)
    {
        // The pending list's given query selects neither payload nor hash.
        byte[]? Bytes(string column)
        {
            if (!Enumerable.Range(0, reader.FieldCount).Any(i => reader.GetName(i) == column))
                return null;
            var ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? null : (byte[])reader.GetValue(ordinal);
        }

        return new AuthoritativeSessionProjectionRecord(
            ReadString(reader, "operation_id"),
            ReadString(reader, "provider_id"),
            ReadString(reader, "environment"),
            ReadString(reader, "broker_account_id"),
            ReadString(reader, "owner_session_id"),
            ReadString(reader, "owner_strategy_run_id"),
            Bytes("execution_proto"),
            Bytes("execution_sha256") ?? [],
            (AuthoritativeSessionProjectionState)reader.GetInt32(reader.GetOrdinal("execution_state")),
            ReadNullableStringColumn(reader, "client_order_id"),
            ReadNullableStringColumn(reader, "broker_order_id"),
            ReadNullableStringColumn(reader, "failure_result_code"),
            ReadNullableStringColumn(reader, "failure_message"),
            ReadUtc(reader, "created_at_utc"),
            ReadUtc(reader, "updated_at_utc"));
    }

    private static AuthoritativeSessionProjectionRecord? GetAuthoritativeSessionProjection(SqliteConnection connection, string operationId)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT operation_id, provider_id, environment, broker_account_id, owner_session_id, owner_strategy_run_id,
                   execution_proto, execution_sha256, execution_state, client_order_id, broker_order_id,
                   failure_result_code, failure_message, created_at_utc, updated_at_utc
            FROM authoritative_session_projections
            WHERE operation_id = @operation_id;
            """;
        command.Parameters.AddWithValue("@operation_id", operationId);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadAuthoritativeSessionProjection(reader) : null;
    }

    /// <summary>One key column of an index as PRAGMA index_xinfo reports it: name, descending, collation.</summary>
    private sealed record IndexColumnInfo(string Name, bool Descending, string Collation);

    /// <summary>A table column as PRAGMA table_info reports it: declared type, NOT NULL and key position.</summary>
    private sealed record ColumnInfo(string Type, bool NotNull, int PrimaryKeyPosition);

    /// <summary>One foreign key as PRAGMA foreign_key_list reports it.</summary>
    private sealed record ExpectedObject(string Table, string From, string To, string OnUpdate, string OnDelete, string Match);

    /// <summary>One index as PRAGMA index_list and index_xinfo report it.</summary>
    private sealed record IndexInfo(bool Unique, bool Partial, string Origin, IReadOnlyList<IndexColumnInfo> Columns);
}

/// <summary>One page of an account scope's projection events, newest first, with the cursor of the next page.</summary>
public sealed record AuthoritativeProjectionEventPage(
    IReadOnlyList<AuthoritativeProjectionEventRecord> Events,
    DateTime? NextBeforeEventTimeUtc,
    string? NextBeforeEventId,
    bool HasMore);

/// <summary>One committed projection event of an authoritative operation.</summary>
public sealed record AuthoritativeProjectionEventRecord(
    string EventId,
    string OperationId,
    string EventType,
    DateTime EventTimeUtc,
    string ProviderId,
    string Environment,
    string BrokerAccountId,
    string PayloadJson,
    DateTime CreatedAtUtc)
{
    /// <summary>The operation kind, the event's type.</summary>
    public string OperationKind => EventType;

    /// <summary>The balance version the event's payload carries, 0 when it carries none.</summary>
    public long BalanceVersion
    {
        get
        {
            using var payload = JsonDocument.Parse(PayloadJson);
            return payload.RootElement.TryGetProperty("balanceVersion", out var version) && version.ValueKind == JsonValueKind.Number
                ? version.GetInt64()
                : 0;
        }
    }
}

/// <summary>
/// A session's authoritative execution as the audit store keeps it until the broker's deal is
/// seen; byte arrays compare by reference.
/// </summary>
public sealed record AuthoritativeSessionProjectionRecord(
    string OperationId,
    string ProviderId,
    string Environment,
    string BrokerAccountId,
    string OwnerSessionId,
    string OwnerStrategyRunId,
    byte[]? ExecutionProto,
    byte[] ExecutionSha256,
    AuthoritativeSessionProjectionState State,
    string? ClientOrderId,
    string? BrokerOrderId,
    string? FailureResultCode,
    string? FailureMessage,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc);
