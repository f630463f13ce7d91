using Microsoft.Data.Sqlite;
using System.IO.Compression;
using System.Text.Json;

namespace WalkForwardAudit;

/// <summary>
/// The members of the SQLite helper that the remote-job store calls: its connection and its
/// gzip-compressed JSON payloads (gzip's CRC-32 checks each payload as it is read back).
/// </summary>
internal static partial class SqliteSchemaChecker
{
    private static readonly JsonSerializerOptions PayloadOptions = new(JsonSerializerDefaults.Web);

    /// <summary>An open connection to the database at path, created when missing, not pooled.</summary>
    internal static SqliteConnection a(string databasePath)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            DefaultTimeout = 15
        };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    internal static byte[] A<T>(T value)
    {
        using var buffer = new MemoryStream();
        using (var gzip = new GZipStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
            JsonSerializer.Serialize(gzip, value, PayloadOptions);
        return buffer.ToArray();
    }

    internal static T? A<T>(byte[] payload)
    {
        using var gzip = new GZipStream(new MemoryStream(payload), CompressionMode.Decompress);
        return JsonSerializer.Deserialize<T>(gzip, PayloadOptions);
    }
}
