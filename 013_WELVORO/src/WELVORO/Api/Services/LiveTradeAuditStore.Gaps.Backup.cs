using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace WELVORO.Api.Services;

/// <summary>
/// The short helpers that the backup check and row-hash refresh call: hash appends,
/// column readers, parameter values, the database checksum and the release of a backup file.
/// </summary>
public sealed partial class LiveTradeAuditStore
{
    private static void AppendInt64(IncrementalHash hash, long value)
    {
        Span<byte> bytes = stackalloc byte[sizeof(long)];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(bytes, value);
        hash.AppendData(bytes);
    }

    /// <summary>Text is hashed as its UTF-8 length, then its bytes.</summary>
    private static void AppendText(IncrementalHash hash, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        AppendInt64(hash, bytes.Length);
        hash.AppendData(bytes);
    }

    private static decimal? ReadDecimalOrNull(SqliteDataReader reader, string column) => ReadNullableDecimalColumn(reader, column);

    private static string? ReadStringOrNull(SqliteDataReader reader, string column) => ReadNullableStringColumn(reader, column);

    private static long? ReadInt64OrNull(SqliteDataReader reader, string column) => ReadNullableInt64(reader, column);

    private static DateTime ReadUtcTime(SqliteDataReader reader, string column) => ReadUtc(reader, column);

    private static object ParameterValue(object? value) => value ?? DBNull.Value;

    private static object UtcParameterValue(DateTime value) => Utc(value);

    private static object DecimalParameterValue(decimal? value) => value is { } amount ? amount.ToString(CultureInfo.InvariantCulture) : DBNull.Value;

    /// <summary>The checksum of a database: every table's rows, tables in name order, rows in rowid order.</summary>
    private static byte[] ComputeDatabaseChecksum(SqliteConnection connection)
    {
        var tables = new List<string>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
                tables.Add(reader.GetString(0));
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var table in tables)
        {
            AppendText(hash, table);
            HashTableRows(hash, connection, "SELECT * FROM " + QuoteIdentifier(table) + " ORDER BY rowid;");
        }

        return hash.GetHashAndReset();
    }

    /// <summary>Releases pooled connections so the backup file is closed on disk.</summary>
    private static void ReleaseBackupFile(string backupPath) => SqliteConnection.ClearAllPools();
}
