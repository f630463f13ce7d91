/*
 * Keeps integrity data for the SQLite audit database. GetVerifiedBackupPath makes or reuses a
 * backup copy named after an expected checksum, and checks it against that checksum through
 * ComputeDatabaseChecksum. HashTableRows and HashValue feed a query's column names and typed cell
 * values into an IncrementalHash in a fixed, tagged byte layout. ComputeAuditChecksum walks the
 * rows of a select, computes a hash for each row through ComputeRowHash, and writes it back with
 * an update, returning how many rows it rewrote.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradeAuditStore
{
    /// <summary>
    /// Returns the path of the backup copy of the audit database whose checksum is
    /// <paramref name="expectedChecksum"/>. The copy is made through SQLite's backup API
    /// when it does not exist yet, and its checksum is verified in both cases.
    /// </summary>
    private static string GetVerifiedBackupPath(SqliteConnection connection, string databasePath, byte[] expectedChecksum)
    {
        // The backup goes in the same folder as the database. Path.GetDirectoryName returns null
        // for a root path, and Path.Combine then throws ArgumentNullException.
        string directory = Path.GetDirectoryName(databasePath);
        string fileName = Path.GetFileNameWithoutExtension(databasePath);
        // The checksum is written as lowercase hex between two message fragments, so the bytes
        // {0xAB, 0x01} give "ab01". Equal checksums therefore map to the same backup file name.
        string backupPath = Path.Combine(directory, fileName + Localization.Messages.aFY() + Convert.ToHexString(expectedChecksum).ToLowerInvariant() + Localization.Messages.aFy());
        // An existing copy is reused only if its contents still hash to the expected checksum, so
        // a stale or changed file is rejected rather than returned.
        if (File.Exists(backupPath))
        {
            using (SqliteConnection existing = new SqliteConnection(Localization.Messages.aFZ() + backupPath + Localization.Messages.aFz()))
            {
                existing.Open();
                // FixedTimeEquals returns false when the two arrays differ in length, so a digest
                // of another size counts as a mismatch and throws.
                if (!CryptographicOperations.FixedTimeEquals(ComputeDatabaseChecksum(existing), expectedChecksum))
                {
                    throw new InvalidDataException(Localization.Messages.afA() + backupPath + Localization.Messages.afa());
                }
                // ReleaseBackupFile is called before the path is returned on this path too, as it
                // is after a new copy is made.
                ReleaseBackupFile(backupPath);
                return backupPath;
            }
        }
        // A new copy is made only when no file exists at backupPath. The finally block still runs
        // ReleaseBackupFile when the copy or the check throws.
        try
        {
            using (SqliteConnection backup = new SqliteConnection(Localization.Messages.aFZ() + backupPath + Localization.Messages.afB()))
            {
                backup.Open();
                // BackupDatabase copies the whole source database into the new file. The copy is
                // then hashed through its own connection, so the check covers what was written,
                // not the source.
                connection.BackupDatabase(backup);
                if (!CryptographicOperations.FixedTimeEquals(ComputeDatabaseChecksum(backup), expectedChecksum))
                {
                    throw new InvalidDataException(Localization.Messages.afb() + backupPath + Localization.Messages.afC());
                }
            }
        }
        finally
        {
            ReleaseBackupFile(backupPath);
        }
        // The copy is returned only if, once released, a file is present with a nonzero length. A
        // missing or empty file ends in IOException.
        if (File.Exists(backupPath) && new FileInfo(backupPath).Length != 0L)
        {
            return backupPath;
        }
        throw new IOException(Localization.Messages.afc() + backupPath + Localization.Messages.CL());
    }

    /// <summary>
    /// The digest covers the result's shape as well as its data: first the column count, then every
    /// column name, then the rows in the order the reader returns them. Reordering rows or renaming
    /// a column changes the hash.
    /// </summary>
    private static void HashTableRows(IncrementalHash hash, SqliteConnection connection, string query)
    {
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = query;
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                AppendInt64(hash, reader.FieldCount);
                for (int column = 0; column < reader.FieldCount; column++)
                {
                    AppendText(hash, reader.GetName(column));
                }
                while (reader.Read())
                {
                    // Each row starts with a 127 byte. This keeps the row count part of the digest
                    // even when FieldCount is zero.
                    hash.AppendData(new byte[] { 127 });
                    for (int column = 0; column < reader.FieldCount; column++)
                    {
                        HashValue(hash, reader.GetValue(column));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each value gets a one-byte type tag before its payload: 0 for NULL, 1 for integers, 2 for
    /// doubles, 3 for text and 4 for blobs. A NULL and an empty string therefore hash differently.
    /// </summary>
    private static void HashValue(IncrementalHash hash, object value)
    {
        if (value is DBNull)
        {
            hash.AppendData(new byte[] { 0 });
            return;
        }
        if (value is long longValue)
        {
            hash.AppendData(new byte[] { 1 });
            AppendInt64(hash, longValue);
            return;
        }
        // An int uses the same tag and 64-bit payload as a long, so the values 5 and 5L add
        // identical bytes.
        if (value is int intValue)
        {
            hash.AppendData(new byte[] { 1 });
            AppendInt64(hash, intValue);
            return;
        }
        if (value is double doubleValue)
        {
            hash.AppendData(new byte[] { 2 });
            // The double is hashed by its raw bit pattern, so 0.0 and -0.0 give different digests.
            AppendInt64(hash, BitConverter.DoubleToInt64Bits(doubleValue));
            return;
        }
        if (value is string text)
        {
            hash.AppendData(new byte[] { 3 });
            AppendText(hash, text);
            return;
        }
        if (value is byte[] bytes)
        {
            hash.AppendData(new byte[] { 4 });
            // The blob's length goes in before its bytes, so the split between adjacent blob
            // values cannot shift without changing the hash.
            AppendInt64(hash, bytes.Length);
            hash.AppendData(bytes);
            return;
        }
        // Any other runtime type, such as a decimal or DateTime from the reader, throws and stops
        // the hash.
        throw new InvalidDataException(Localization.Messages.aff() + value.GetType().FullName + Localization.Messages.CL());
    }

    /// <summary>
    /// The return value is the number of rows updated, not a digest. It is 0 when the select
    /// returns no rows. Updates run on the same connection while the select reader is still open,
    /// one row at a time.
    /// </summary>
    private static long ComputeAuditChecksum(SqliteConnection connection)
    {
        using (SqliteCommand selectCommand = connection.CreateCommand())
        {
            selectCommand.CommandText = Localization.Messages.afR();
            using (SqliteDataReader reader = selectCommand.ExecuteReader())
            {
                using (SqliteCommand updateCommand = connection.CreateCommand())
                {
                    updateCommand.CommandText = Localization.Messages.afr();
                    long updatedRows = 0L;
                    while (reader.Read())
                    {
                        // Columns read with GetString or GetInt64 must be non-NULL. The
                        // Read…OrNull helpers allow NULL for the rest.
                        string rowKey = reader.GetString(reader.GetOrdinal(Localization.Messages.aFF()));
                        string text1 = reader.GetString(reader.GetOrdinal(Localization.Messages.aDB()));
                        string text2 = reader.GetString(reader.GetOrdinal(Localization.Messages.aDe()));
                        string text3 = ReadStringOrNull(reader, Localization.Messages.aDi());
                        string text4 = reader.GetString(reader.GetOrdinal(Localization.Messages.aFf()));
                        DateTime timestamp = ReadUtcTime(reader, Localization.Messages.adE());
                        string text5 = reader.GetString(reader.GetOrdinal(Localization.Messages.adA()));
                        string text6 = ReadStringOrNull(reader, Localization.Messages.np());
                        long number1 = reader.GetInt64(reader.GetOrdinal(Localization.Messages.adB()));
                        long? number2 = ReadInt64OrNull(reader, Localization.Messages.aFG());
                        long? number3 = ReadInt64OrNull(reader, Localization.Messages.aFD());
                        long? number4 = ReadInt64OrNull(reader, Localization.Messages.aFd());
                        string text7 = ReadStringOrNull(reader, Localization.Messages.aFE());
                        string text8 = ReadStringOrNull(reader, Localization.Messages.adb());
                        decimal? amount1 = ReadDecimalOrNull(reader, Localization.Messages.adC());
                        long? number5 = ReadInt64OrNull(reader, Localization.Messages.adc());
                        decimal? amount2 = ReadDecimalOrNull(reader, Localization.Messages.@add());
                        decimal? amount3 = ReadDecimalOrNull(reader, Localization.Messages.adD());
                        decimal? amount4 = ReadDecimalOrNull(reader, Localization.Messages.aFH());
                        decimal? amount5 = ReadDecimalOrNull(reader, Localization.Messages.aFh());
                        decimal? amount6 = ReadDecimalOrNull(reader, Localization.Messages.aFI());
                        string text9 = ReadStringOrNull(reader, Localization.Messages.aFi());
                        string text10 = ReadStringOrNull(reader, Localization.Messages.aFJ());
                        string text11 = ReadStringOrNull(reader, Localization.Messages.aDz());
                        // The array holds the 23 row values in a fixed order, and that order is
                        // part of the hash. rowKey and the column read for the last parameter are
                        // not included.
                        byte[] rowHash = ComputeRowHash(new object[] { text1, text2, text3, text4, timestamp, text5, text6, number1, number2, number3, number4, text7, text8, amount1, number5, amount2, amount3, amount4, amount5, amount6, text9, text10, text11 });

                        // One command object is reused for every row, so its parameters are
                        // cleared before each row's 26 values are bound.
                        updateCommand.Parameters.Clear();
                        updateCommand.Parameters.AddWithValue(Localization.Messages.acO(), rowKey);
                        updateCommand.Parameters.AddWithValue(Localization.Messages.aCs(), text1);
                        updateCommand.Parameters.AddWithValue(Localization.Messages.aCT(), text2);
                        updateCommand.Parameters.AddWithValue(Localization.Messages.aCt(), ParameterValue(text3));
                        updateCommand.Parameters.AddWithValue(Localization.Messages.aco(), text4);
                        updateCommand.Parameters.AddWithValue(Localization.Messages.acP(), UtcParameterValue(timestamp));
                        updateCommand.Parameters.AddWithValue(Localization.Messages.acl(), text5);
                        updateCommand.Parameters.AddWithValue(Localization.Messages.acM(), ParameterValue(text6));
                        updateCommand.Parameters.AddWithValue(Localization.Messages.ach(), number1);
                        updateCommand.Parameters.AddWithValue(Localization.Messages.acp(), ParameterValue(number2));
                        updateCommand.Parameters.AddWithValue(Localization.Messages.acI(), ParameterValue(number3));
                        updateCommand.Parameters.AddWithValue(Localization.Messages.aci(), ParameterValue(number4));
                        updateCommand.Parameters.AddWithValue(Localization.Messages.acJ(), ParameterValue(text7));
                        updateCommand.Parameters.AddWithValue(Localization.Messages.acj(), ParameterValue(text8));
                        updateCommand.Parameters.AddWithValue(Localization.Messages.acQ(), DecimalParameterValue(amount1));
                        updateCommand.Parameters.AddWithValue(Localization.Messages.acq(), ParameterValue(number5));
                        updateCommand.Parameters.AddWithValue(Localization.Messages.acR(), DecimalParameterValue(amount2));
                        updateCommand.Parameters.AddWithValue(Localization.Messages.acr(), DecimalParameterValue(amount3));
                        updateCommand.Parameters.AddWithValue(Localization.Messages.acS(), DecimalParameterValue(amount4));
                        updateCommand.Parameters.AddWithValue(Localization.Messages.acs(), DecimalParameterValue(amount5));
                        updateCommand.Parameters.AddWithValue(Localization.Messages.acT(), DecimalParameterValue(amount6));
                        updateCommand.Parameters.AddWithValue(Localization.Messages.act(), ParameterValue(text9));
                        updateCommand.Parameters.AddWithValue(Localization.Messages.acU(), ParameterValue(text10));
                        updateCommand.Parameters.AddWithValue(Localization.Messages.acu(), ParameterValue(text11));
                        updateCommand.Parameters.AddWithValue(Localization.Messages.acV(), rowHash);
                        updateCommand.Parameters.AddWithValue(Localization.Messages.acb(), reader.GetString(reader.GetOrdinal(Localization.Messages.aFa())));

                        // Each update must match exactly one row. Zero or several affected rows
                        // throws with the row key, and later rows stay unprocessed.
                        if (updateCommand.ExecuteNonQuery() != 1)
                        {
                            throw new InvalidDataException(Localization.Messages.afS() + rowKey + Localization.Messages.afs());
                        }
                        updatedRows++;
                    }
                    return updatedRows;
                }
            }
        }
    }
}
