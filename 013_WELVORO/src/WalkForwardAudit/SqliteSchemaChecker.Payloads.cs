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
    internal static SqliteConnection OpenOrCreateConnection(string databasePath)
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

    internal static byte[] CompressJson<T>(T value)
    {
        using var buffer = new MemoryStream();
        using (var gzip = new GZipStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
            JsonSerializer.Serialize(gzip, value, PayloadOptions);
        return buffer.ToArray();
    }

    internal static T? DecompressJson<T>(byte[] payload)
    {
        using var gzip = new GZipStream(new MemoryStream(payload), CompressionMode.Decompress);
        return JsonSerializer.Deserialize<T>(gzip, PayloadOptions);
    }

    /// <summary>The bytes gzip-compressed, as the chart-indicator cache stores its chunks.</summary>
    internal static byte[] Compress(byte[] bytes)
    {
        using var buffer = new MemoryStream();
        using (var gzip = new GZipStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
            gzip.Write(bytes);
        return buffer.ToArray();
    }

    internal static byte[] Decompress(byte[] payload)
    {
        using var gzip = new GZipStream(new MemoryStream(payload), CompressionMode.Decompress);
        using var buffer = new MemoryStream();
        gzip.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>An open read-write connection to the database at path, created when missing.</summary>
    internal static SqliteConnection OpenReadWriteConnection(string databasePath) => OpenOrCreateConnection(databasePath);

    /// <summary>An open connection to an existing database at path; a missing file is an error.</summary>
    internal static SqliteConnection OpenConnection(string databasePath) => Open(databasePath, SqliteOpenMode.ReadWrite);

    /// <summary>An open read-only connection to an existing database at path.</summary>
    internal static SqliteConnection OpenReadOnlyConnection(string databasePath) => Open(databasePath, SqliteOpenMode.ReadOnly);

    internal static SqliteConnection OpenReadOnlyDatabase(string databasePath) => OpenReadOnlyConnection(databasePath);

    /// <summary>A blob parameter of the given name.</summary>
    internal static SqliteParameter BlobParameter(string name, byte[] value) => new(name, SqliteType.Blob) { Value = value };

    internal static SqliteParameter CreateBlobParameter(string name, byte[] value) => BlobParameter(name, value);

    internal static T? DeserializeCompressed<T>(byte[] payload) => DecompressJson<T>(payload);

    internal static T? ReadCompressedPayload<T>(byte[] payload) => DecompressJson<T>(payload);

    private static SqliteConnection Open(string databasePath, SqliteOpenMode mode)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = mode,
            Pooling = false,
            DefaultTimeout = 15
        }.ToString());
        connection.Open();
        return connection;
    }
}
