/*
 * Stores remote-job ownership records in a SQLite table with one row per local job id, keeping
 * identity columns next to a compressed JSON copy of the whole job. Each public operation takes
 * the shared _sync lock, opens a fresh connection through OpenConnection, checks the schema
 * version, and disposes the connection before returning. Writes use optimistic concurrency: a row
 * carries a revision and a generation token, and updates apply only when both match what the
 * caller last read. Reads rebuild each record through ReadRecord, which rejects rows whose columns
 * disagree with their payload. New database files are built under a staging name and moved into
 * place, and CopyStableSnapshot retries file copies until the main, -wal and -shm files stay
 * unchanged while they are copied.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WELVORO.Api.Services;

namespace WalkForwardAudit;
internal sealed partial class RemoteJobDatabase
{
    /// <summary>
    /// Schema version for new databases. InitializeSchema writes the literal 3 as user_version, so
    /// that call and this constant have to change together.
    /// </summary>
    private const int SchemaVersion = 3;

    /// <summary>
    /// First revision of a new row. InsertJob binds the literal 1L, and the table's CHECK (revision
    /// &gt; 0) rejects anything lower.
    /// </summary>
    private const long InitialRevision = 1;

    /// <summary>
    /// WITHOUT ROWID with local_job_id as primary key makes the job id the row's only identity, so
    /// a second insert of the same id fails with a constraint error. The *_ticks columns hold
    /// DateTime.Ticks values.
    /// </summary>
    private const string CreateRemoteJobsTableSql = """
            CREATE TABLE remote_jobs (
                local_job_id TEXT NOT NULL PRIMARY KEY,
                remote_job_id TEXT NOT NULL,
                worker_name TEXT NOT NULL,
                job_type TEXT NOT NULL,
                status TEXT NOT NULL,
                started_at_ticks INTEGER NOT NULL,
                updated_at_ticks INTEGER NOT NULL,
                revision INTEGER NOT NULL CHECK (revision > 0),
                generation_token TEXT NOT NULL,
                payload_json_gz BLOB NOT NULL
            ) WITHOUT ROWID
            """;

    /// <summary>
    /// Path handed to SqliteSchemaChecker.OpenOrCreateConnection on every call to OpenConnection.
    /// </summary>
    private readonly string _databasePath;

    /// <summary>
    /// Returns every row, least recently updated first, with ties broken by local_job_id. Each row
    /// passes through ReadRecord, so one corrupt row throws and no partial list is returned.
    /// </summary>
    public IReadOnlyList<StoredJobRecord> GetAllJobs()
    {
        // The lock serializes operations within this instance. Waits on other processes are
        // handled by the busy_timeout that OpenConnection sets.
        lock (_sync)
        {
            using var connection = OpenConnection();
            RequireSchemaVersion(connection);
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT local_job_id, remote_job_id, worker_name, job_type, status,
                       started_at_ticks, updated_at_ticks, revision, generation_token, payload_json_gz
                FROM remote_jobs
                ORDER BY updated_at_ticks ASC, local_job_id ASC
                """;
            using var reader = command.ExecuteReader();
            var records = new List<StoredJobRecord>();
            while (reader.Read())
            {
                records.Add(ReadRecord(reader));
            }

            return records;
        }
    }

    /// <summary>
    /// A lighter listing that neither decompresses nor cross-checks payloads; only id, revision and
    /// token are validated. There is no ORDER BY, so callers get no defined order.
    /// </summary>
    public IReadOnlyList<JobIndexEntry> GetJobSummaries()
    {
        lock (_sync)
        {
            using var connection = OpenConnection();
            RequireSchemaVersion(connection);
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT local_job_id, revision, generation_token FROM remote_jobs";
            using var reader = command.ExecuteReader();
            var entries = new List<JobIndexEntry>();
            while (reader.Read())
            {
                string localJobId = reader.GetString(0);
                long revision = reader.GetInt64(1);
                string generationToken = reader.GetString(2);
                // Stored data is held to the same non-blank id rule as caller input, so a blank id
                // in the file raises ArgumentException.
                ArgumentException.ThrowIfNullOrWhiteSpace(localJobId);
                ValidateRevision(revision);
                ValidateGenerationToken(generationToken);
                entries.Add(new JobIndexEntry(localJobId, revision, generationToken));
            }

            return entries;
        }
    }

    /// <summary>
    /// Returns null when no row has this id.
    /// </summary>
    public StoredJobRecord? GetJob(string localJobId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localJobId);
        lock (_sync)
        {
            using var connection = OpenConnection();
            RequireSchemaVersion(connection);
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT local_job_id, remote_job_id, worker_name, job_type, status,
                       started_at_ticks, updated_at_ticks, revision, generation_token, payload_json_gz
                FROM remote_jobs
                WHERE local_job_id = $local_job_id
                """;
            command.Parameters.AddWithValue("$local_job_id", localJobId);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }

            StoredJobRecord record = ReadRecord(reader);
            // The primary key allows at most one row per id, so a second row is treated as corrupt
            // data rather than returned.
            if (reader.Read())
            {
                throw new InvalidDataException(Localization.Messages.BCR() + localJobId + Localization.Messages.CL());
            }

            return record;
        }
    }

    /// <summary>
    /// Adds a new row at revision 1 with a fresh token. Validation, compression and token creation
    /// all happen before the lock is taken, so an invalid job fails without touching the file.
    /// </summary>
    public StoredJobRecord InsertJob(WELVORO.Api.Services.RemoteJobInfo job)
    {
        ArgumentNullException.ThrowIfNull(job);
        ValidateJob(job);
        byte[] payload = SqliteSchemaChecker.CompressJson<WELVORO.Api.Services.RemoteJobInfo>(job);
        // The "N" format gives 32 hex digits with no hyphens. Every insert gets a new token, so a
        // row deleted and recreated under the same id no longer matches tokens held from before.
        string generationToken = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
        // Captured once, so the time passed to BindJobParameters and the time in the returned
        // record are the same value.
        DateTime updatedAt = DateTime.UtcNow;
        lock (_sync)
        {
            using SqliteConnection connection = OpenConnection();
            RequireSchemaVersion(connection);
            using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO remote_jobs (
                    local_job_id, remote_job_id, worker_name, job_type, status,
                    started_at_ticks, updated_at_ticks, revision, generation_token, payload_json_gz)
                VALUES (
                    $local_job_id, $remote_job_id, $worker_name, $job_type, $status,
                    $started_at_ticks, $updated_at_ticks, $revision, $generation_token, $payload_json_gz)
                """;
            BindJobParameters(command, job, payload, updatedAt);
            command.Parameters.AddWithValue("$revision", 1L);
            command.Parameters.AddWithValue("$generation_token", generationToken);
            try
            {
                command.ExecuteNonQuery();
                return new StoredJobRecord(job, 1L, generationToken, updatedAt);
            }
            catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
            {
                throw new InvalidOperationException("Remote job ownership record '" + job.LocalJobId + "' already exists.", exception);
            }
        }
    }

    /// <summary>
    /// Compare-and-swap write: the row is replaced only when its stored revision and token equal
    /// the caller's, and the revision is incremented inside the UPDATE itself. For example, a
    /// caller holding revision 4 and token T updates the row to 5 and gets 5 back. If another
    /// writer has already moved it to 5, or the row is gone or carries another token, zero rows
    /// change and JobRevisionConflictException is thrown.
    /// </summary>
    public long AdvanceRevision(WELVORO.Api.Services.RemoteJobInfo job, long expectedRevision, string generationToken)
    {
        ArgumentNullException.ThrowIfNull(job);
        ValidateRevision(expectedRevision);
        ValidateGenerationToken(generationToken);
        ValidateJob(job);
        byte[] payload = SqliteSchemaChecker.CompressJson<WELVORO.Api.Services.RemoteJobInfo>(job);
        lock (_sync)
        {
            using SqliteConnection connection = OpenConnection();
            RequireSchemaVersion(connection);
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                UPDATE remote_jobs
                SET remote_job_id = $remote_job_id,
                    worker_name = $worker_name,
                    job_type = $job_type,
                    status = $status,
                    updated_at_ticks = $updated_at_ticks,
                    payload_json_gz = $payload_json_gz,
                    revision = revision + 1
                WHERE local_job_id = $local_job_id
                  AND revision = $expected_revision
                  AND generation_token = $generation_token
                """;
            // null is passed where InsertJob passes its timestamp.
            BindJobParameters(command, job, payload, null);
            command.Parameters.AddWithValue("$expected_revision", expectedRevision);
            command.Parameters.AddWithValue("$generation_token", generationToken);
            if (command.ExecuteNonQuery() == 1)
            {
                // checked makes a revision of long.MaxValue throw OverflowException instead of
                // wrapping to a negative value.
                return checked(expectedRevision + 1);
            }

            throw new JobRevisionConflictException(job.LocalJobId, expectedRevision);
        }
    }

    /// <summary>
    /// Like AdvanceRevision, this succeeds only when exactly one row matches the expected revision
    /// and token, and it throws JobRevisionConflictException otherwise. It binds identity fields
    /// and started-at ticks but no payload, status or update time, and returns nothing.
    /// </summary>
    public void UpdateJob(WELVORO.Api.Services.RemoteJobInfo job, long expectedRevision, string generationToken)
    {
        ArgumentNullException.ThrowIfNull(job);
        ValidateRevision(expectedRevision);
        ValidateGenerationToken(generationToken);
        ValidateJob(job);
        lock (_sync)
        {
            using SqliteConnection connection = OpenConnection();
            RequireSchemaVersion(connection);
            using var command = connection.CreateCommand();
            command.CommandText = Localization.Messages.BCv();
            command.Parameters.AddWithValue("$local_job_id", job.LocalJobId);
            command.Parameters.AddWithValue("$remote_job_id", job.RemoteJobId);
            command.Parameters.AddWithValue("$worker_name", job.WorkerName);
            command.Parameters.AddWithValue("$job_type", job.JobType);
            command.Parameters.AddWithValue("$started_at_ticks", job.StartedAt.Ticks);
            command.Parameters.AddWithValue("$expected_revision", expectedRevision);
            command.Parameters.AddWithValue("$generation_token", generationToken);
            if (command.ExecuteNonQuery() != 1)
            {
                throw new JobRevisionConflictException(job.LocalJobId, expectedRevision);
            }
        }
    }

    /// <summary>
    /// Column indexes 0 to 8 follow the SELECT list shared by GetAllJobs and GetJob, so a change to
    /// that list must be matched here. The payload column is read by name.
    /// </summary>
    private static StoredJobRecord ReadRecord(SqliteDataReader reader)
    {
        string localJobId = reader.GetString(0);
        string remoteJobId = reader.GetString(1);
        string workerName = reader.GetString(2);
        string jobType = reader.GetString(3);
        string status = reader.GetString(4);
        long startedAtTicks = reader.GetInt64(5);
        // Stored ticks are interpreted as UTC time.
        DateTime updatedAt = new DateTime(reader.GetInt64(6), DateTimeKind.Utc);
        long revision = reader.GetInt64(7);
        string generationToken = reader.GetString(8);
        ValidateRevision(revision);
        ValidateGenerationToken(generationToken);

        WELVORO.Api.Services.RemoteJobInfo payload;
        try
        {
            // A null payload throws inside the try block, so it is caught below and rewrapped with
            // the same message as a JSON failure, keeping the first exception as the inner one.
            payload = SqliteSchemaChecker.DecompressJson<WELVORO.Api.Services.RemoteJobInfo>((byte[])reader["payload_json_gz"]) ?? throw new InvalidDataException("Remote-job ownership record '" + localJobId + "' contains no payload.");
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException)
        {
            throw new InvalidDataException("Remote-job ownership record '" + localJobId + "' contains an invalid checksum-verified payload.", exception);
        }

        // Every indexed column must equal the matching payload field under ordinal comparison, and
        // the status column is compared with the enum's ToString name. For example, a worker_name
        // that differs from the payload only in letter case is rejected as corrupt.
        if (string.Equals(payload.LocalJobId, localJobId, StringComparison.Ordinal)
            && string.Equals(payload.RemoteJobId, remoteJobId, StringComparison.Ordinal)
            && string.Equals(payload.WorkerName, workerName, StringComparison.Ordinal)
            && string.Equals(payload.JobType, jobType, StringComparison.Ordinal)
            && string.Equals(payload.Status.ToString(), status, StringComparison.Ordinal)
            && payload.StartedAt.Ticks == startedAtTicks)
        {
            // The payload also has to pass the same rules applied on write, so a record that could
            // not be stored is never returned.
            ValidateJob(payload);
            return new StoredJobRecord(payload, revision, generationToken, updatedAt);
        }

        throw new InvalidDataException("Remote-job ownership record '" + localJobId + Localization.Messages.aTf());
    }

    /// <summary>
    /// The caller owns the returned connection. On any failure here the connection is disposed
    /// before the exception is rethrown, so no open handle is left behind.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        SqliteConnection connection = SqliteSchemaChecker.OpenOrCreateConnection(_databasePath);
        try
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                // Makes SQLite wait up to 15000 ms for another connection's lock before reporting
                // busy, instead of failing at once.
                command.CommandText = "PRAGMA busy_timeout=15000;";
                command.ExecuteNonQuery();
            }

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT sqlite_compileoption_used('THREADSAFE=2')";
                // sqlite_compileoption_used returns 1 when the option was compiled in and 0
                // otherwise.
                if (Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 1)
                {
                    return connection;
                }

                throw new InvalidOperationException("Remote-job ownership SQLite was not compiled with THREADSAFE=2.");
            }
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Enforces the invariants every stored job must meet: non-blank identity fields, UTC kinds on
    /// every timestamp, non-negative retry counters, a defined failure classification, and one of
    /// two accepted job types, each of which needs its own request object. The status rules are
    /// linked: OwnershipConflict needs a different, non-null prior status and a non-blank Error,
    /// and any other status must have no prior status.
    /// </summary>
    private static void ValidateJob(WELVORO.Api.Services.RemoteJobInfo job)
    {
        if (string.IsNullOrWhiteSpace(job.LocalJobId)
            || string.IsNullOrWhiteSpace(job.RemoteJobId)
            || string.IsNullOrWhiteSpace(job.WorkerName)
            || job.StartedAt.Kind != DateTimeKind.Utc)
        {
            throw new InvalidDataException("Remote-job ownership identity is incomplete.");
        }

        string jobType = job.JobType;
        // String != compares ordinally, so case variants of the accepted types are rejected.
        if (jobType != Localization.Messages.FK() && jobType != Localization.Messages.jQ())
        {
            throw new InvalidDataException(Localization.Messages.BcD() + job.JobType + Localization.Messages.CL());
        }

        // Catches enum values cast from integers that have no named member.
        if (job.FailureClassification is { } failureClassification && !Enum.IsDefined(failureClassification))
        {
            throw new InvalidDataException("Remote job '" + job.LocalJobId + Localization.Messages.Bcd());
        }

        if (job.JobType == Localization.Messages.FK() && job.BacktestRequest == null)
        {
            throw new InvalidDataException(Localization.Messages.BcE() + job.LocalJobId + Localization.Messages.Bce());
        }

        if (job.JobType == Localization.Messages.jQ() && job.OptimizationRequest == null)
        {
            throw new InvalidDataException(Localization.Messages.BcF() + job.LocalJobId + Localization.Messages.Bce());
        }

        if (job.CompletedAt is { } completedAt && completedAt.Kind != DateTimeKind.Utc)
        {
            throw new InvalidDataException("Remote job '" + job.LocalJobId + Localization.Messages.Bcf());
        }

        if (job.NextDownloadAttemptUtc is { } nextDownloadAttempt && nextDownloadAttempt.Kind != DateTimeKind.Utc)
        {
            throw new InvalidDataException("Remote job '" + job.LocalJobId + Localization.Messages.BcG());
        }

        if (job.NextConnectivityAttemptUtc is { } nextConnectivityAttempt && nextConnectivityAttempt.Kind != DateTimeKind.Utc)
        {
            throw new InvalidDataException("Remote job '" + job.LocalJobId + Localization.Messages.Bcg());
        }

        if (job.DownloadAttemptCount < 0)
        {
            throw new InvalidDataException("Remote job '" + job.LocalJobId + "' has invalid download retry state.");
        }

        if (job.ConnectivityAttemptCount < 0)
        {
            throw new InvalidDataException("Remote job '" + job.LocalJobId + "' has invalid connectivity retry state.");
        }

        // The pattern rejects both a missing prior status and a prior status that is itself
        // OwnershipConflict.
        if (job.Status == WELVORO.Api.Models.RemoteJobStatus.OwnershipConflict
            && job.StatusBeforeOwnershipConflict is null or WELVORO.Api.Models.RemoteJobStatus.OwnershipConflict)
        {
            throw new InvalidDataException("Remote job '" + job.LocalJobId + "' has an invalid original status.");
        }

        if (job.Status == WELVORO.Api.Models.RemoteJobStatus.OwnershipConflict)
        {
            if (string.IsNullOrWhiteSpace(job.Error))
            {
                throw new InvalidDataException("Remote job '" + job.LocalJobId + Localization.Messages.ZK());
            }

            // Returning here skips the final check, which applies only to jobs that are not in
            // conflict.
            return;
        }

        if (job.StatusBeforeOwnershipConflict.HasValue)
        {
            throw new InvalidDataException("Remote job '" + job.LocalJobId + Localization.Messages.Bci());
        }
    }

    /// <summary>
    /// Creates the database only when none exists, using double-checked creation. The first
    /// existence check avoids the lock in the common case. The second, made under the file lock,
    /// catches a file that another process created in the meantime.
    /// </summary>
    private static void InitializeDatabaseFile(string path)
    {
        if (File.Exists(path))
        {
            ValidateExistingDatabase(path);
            return;
        }

        using (AcquireCreationLock(path + ".lock"))
        {
            if (File.Exists(path))
            {
                ValidateExistingDatabase(path);
                return;
            }

            // Process id plus a GUID keeps concurrent creators, or leftovers from an earlier run,
            // from sharing a staging file.
            string stagingPath = path + Localization.Messages.Bcj() + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + "." + Guid.NewGuid().ToString("N") + Localization.Messages.yV();
            try
            {
                SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
                builder.DataSource = stagingPath;
                builder.Mode = SqliteOpenMode.ReadWriteCreate;
                // With pooling off, disposing the connection really closes the file before
                // File.Move; a pooled connection could keep it open.
                builder.Pooling = false;
                builder.DefaultTimeout = 15;
                using (SqliteConnection connection = new SqliteConnection(builder.ToString()))
                {
                    connection.Open();
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "PRAGMA journal_mode;";
                        if (!string.Equals(command.ExecuteScalar() as string, "delete", StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException("Remote-job ownership staging did not enter rollback journal mode.");
                        }
                    }

                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "PRAGMA busy_timeout=15000;";
                        command.ExecuteNonQuery();
                    }

                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT sqlite_compileoption_used('THREADSAFE=2')";
                        if (Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 1)
                        {
                            throw new InvalidOperationException(Localization.Messages.Bck());
                        }
                    }

                    InitializeSchema(connection);
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = """
                            SELECT backup_generation, backup_version, active_index
                            FROM remote_job_control WHERE singleton = 1
                            """;
                        using var reader = command.ExecuteReader();
                        if (!reader.Read())
                        {
                            throw new InvalidOperationException("Remote-job control state is missing.");
                        }

                        int backupGeneration = reader.GetInt32(0);
                        int backupVersion = reader.GetInt32(1);
                        int activeIndex = reader.GetInt32(2);
                        // The freshly built control state must be a single row with generation 0
                        // and a version equal to its active index.
                        if (backupGeneration != 0 || backupVersion != activeIndex || reader.Read())
                        {
                            throw new InvalidOperationException(Localization.Messages.BcM());
                        }
                    }
                }

                // overwrite false makes the move throw instead of replacing a file that appeared
                // at the target path.
                File.Move(stagingPath, path, false);
            }
            finally
            {
                // After a successful move the staging file is gone, so this only removes leftovers
                // from a failed attempt, together with its side files.
                if (File.Exists(stagingPath))
                {
                    File.Delete(stagingPath);
                }

                DeleteIfExists(stagingPath + "-shm");
                DeleteIfExists(stagingPath + "-wal");
                DeleteIfExists(stagingPath + Localization.Messages.aGC());
            }
        }
    }

    /// <summary>
    /// Copies the database and its -wal and -shm files into targetDirectory under the same names. A
    /// copy counts as consistent only when the lengths and SHA-256 hashes match before and after.
    /// Otherwise the partial copies are deleted and the copy is retried every 25 ms until 15
    /// seconds have passed.
    /// </summary>
    private static string CopyStableSnapshot(string sourcePath, string targetDirectory)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(15.0);
        string targetPath = Path.Combine(targetDirectory, Path.GetFileName(sourcePath));
        string result;
        while (true)
        {
            try
            {
                IReadOnlyList<BackupFileEntry> before = CaptureSnapshotFiles(sourcePath);
                foreach (BackupFileEntry entry in before)
                {
                    File.Copy(sourcePath + entry.Suffix, targetPath + entry.Suffix, overwrite: true);
                }

                IReadOnlyList<BackupFileEntry> after = CaptureSnapshotFiles(sourcePath);
                if (CapturesMatch(before, after))
                {
                    result = targetPath;
                    break;
                }
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
            }

            // Reached after a mismatch or a swallowed IOException, so a later attempt starts with
            // no stale target files.
            DeleteIfExists(targetPath);
            DeleteIfExists(targetPath + "-wal");
            DeleteIfExists(targetPath + Localization.Messages.aGC());
            DeleteIfExists(targetPath + "-shm");
            if (DateTime.UtcNow >= deadline)
            {
                throw new IOException("A stable remote-job ownership snapshot could not be copied.");
            }

            Thread.Sleep(25);
        }

        return result;
    }

    /// <summary>
    /// Records length and SHA-256 for each file that exists, in the order main, -wal, -shm.
    /// FileShare allows writing and deletion, so live SQLite writers are not blocked while hashing.
    /// </summary>
    private static IReadOnlyList<BackupFileEntry> CaptureSnapshotFiles(string path)
    {
        List<BackupFileEntry> entries = new List<BackupFileEntry>(3);
        string[] suffixes = new string[3] { "", "-wal", "-shm" };
        for (int i = 0; i < suffixes.Length; i++)
        {
            string suffix = suffixes[i];
            string filePath = path + suffix;
            if (!File.Exists(filePath))
            {
                continue;
            }

            using FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            entries.Add(new BackupFileEntry(suffix, fileStream.Length, SHA256.HashData(fileStream)));
        }

        // Because the main file is checked first, entries[0] has an empty suffix exactly when the
        // database file exists.
        if (entries.Count == 0 || entries[0].Suffix.Length != 0)
        {
            throw new FileNotFoundException(Localization.Messages.Bcn() + path + Localization.Messages.jm(), path);
        }

        return entries;
    }

    /// <summary>
    /// Builds the schema only in a brand-new file: user_version 0 and no tables. Any other state is
    /// rejected. On any failure, remote_job_control is dropped, ignoring SQLite errors from that
    /// drop, and the first exception is rethrown.
    /// </summary>
    private static void InitializeSchema(SqliteConnection connection)
    {
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = """
                PRAGMA foreign_keys=ON;
                PRAGMA trusted_schema=OFF;
                """;
            command.ExecuteNonQuery();
        }

        try
        {
            if (ReadUserVersion(connection) == 0 && !HasAnyTable(connection))
            {
                CreateTables(connection);
                WriteUserVersion(connection, 3);
                ValidateRemoteJobColumns(connection);
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "PRAGMA quick_check;";
                    command.ExecuteNonQuery();
                }

                return;
            }

            throw new InvalidDataException("Only the supported remote-job ownership schema version is permitted.");
        }
        catch
        {
            try
            {
                using SqliteCommand command = connection.CreateCommand();
                command.CommandText = "DROP TABLE IF EXISTS remote_job_control";
                command.ExecuteNonQuery();
            }
            catch (SqliteException)
            {
            }

            throw;
        }
    }

    /// <summary>
    /// Requires exactly one row from its query, with the first three text values equal to the
    /// expected strings and the fourth non-null. The fourth is compared after whitespace
    /// normalization, so formatting differences in stored SQL text do not matter. The remote_jobs
    /// columns are then checked as well.
    /// </summary>
    private static void ValidateControlTable(SqliteConnection connection)
    {
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = Localization.Messages.Bcp();
            using SqliteDataReader reader = command.ExecuteReader();
            if (!reader.Read()
                || !string.Equals(reader.GetString(0), Localization.Messages.aeK(), StringComparison.Ordinal)
                || !string.Equals(reader.GetString(1), Localization.Messages.BcQ(), StringComparison.Ordinal)
                || !string.Equals(reader.GetString(2), Localization.Messages.BcQ(), StringComparison.Ordinal)
                || reader.IsDBNull(3)
                || !string.Equals(NormalizeWhitespace(reader.GetString(3)), NormalizeWhitespace(Localization.Messages.Bcq()), StringComparison.Ordinal)
                || reader.Read())
            {
                throw new InvalidDataException("Remote-job control table shape is invalid.");
            }
        }

        ValidateJobColumns(connection, RemoteJobColumnNames, Localization.Messages.Bcr());
    }

    private static void ValidateJobColumns(SqliteConnection connection, IReadOnlyList<string> expectedColumns, string description)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info('remote_jobs');";
        using SqliteDataReader reader = command.ExecuteReader();
        List<string> columns = new List<string>();
        while (reader.Read())
        {
            columns.Add(reader.GetString(1));
        }

        if (!columns.SequenceEqual(expectedColumns, StringComparer.Ordinal))
        {
            throw new InvalidDataException("Remote-job schema is missing a required column for " + description + ".");
        }
    }
}
