using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradeAuditStore
{
    /// <summary>
    /// Moves one trade row, identified by both operationId and its execution hash, from the
    /// authoritative session state to the orphaned state, recording the reason and the time.
    /// </summary>
    public void MarkAuthoritativeSessionProjectionOrphaned(
        string operationId, byte[] executionSha256, string reason)
    {
        ValidateIdentifier(operationId, Messages.adt());
        ValidateSha256(executionSha256, Messages.aER());
        // The reason must contain non-whitespace text and be at most 256 characters long; a null
        // or blank reason is rejected the same way as a 257-character one.
        if (string.IsNullOrWhiteSpace(reason) || reason.Length > 256)
            throw new ArgumentOutOfRangeException(Messages.Iq());
        // Taking gate keeps this update from interleaving with other code that locks the same
        // object.
        lock (gate)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            // Each WHERE condition is part of the guard: the row must still be authoritative, have
            // no session_operation_id, and not be soft-deleted, so the change only ever goes from
            // authoritative to orphaned.
            command.CommandText = """
            UPDATE aenl_trades
            SET session_projection_verification_status = 'orphaned',
                session_projection_verification_reason = $reason,
                session_state = 'orphaned',
                session_last_synchronized_utc = $now
            WHERE operation_id = $operationId
              AND execution_sha256 = $sha256
              AND session_state = 'authoritative'
              AND session_operation_id IS NULL
              AND deleted_utc IS NULL
            """;
            command.Parameters.AddWithValue("$operationId", operationId);
            command.Parameters.AddWithValue("$sha256", executionSha256);
            command.Parameters.AddWithValue("$reason", reason);
            // The timestamp is taken inside the lock, so it reflects the moment the update
            // actually runs.
            command.Parameters.AddWithValue("$now", Timestamp(DateTime.UtcNow));
            // Any affected-row count other than one throws. A repeated call for the same row
            // throws as well, because the row's session_state is already 'orphaned' and no longer
            // matches the guard.
            if (command.ExecuteNonQuery() != 1)
                throw new InvalidDataException("Live trade operation is not an unattributed authoritative mutation: " + operationId + Messages.aEt());
        }
    }

    /// <summary>
    /// Strict check: the column names of aenl_trades, joined with '|' in cid order, must equal
    /// Messages.aej() exactly, so a reordered or renamed column fails it; then the object set must
    /// match exactly.
    /// </summary>
    private static bool IsExpectedSchema(SqliteConnection connection, IReadOnlySet<(string Type, string Name)> actualObjects)
    {
        using var columns = connection.CreateCommand();
        columns.CommandText = "SELECT group_concat(name, '|') FROM (SELECT name FROM pragma_table_info('aenl_trades') ORDER BY cid)";
        string? actual;
        // SQLite error code 1 is the generic SQLITE_ERROR; here it is reported as a mismatch
        // rather than rethrown, while every other SqliteException still propagates.
        try { actual = Convert.ToString(columns.ExecuteScalar(), CultureInfo.InvariantCulture); }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 1) { return false; }
        if (!string.Equals(actual, Messages.aej(), StringComparison.Ordinal)) return false;
        var expectedObjects = new HashSet<(string Type, string Name)>
        {
            (Messages.aeK(), Messages.aek()), (Messages.aeK(), Messages.aeL()), (Messages.aeK(), Messages.ael()),
            (Messages.aeK(), Messages.aeM()), (Messages.aeK(), Messages.aem()), (Messages.aeK(), Messages.aeN()),
            (Messages.aeK(), Messages.aen()), (Messages.aeK(), Messages.aeO()), (Messages.aeK(), Messages.aeo()),
            (Messages.aeK(), Messages.aeP()), (Messages.aep(), Messages.aeQ()), (Messages.aep(), Messages.aeq()),
            (Messages.aep(), Messages.aeR()), (Messages.aep(), Messages.aer()), (Messages.aep(), Messages.aeS()),
            (Messages.aep(), Messages.aes()), (Messages.aep(), Messages.aeT()), (Messages.aep(), Messages.aet()),
            (Messages.aep(), Messages.aeU()), (Messages.aep(), Messages.aeu()), (Messages.aep(), Messages.aeV()),
            (Messages.aep(), Messages.aev()), (Messages.aep(), Messages.aeW()), (Messages.aep(), Messages.aew()),
        };
        // SetEquals fails on a missing expected object and on any extra object in the database
        // alike.
        return expectedObjects.SetEquals(actualObjects);
    }

    /// <summary>
    /// Compatibility check for layouts that differ from the exact one. Each step returns false as
    /// soon as it finds a mismatch, so later tables are read only after earlier ones pass.
    /// </summary>
    private static bool IsCompatibleSchema(SqliteConnection connection, IReadOnlySet<(string Type, string Name)> actualObjects)
    {
        var expectations = new ExpectationSet();
        // The schema is rejected outright if any object satisfies IsNeitherTableNorIndex.
        if (actualObjects.Any(AuditEventOrdering.Lambdas.IsNeitherTableNorIndex)) return false;
        var tables = actualObjects.Where(AuditEventOrdering.Lambdas.IsTable).Select(AuditEventOrdering.Lambdas.ObjectName)
            .ToHashSet(StringComparer.Ordinal);
        var requiredTables = new HashSet<string>(StringComparer.Ordinal) { Messages.aeL(), Messages.ael(), Messages.aeM() };
        var allowedTables = new HashSet<string>(requiredTables, StringComparer.Ordinal) { Messages.aem() };
        // Both checks must pass: all three required tables must exist, and the only extra table
        // allowed is Messages.aem(). For example, the three required tables plus any other name
        // fail.
        if (!requiredTables.IsSubsetOf(tables)) return false;
        if (!tables.IsSubsetOf(allowedTables)) return false;
        // LegacyIndexNames is assigned before IsLegacyIndex is used on the next check, which
        // rejects the schema if any matching index is present.
        expectations.LegacyIndexNames = new HashSet<string>(StringComparer.Ordinal)
        {
            Messages.aeQ(), Messages.aeq(), Messages.aeR(), Messages.aer(),
            Messages.aeS(), Messages.aes(), Messages.aeT(), Messages.aet(),
        };
        if (actualObjects.Where(AuditEventOrdering.Lambdas.IsIndex).Any(expectations.IsLegacyIndex)) return false;

        // The tuples go to BuildColumns. In every table list here, the fourth element is 1 only
        // for the first entry, and that entry's name is the first one passed to HasKeyColumns for
        // the same table.
        var tradeColumns = BuildColumns(new (string, string, bool, int)[]
        {
            (Messages.aDB(), Messages.aeX(), false, 1), (Messages.aDe(), Messages.aeX(), true, 0),
            (Messages.aDi(), Messages.aeX(), false, 0), (Messages.aDg(), Messages.aeX(), true, 0),
            (Messages.JL(), Messages.aeX(), true, 0), (Messages.aex(), Messages.aeX(), true, 0),
            (Messages.aDN(), Messages.aeY(), true, 0), (Messages.aDn(), Messages.aeY(), true, 0),
            (Messages.aDH(), Messages.aeX(), false, 0), (Messages.aey(), Messages.aeX(), true, 0),
            (Messages.aDh(), Messages.aeX(), true, 0), (Messages.aeZ(), Messages.aeX(), false, 0),
            (Messages.aez(), Messages.aeX(), false, 0), (Messages.aFA(), Messages.aeX(), false, 0),
            (Messages.im(), Messages.aeX(), true, 0), (Messages.ir(), Messages.aeX(), false, 0),
            (Messages.aDu(), Messages.aeX(), true, 0), (Messages.aDF(), Messages.aeX(), false, 0),
            (Messages.aDf(), Messages.aeX(), false, 0), (Messages.aFa(), Messages.aeX(), true, 0),
            (Messages.aFB(), Messages.aeX(), true, 0), (Messages.aDm(), Messages.aeX(), false, 0),
            (Messages.aDt(), Messages.aeX(), false, 0), (Messages.aFb(), Messages.aeY(), false, 0),
            (Messages.aFC(), Messages.aeY(), false, 0), (Messages.aDI(), Messages.aeX(), false, 0),
        });
        // The required set is every listed trade column except these five. HasColumns receives
        // both the full map and this subset, so a table may lack these five columns.
        var requiredTradeColumns = tradeColumns.Keys
            .Except([Messages.aDm(), Messages.aDt(), Messages.aFb(), Messages.aFC(), Messages.aDI()], StringComparer.Ordinal)
            .ToHashSet(StringComparer.Ordinal);
        if (!HasColumns(connection, Messages.aeL(), tradeColumns, requiredTradeColumns)) return false;
        // The trades table is checked against an empty list of expected foreign keys, whereas the
        // three tables checked after it each expect TradeForeignKey.
        if (!VerifyForeignKeys(connection, Messages.aeL(), Array.Empty<ExpectedObject>())) return false;
        if (!HasKeyColumns(connection, Messages.aeL(), new[] { Messages.aDB() })) return false;

        if (!HasColumns(connection, Messages.ael(), BuildColumns(new (string, string, bool, int)[]
            {
                (Messages.aFc(), Messages.aeX(), false, 1), (Messages.aDB(), Messages.aeX(), true, 0),
                (Messages.aDe(), Messages.aeX(), true, 0), (Messages.adB(), Messages.aeY(), true, 0),
                (Messages.aFD(), Messages.aeY(), false, 0), (Messages.aFd(), Messages.aeY(), false, 0),
                (Messages.aFE(), Messages.aeX(), false, 0), (Messages.adb(), Messages.aeX(), false, 0),
                (Messages.aFa(), Messages.aeX(), true, 0), (Messages.aFB(), Messages.aeX(), true, 0),
            })))
            return false;
        if (!VerifyForeignKeys(connection, Messages.ael(), new[] { TradeForeignKey })) return false;
        if (!HasKeyColumns(connection, Messages.ael(), new[] { Messages.aFc(), Messages.aFe() })) return false;

        if (!HasColumns(connection, Messages.aeM(), BuildColumns(new (string, string, bool, int)[]
            {
                (Messages.aFF(), Messages.aeX(), false, 1), (Messages.aDB(), Messages.aeX(), true, 0),
                (Messages.aDe(), Messages.aeX(), true, 0), (Messages.aDi(), Messages.aeX(), false, 0),
                (Messages.aFf(), Messages.aeX(), true, 0), (Messages.adE(), Messages.aeX(), true, 0),
                (Messages.adA(), Messages.aeX(), true, 0), (Messages.np(), Messages.aeX(), false, 0),
                (Messages.adB(), Messages.aeY(), true, 0), (Messages.aFG(), Messages.aeY(), false, 0),
                (Messages.aFD(), Messages.aeY(), false, 0), (Messages.aFd(), Messages.aeY(), false, 0),
                (Messages.aFE(), Messages.aeX(), false, 0), (Messages.adb(), Messages.aeX(), false, 0),
                (Messages.adC(), Messages.aFg(), false, 0), (Messages.adc(), Messages.aeY(), false, 0),
                (Messages.@add(), Messages.aFg(), false, 0), (Messages.adD(), Messages.aFg(), false, 0),
                (Messages.aFH(), Messages.aFg(), false, 0), (Messages.aFh(), Messages.aFg(), false, 0),
                (Messages.aFI(), Messages.aFg(), false, 0), (Messages.aFi(), Messages.aeX(), false, 0),
                (Messages.aFJ(), Messages.aeX(), false, 0), (Messages.aDz(), Messages.aeX(), false, 0),
                (Messages.aFa(), Messages.aeX(), true, 0),
            })))
            return false;
        if (!VerifyForeignKeys(connection, Messages.aeM(), new[] { TradeForeignKey })) return false;
        if (!HasKeyColumns(connection, Messages.aeM(), new[] { Messages.aFF() })) return false;

        // When the optional fourth table is absent, its checks are skipped. Both paths end in
        // ValidateSchemaObjects.
        if (!tables.Contains(Messages.aem())) return ValidateSchemaObjects(connection, actualObjects);
        if (!HasColumns(connection, Messages.aem(), BuildColumns(new (string, string, bool, int)[]
            {
                (Messages.aFj(), Messages.aeX(), false, 1), (Messages.aDB(), Messages.aeX(), true, 0),
                (Messages.aDe(), Messages.aeX(), true, 0), (Messages.aFK(), Messages.aeY(), true, 0),
                (Messages.adA(), Messages.aeX(), true, 0), (Messages.np(), Messages.aeX(), false, 0),
                (Messages.adb(), Messages.aeX(), false, 0), (Messages.aFa(), Messages.aeX(), true, 0),
                (Messages.aFB(), Messages.aeX(), true, 0),
            })))
            return false;
        if (!VerifyForeignKeys(connection, Messages.aem(), new[] { TradeForeignKey })) return false;
        if (!HasKeyColumns(connection, Messages.aem(), new[] { Messages.aFj(), Messages.aFk() })) return false;
        return ValidateSchemaObjects(connection, actualObjects);
    }

    /// <summary>
    /// Builds a map from column name to ColumnInfo. The type is trimmed and upper-cased so
    /// comparisons ignore case and padding, notnull becomes a bool, and pk is kept as an int.
    /// </summary>
    private static Dictionary<string, ColumnInfo> ReadTableColumns(SqliteConnection connection, string table)
    {
        var result = new Dictionary<string, ColumnInfo>(StringComparer.Ordinal);
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA table_info(" + QuoteName(table) + ")";
        using var r = cmd.ExecuteReader();
        // Dictionary.Add throws if two rows report the same column name, and the checked cast
        // throws OverflowException if a pk value does not fit in an int.
        while (r.Read())
            result.Add(r.GetString(r.GetOrdinal("name")),
                new ColumnInfo(r.GetString(r.GetOrdinal("type")).Trim().ToUpperInvariant(), r.GetInt64(r.GetOrdinal("notnull")) != 0,
                    checked((int)r.GetInt64(r.GetOrdinal("pk")))));
        return result;
    }
}
