/*
 * Keeps market data repair jobs in one SQLite table, whose database file and schema the
 * constructor creates if they are missing. Every operation opens and disposes its own connection
 * through OpenConnection and builds parameterized SQL with CreateCommand, and Map turns a row back
 * into a MarketDataRepairJob. Request bodies are stored as JSON and times as DateTime ticks, which
 * are read back as UTC.
 */
using Microsoft.Data.Sqlite;
using WELVORO.Api.Serialization;
using WELVORO.Api.Services;

namespace Analytics.Series;

internal sealed partial class MarketDataRepairJobStore
{
    public MarketDataRepairJobStore(string databasePath)
    {
        // GetFullPath lets a bare file name resolve against the working directory, so
        // GetDirectoryName has a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
        using var connection = OpenConnection();
        // IF NOT EXISTS lets the constructor run against an existing file. lease_expires_utc,
        // runner_id and last_error are nullable, and Enqueue leaves them NULL.
        using var command = CreateCommand(
            connection,
            transaction: null,
            @"CREATE TABLE IF NOT EXISTS market_data_repair_jobs (
    job_id TEXT PRIMARY KEY,
    revision INTEGER NOT NULL,
    request_json TEXT NOT NULL,
    status INTEGER NOT NULL,
    priority INTEGER NOT NULL,
    attempts INTEGER NOT NULL,
    next_attempt_utc INTEGER NOT NULL,
    lease_expires_utc INTEGER NULL,
    runner_id TEXT NULL,
    created_utc INTEGER NOT NULL,
    updated_utc INTEGER NOT NULL,
    last_error TEXT NULL)");
        _ = command.ExecuteNonQuery();
    }

    /// <summary>Queues a request as a pending job due now; returns the stored job.</summary>
    public MarketDataRepairJob Enqueue(MarketDataRepairRequest request, DateTime now, int priority = 0)
    {
        // Id is a GUID in 'N' form, 32 hex digits without hyphens. The job is returned as built in
        // memory and is not read back from the row.
        var job = new MarketDataRepairJob
        {
            Id = Guid.NewGuid().ToString("N"),
            Request = request,
            Status = MarketDataRepairStatus.Pending,
            Priority = priority,
            NextAttemptUtc = now,
            CreateUtc = now,
            UpdatedUtc = now
        };
        using var connection = OpenConnection();
        // The row starts at revision 0 with 0 attempts, and its due, created and updated times are
        // all now. now.Ticks is stored without conversion while Map labels the ticks UTC, so now
        // should already be UTC.
        using var command = CreateCommand(
            connection,
            transaction: null,
            @"INSERT INTO market_data_repair_jobs
(job_id, revision, request_json, status, priority, attempts, next_attempt_utc, created_utc, updated_utc)
VALUES (@job_id, 0, @request, @status, @priority, 0, @now, @now, @now)",
            ("@job_id", job.Id),
            ("@request", WelvoroJsonSerializer.Serialize(request)),
            ("@status", (int)MarketDataRepairStatus.Pending),
            ("@priority", priority),
            ("@now", now.Ticks));
        _ = command.ExecuteNonQuery();
        return job;
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private static SqliteCommand CreateCommand(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string sql,
        params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // Null values become DBNull so that SQLite stores NULL; a null transaction runs the
            // command outside any transaction.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }

    /// <summary>
    /// Columns are looked up by name, so a query may list them in any order but must return all
    /// ten.
    /// </summary>
    private static MarketDataRepairJob Map(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(reader.GetOrdinal("job_id")),
        Revision = reader.GetInt64(reader.GetOrdinal("revision")),
        Request = WelvoroJsonSerializer.Deserialize<MarketDataRepairRequest>(reader.GetString(reader.GetOrdinal("request_json")))!,
        Status = (MarketDataRepairStatus)reader.GetInt32(reader.GetOrdinal("status")),
        Priority = reader.GetInt32(reader.GetOrdinal("priority")),
        Attempts = reader.GetInt32(reader.GetOrdinal("attempts")),
        NextAttemptUtc = new DateTime(reader.GetInt64(reader.GetOrdinal("next_attempt_utc")), DateTimeKind.Utc),
        CreateUtc = new DateTime(reader.GetInt64(reader.GetOrdinal("created_utc")), DateTimeKind.Utc),
        UpdatedUtc = new DateTime(reader.GetInt64(reader.GetOrdinal("updated_utc")), DateTimeKind.Utc),
        LastError = reader.IsDBNull(reader.GetOrdinal("last_error")) ? null : reader.GetString(reader.GetOrdinal("last_error"))
    };
}
