using Microsoft.Data.Sqlite;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradeAuditStore
{
    /// <summary>
    /// Returns true only when the foreign-key rows SQLite reports for tableName match
    /// expectedForeignKeys once both are sorted by referenced table name.
    /// </summary>
    private static bool VerifyForeignKeys(SqliteConnection connection, string tableName, params ExpectedObject[] expectedForeignKeys)
    {
        List<(long Id, long Seq, ExpectedObject Foreign)> foreignKeys = [];
        using var command = connection.CreateCommand();
        // foreign_key_list gives one row per column of each key, with id naming the key and seq
        // the column's position within it.
        command.CommandText = "pragma foreign_key_list(" + QuoteIdentifier(tableName) + "); ";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var id = reader.GetInt64(reader.GetOrdinal("id"));
            var seq = reader.GetInt64(reader.GetOrdinal("seq"));
            foreignKeys.Add((id, seq, new ExpectedObject(reader.GetString(reader.GetOrdinal("table")), reader.GetString(reader.GetOrdinal("from")), reader.GetString(reader.GetOrdinal("to")), reader.GetString(reader.GetOrdinal("on_update")), reader.GetString(reader.GetOrdinal("on_delete")), reader.GetString(reader.GetOrdinal("match")))));
        }

        // Every row must have id 0 and seq 0, and ids must be distinct, so the table passes only
        // with no foreign key or a single one-column key. The count check ties that to
        // expectedForeignKeys.Length. The final comparison uses ExpectedObject's own equality.
        return
            foreignKeys.Count == expectedForeignKeys.Length &&
            foreignKeys.All(key => key.Id == 0 && key.Seq == 0) &&
            foreignKeys.Select(key => key.Id).Distinct().Count() == foreignKeys.Count &&
            foreignKeys.Select(key => key.Foreign).OrderBy(foreign => foreign.Table, StringComparer.Ordinal).SequenceEqual(expectedForeignKeys.OrderBy(foreign => foreign.Table, StringComparer.Ordinal));
    }

    private static bool ValidateSchemaObjects(
        SqliteConnection connection,
        IReadOnlySet<(string Type, string Name)> actualObjects)
    {
        // Keys are index names, compared ordinally. Each value holds the owning table and the
        // index columns in order, each as name, descending flag and collation, matching what
        // ReadIndexes builds.
        var expectedIndexes = new Dictionary<string, (string Table, IndexColumnInfo[] Columns)>(StringComparer.Ordinal);
        expectedIndexes[Localization.Messages.aeQ()] = (Localization.Messages.aeL(), [
            new(Localization.Messages.aDu(), true, Localization.Messages.aFq())]);
        expectedIndexes[Localization.Messages.aeq()] = (Localization.Messages.ael(), [
            new(Localization.Messages.aDB(), false, Localization.Messages.aFq())]);
        expectedIndexes[Localization.Messages.aeR()] = (Localization.Messages.aeM(), [
            new(Localization.Messages.aDB(), false, Localization.Messages.aFq()),
            new(Localization.Messages.adE(), true, Localization.Messages.aFq())]);
        expectedIndexes[Localization.Messages.aer()] = (Localization.Messages.aeM(), [
            new(Localization.Messages.aDe(), false, Localization.Messages.aFq()),
            new(Localization.Messages.adE(), true, Localization.Messages.aFq())]);
        expectedIndexes[Localization.Messages.aet()] = (Localization.Messages.aeL(), [
            new(Localization.Messages.aDg(), false, Localization.Messages.aFq()),
            new(Localization.Messages.JL(), false, Localization.Messages.aFq()),
            new(Localization.Messages.aDN(), false, Localization.Messages.aFq()),
            new(Localization.Messages.aDu(), true, Localization.Messages.aFq())]);
        expectedIndexes[Localization.Messages.aeS()] = (Localization.Messages.aeM(), [
            new(Localization.Messages.adE(), false, Localization.Messages.aFq())]);
        expectedIndexes[Localization.Messages.aes()] = (Localization.Messages.aem(), [
            new(Localization.Messages.aDB(), false, Localization.Messages.aFq())]);
        expectedIndexes[Localization.Messages.aeT()] = (Localization.Messages.aeL(), [
            new(Localization.Messages.aDI(), false, Localization.Messages.aFq()),
            new(Localization.Messages.aDu(), true, Localization.Messages.aFq())]);

        Dictionary<string, Dictionary<string, IndexInfo>> indexesByTable = new(StringComparer.Ordinal);
        // Only entries of type "index" are checked, and other object types pass through. An index
        // whose name is not in expectedIndexes fails the whole validation at once.
        foreach ((string Type, string Name) actual in actualObjects.Where(item => item.Type == "index"))
        {
            if (!expectedIndexes.TryGetValue(actual.Name, out var expected))
                return false;
            if (!indexesByTable.TryGetValue(expected.Table, out var tableIndexes))
            {
                tableIndexes = ReadIndexes(connection, expected.Table);
                indexesByTable.Add(expected.Table, tableIndexes);
            }

            // A matching index must be non-unique, non-partial and have origin equal to aFR(). Its
            // key columns must equal the expected ones in order, including direction and
            // collation.
            if (!tableIndexes.TryGetValue(actual.Name, out var index) || index.Unique || index.Partial ||
                !string.Equals(index.Origin, Localization.Messages.aFR(), StringComparison.Ordinal) || !index.Columns.SequenceEqual(expected.Columns))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Builds a map from index name to its flags and key columns for one table, using index_list
    /// for the flags and index_xinfo for each index's columns.
    /// </summary>
    private static Dictionary<string, IndexInfo> ReadIndexes(SqliteConnection connection, string tableName)
    {
        List<(string Name, bool Unique, string Origin, bool Partial)> indexList = [];
        Dictionary<string, IndexInfo> indexes;
        using (var listCommand = connection.CreateCommand())
        {
            listCommand.CommandText = "pragma index_list(" + QuoteIdentifier(tableName) + "); ";
            using var listReader = listCommand.ExecuteReader();
            while (listReader.Read())
                indexList.Add((listReader.GetString(listReader.GetOrdinal("name")), listReader.GetInt64(listReader.GetOrdinal("unique")) != 0, listReader.GetString(listReader.GetOrdinal("origin")), listReader.GetInt64(listReader.GetOrdinal("partial")) != 0));
        }

        indexes = new Dictionary<string, IndexInfo>(StringComparer.Ordinal);
        foreach ((string name, bool unique, string origin, bool partial) in indexList)
        {
            List<IndexColumnInfo> columns = [];
            using var infoCommand = connection.CreateCommand();
            infoCommand.CommandText = "pragma index_xinfo(" + QuoteIdentifier(name) + "); ";
            using var infoReader = infoCommand.ExecuteReader();
            while (infoReader.Read())
            {
                // index_xinfo also lists auxiliary columns, such as the rowid, with key 0.
                // Skipping them leaves only the declared key columns, in index order.
                if (infoReader.GetInt64(infoReader.GetOrdinal("key")) == 0)
                    continue;
                int nameOrdinal = infoReader.GetOrdinal("name");
                // A key column with no name is an expression column. Returning an empty map makes
                // the caller's lookup fail, so such an index never validates.
                if (infoReader.IsDBNull(nameOrdinal))
                    return new Dictionary<string, IndexInfo>(StringComparer.Ordinal);
                columns.Add(new(infoReader.GetString(nameOrdinal), infoReader.GetInt64(infoReader.GetOrdinal("desc")) != 0, infoReader.GetString(infoReader.GetOrdinal("coll"))));
            }

            indexes.Add(name, new(unique, partial, origin, columns));
        }

        return indexes;
    }

    private static void ValidateSchemaVersion(SqliteConnection connection, string source)
    {
        string version;
        using (var versionCommand = connection.CreateCommand())
        {
            versionCommand.CommandText = "pragma user_version; ";
            // The scalar is converted with the invariant culture, so a user_version of 3 becomes
            // "3" whatever the current locale.
            version = Convert.ToString(versionCommand.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture)!;
            if (!string.Equals(version, Localization.Messages.aFW(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(Localization.Messages.aeE() + source + Localization.Messages.aFw() + version);
        }

        using var checkCommand = connection.CreateCommand();
        // Any row returned by the aFX() query counts as a failure, and the source name goes into
        // the exception message.
        checkCommand.CommandText = Localization.Messages.aFX();
        using var checkReader = checkCommand.ExecuteReader();
        if (checkReader.Read())
            throw new InvalidDataException(Localization.Messages.aeE() + source + Localization.Messages.aFx());
    }
}
