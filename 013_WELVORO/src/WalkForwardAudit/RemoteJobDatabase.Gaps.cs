using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text.RegularExpressions;
using WELVORO.Api.Services;

namespace WalkForwardAudit;

/// <summary>One stored remote-job envelope: the job, its revision and generation, and when it was last written.</summary>
internal sealed record StoredJobRecord(RemoteJobInfo Job, long Revision, string GenerationToken, DateTime UpdatedAtUtc);

/// <summary>The identity of one stored envelope, read without its payload.</summary>
internal readonly record struct JobIndexEntry(string LocalJobId, long Revision, string GenerationToken);

/// <summary>One file of a database snapshot (the main file, -wal or -shm): its suffix, length and SHA-256.</summary>
internal sealed record BackupFileEntry(string Suffix, long Length, byte[] Sha256);

/// <summary>A write whose expected revision or generation no longer matches the stored envelope.</summary>
internal sealed class JobRevisionConflictException(string localJobId, long expectedRevision)
    : InvalidOperationException("Remote job '" + localJobId + "' changed since revision " + expectedRevision.ToString(CultureInfo.InvariantCulture) + ".")
{
    public string LocalJobId { get; } = localJobId;
    public long ExpectedRevision { get; } = expectedRevision;
}

/// <summary>
/// The store's constructor that opens (and on first use creates) remote-jobs.db under the
/// results folder, the lock, and its checks and helpers.
/// </summary>
internal sealed partial class RemoteJobDatabase
{
    private const string DatabaseFileName = "remote-jobs.db";

    private const string CreateRemoteJobControlTableSql = """
            CREATE TABLE remote_job_control (
                singleton INTEGER NOT NULL PRIMARY KEY CHECK (singleton = 1),
                backup_generation INTEGER NOT NULL,
                backup_version INTEGER NOT NULL,
                active_index INTEGER NOT NULL
            )
            """;

    /// <summary>The columns of remote_jobs in their order.</summary>
    private static readonly IReadOnlyList<string> RemoteJobColumnNames =
    [
        "local_job_id", "remote_job_id", "worker_name", "job_type", "status",
        "started_at_ticks", "updated_at_ticks", "revision", "generation_token", "payload_json_gz"
    ];

    private readonly object _sync = new();

    public RemoteJobDatabase(string resultsFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(resultsFolder);
        Directory.CreateDirectory(resultsFolder);
        _databasePath = Path.Combine(resultsFolder, DatabaseFileName);
        InitializeDatabaseFile(_databasePath);
    }

    public JobIndexEntry? GetJobSummary(string localJobId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localJobId);
        lock (_sync)
        {
            using var connection = OpenConnection();
            RequireSchemaVersion(connection);
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT local_job_id, revision, generation_token FROM remote_jobs WHERE local_job_id = $local_job_id";
            command.Parameters.AddWithValue("$local_job_id", localJobId);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
                return null;
            long revision = reader.GetInt64(1);
            string generationToken = reader.GetString(2);
            ValidateRevision(revision);
            ValidateGenerationToken(generationToken);
            return new JobIndexEntry(reader.GetString(0), revision, generationToken);
        }
    }

    /// <summary>SQL text compared without regard to runs of white space.</summary>
    private static string NormalizeWhitespace(string sql) => Regex.Replace(sql.Trim(), @"\s+", " ");

    private static void ValidateRevision(long revision)
    {
        if (revision < InitialRevision)
            throw new InvalidDataException("Remote-job ownership revision must be positive.");
    }

    /// <summary>A generation token is 32 lowercase hex digits, as InsertJob writes it.</summary>
    private static void ValidateGenerationToken(string generationToken)
    {
        if (generationToken is null || generationToken.Length != 32 || !generationToken.All(ch => ch is >= '0' and <= '9' or >= 'a' and <= 'f'))
            throw new InvalidDataException("Remote-job ownership generation token is invalid.");
    }

    /// <summary>Refuses a database of another schema version before any read or write.</summary>
    private static void RequireSchemaVersion(SqliteConnection connection)
    {
        if (ReadUserVersion(connection) != SchemaVersion)
            throw new InvalidDataException("Only the supported remote-job ownership schema version is permitted.");
    }

    /// <summary>A lock file beside the database that serializes its creation across processes.</summary>
    private static IDisposable AcquireCreationLock(string lockPath)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            try
            {
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(25);
            }
        }
    }

    /// <summary>Checks a database file that already exists: its version and its job columns.</summary>
    private static void ValidateExistingDatabase(string path)
    {
        using var connection = SqliteSchemaChecker.OpenOrCreateConnection(path);
        RequireSchemaVersion(connection);
        ValidateRemoteJobColumns(connection);
    }

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }

    private static int ReadUserVersion(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>Whether the database already holds any table.</summary>
    private static bool HasAnyTable(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table'";
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>Creates the two tables and the control row of a new database.</summary>
    private static void CreateTables(SqliteConnection connection)
    {
        using var transaction = connection.BeginTransaction();
        foreach (var sql in new[] { CreateRemoteJobsTableSql, CreateRemoteJobControlTableSql })
        {
            using var create = connection.CreateCommand();
            create.Transaction = transaction;
            create.CommandText = sql;
            create.ExecuteNonQuery();
        }

        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = "INSERT INTO remote_job_control (singleton, backup_generation, backup_version, active_index) VALUES (1, $generation, $version, $index)";
        insert.Parameters.AddWithValue("$generation", 0);
        insert.Parameters.AddWithValue("$version", 0);
        insert.Parameters.AddWithValue("$index", 0);
        insert.ExecuteNonQuery();
        transaction.Commit();
    }

    private static void WriteUserVersion(SqliteConnection connection, int version)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version = " + version.ToString(CultureInfo.InvariantCulture) + ";";
        command.ExecuteNonQuery();
    }

    private static void ValidateRemoteJobColumns(SqliteConnection connection) => ValidateJobColumns(connection, RemoteJobColumnNames, "remote jobs");

    /// <summary>Two captures match when they hold the same files with the same lengths and hashes.</summary>
    private static bool CapturesMatch(IReadOnlyList<BackupFileEntry> before, IReadOnlyList<BackupFileEntry> after) =>
        before.Count == after.Count
        && before.Zip(after).All(pair => pair.First.Suffix == pair.Second.Suffix
            && pair.First.Length == pair.Second.Length
            && pair.First.Sha256.AsSpan().SequenceEqual(pair.Second.Sha256));

    /// <summary>The parameters every write binds; updatedAt defaults to now.</summary>
    private static void BindJobParameters(SqliteCommand command, RemoteJobInfo job, byte[] payload, DateTime? updatedAt)
    {
        command.Parameters.AddWithValue("$local_job_id", job.LocalJobId);
        command.Parameters.AddWithValue("$remote_job_id", job.RemoteJobId);
        command.Parameters.AddWithValue("$worker_name", job.WorkerName);
        command.Parameters.AddWithValue("$job_type", job.JobType);
        command.Parameters.AddWithValue("$status", job.Status.ToString());
        command.Parameters.AddWithValue("$started_at_ticks", job.StartedAt.Ticks);
        command.Parameters.AddWithValue("$updated_at_ticks", (updatedAt ?? DateTime.UtcNow).Ticks);
        command.Parameters.AddWithValue("$payload_json_gz", payload);
    }
}
