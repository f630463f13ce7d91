using Microsoft.Data.Sqlite;
using WalkForwardAudit;
using Xunit;

namespace WELVORO.Tests.McpWorkers;

public sealed class RemoteJobStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("remote-jobs-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private void CreateStore(int version, string lastColumn = "payload_json_gz")
    {
        using var connection = new SqliteConnection("Data Source=" + Path.Combine(_folder, "remote-jobs.db") + ";Pooling=false");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE remote_jobs (local_job_id TEXT NOT NULL PRIMARY KEY, remote_job_id TEXT NOT NULL, worker_name TEXT NOT NULL, " +
            "job_type TEXT NOT NULL, status TEXT NOT NULL, started_at_ticks INTEGER NOT NULL, updated_at_ticks INTEGER NOT NULL, " +
            "revision INTEGER NOT NULL, generation_token TEXT NOT NULL, " + lastColumn + " BLOB NOT NULL); PRAGMA user_version = " + version + ";";
        command.ExecuteNonQuery();
    }

    [Fact]
    public void A_store_of_another_version_or_column_set_is_refused()
    {
        // The store opens an existing file only at schema version 3 with its ten columns in order.
        // (Its reads then stop at OpenConnection's check for an SQLite built with THREADSAFE=2,
        // which the bundled e_sqlite3 is not.)
        CreateStore(2);
        Assert.Throws<InvalidDataException>(() => new RemoteJobDatabase(_folder));
        File.Delete(Path.Combine(_folder, "remote-jobs.db"));
        CreateStore(3, "payload_json");
        Assert.Throws<InvalidDataException>(() => new RemoteJobDatabase(_folder));
    }
}
