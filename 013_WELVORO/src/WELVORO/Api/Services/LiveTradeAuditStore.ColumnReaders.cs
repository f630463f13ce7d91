/*
 * Turns audit payloads into JSON text, reads typed values from SQLite rows and from metadata JSON,
 * and walks a chain of recovered strategy runs. Serialization and metadata reads absorb failures
 * and return an empty string or null. The column readers throw InvalidDataException when a stored
 * value has the wrong type or form. The chain walk uses one connection: for each run it records
 * the highest execution ordinal per broker key, then follows recoveredFromStrategyRunId to the
 * prior run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using Microsoft.Data.Sqlite;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradeAuditStore
{
    /// <summary>
    /// Only three payload shapes produce JSON; any other value, null included, yields an empty
    /// string.
    /// </summary>
    private static string SerializeAuditPayload(object? value)
    {
        try
        {
            return value switch
            {
                LiveSessionStartRequest req => WelvoroJsonSerializer.Serialize(req, SessionRequestJsonOptions),
                Dictionary<string, object> dict => JsonSerializer.Serialize(dict, PayloadJsonOptions),
                IReadOnlyDictionary<string, object> ro => JsonSerializer.Serialize(ro.ToDictionary(k => k.Key, k => k.Value), PayloadJsonOptions),
                _ => string.Empty,
            };
        }
        catch
        {
            // A serializer exception also becomes an empty string, so callers cannot tell a failed
            // payload from an unsupported one.
            return string.Empty;
        }
    }

    /// <summary>
    /// Parses optional metadata JSON for a numeric property.
    /// </summary>
    private static decimal? ReadNullableDecimalMetadata(string? metadataJson, string propertyName)
    {
        // Null or whitespace metadata returns null without parsing.
        if (string.IsNullOrWhiteSpace(metadataJson))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(metadataJson);
            if (!doc.RootElement.TryGetProperty(propertyName, out var el))
                return null;

            switch (el.ValueKind)
            {
                case JsonValueKind.Number:
                    // A number outside decimal range, such as 1e400, fails TryGetDecimal and ends
                    // up as null.
                    if (el.TryGetDecimal(out var dVal))
                        return dVal;
                    break;
                case JsonValueKind.String:
                    // Strings are parsed with invariant culture and thousands separators allowed,
                    // so "1,234.5" gives 1234.5.
                    if (decimal.TryParse(
                            el.GetString(),
                            NumberStyles.Number,
                            CultureInfo.InvariantCulture,
                            out var dStr))
                        return dStr;
                    break;
            }
        }
        catch
        {
            // Invalid JSON row or unexpected shape — treat as absent.
        }

        // Booleans, objects, arrays, a missing property or invalid JSON all end here as null.
        return null;
    }

    private static decimal? ReadNullableDecimalColumn(SqliteDataReader reader, string columnName)
    {
        var dataOrdinal = reader.GetOrdinal(columnName);
        if (reader.IsDBNull(dataOrdinal))
            return null;

        // Only TEXT storage is accepted; a cell stored as REAL or INTEGER throws instead of being
        // converted.
        if (reader.GetFieldType(dataOrdinal) != typeof(string))
            throw new InvalidDataException(
                $"Snapshot column '{columnName}' must be NUMERIC TEXT; actual SQLite data type: {reader.GetDataTypeName(dataOrdinal)}.");

        var raw = reader.GetString(dataOrdinal);
        // The text must equal the parsed decimal's invariant ToString. "1.50" parses to 1.50 and
        // prints "1.50", so it passes. "1e2" prints "100" and "+5" prints "5", so both throw.
        if (
            decimal.TryParse(
                raw,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture,
                out var strParsed) &&
            string.Equals(
                strParsed.ToString(CultureInfo.InvariantCulture),
                raw,
                StringComparison.Ordinal))
            return strParsed;

        throw new InvalidDataException(
            $"Snapshot decimal '{columnName}' could not be parsed from text '{raw}'.");
    }

    /// <summary>
    /// NULL is an error here; ReadNullableInt32Column is the variant that maps NULL to null.
    /// </summary>
    private static int ReadInt32Column(SqliteDataReader reader, string columnName)
    {
        var dataOrdinal = reader.GetOrdinal(columnName);
        if (reader.IsDBNull(dataOrdinal))
            throw new InvalidDataException($"Column '{columnName}' is NULL; expected INTEGER.");

        var value = reader.GetValue(dataOrdinal);
        int parsed;
        switch (value)
        {
            case int i:
                parsed = i;
                break;
            case long l:
                // A long outside int range, such as 3000000000, throws OverflowException rather
                // than InvalidDataException.
                parsed = checked((int)l);
                break;
            case short sh:
                parsed = sh;
                break;
            default:
                // Any other value type is parsed from its invariant text. For example, a TEXT "42"
                // gives 42, but "4.2" throws.
                if (int.TryParse(
                        value.ToString(),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out var pInvariant))
                {
                    parsed = pInvariant;
                    break;
                }

                throw new InvalidDataException(
                    $"Unsupported SQLite integer value for '{columnName}': {value}");
        }

        return parsed;
    }

    /// <summary>
    /// Uses the same conversions and overflow behavior as ReadInt32Column, except that NULL returns
    /// null.
    /// </summary>
    private static int? ReadNullableInt32Column(SqliteDataReader reader, string columnName)
    {
        var dataOrdinal = reader.GetOrdinal(columnName);
        if (reader.IsDBNull(dataOrdinal))
            return null;

        var dbObj = reader.GetValue(dataOrdinal);
        switch (dbObj)
        {
            case int i:
                return i;
            case long l:
                return checked((int)l);
            case short sh:
                return sh;
        }

        if (!int.TryParse(
                dbObj.ToString(),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var invariantParsed))
        {
            throw new InvalidDataException(
                $"Unsupported SQLite integer value for '{columnName}' (expected NULL or INTEGER): {dbObj}");
        }

        return invariantParsed;
    }

    /// <summary>
    /// Walks the chain of recovered strategy runs starting at <paramref name="strategyRunId"/> and returns
    /// the highest <c>execution_ordinal</c> recorded per positive broker key.
    /// </summary>
    public IReadOnlyDictionary<long, long> GetBrokerExecutionOrdinalsForRecoveryChain(string strategyRunId)
    {
        var entries = new Dictionary<long, long>();
        using var connection = OpenConnection();
        var chainIds = new HashSet<string>(StringComparer.Ordinal);

        // The loop ends when the next id is empty, or when the HashSet already holds it, which
        // stops a cyclic recovery link.
        while (!string.IsNullOrWhiteSpace(strategyRunId) && chainIds.Add(strategyRunId))
        {
            using (var cmd = connection.CreateCommand())
            {
                // Selects events of BrokerTrade runs linked to @sid, either by metadata
                // strategyRunInstanceId or by their own id. This only happens if @sid names a run
                // that is not a BrokerTrade run. Rows come by creation time, then by id.
                cmd.CommandText =
                    @"
SELECT e.event_type, e.metadata_json, e.operator_id, e.execution_ordinal, e.created_at_utc
FROM ammrt_events e
INNER JOIN ammrt_runs r ON r.strategy_run_id = e.strategy_run_id
WHERE r.run_type = 'BrokerTrade' AND EXISTS (
    SELECT 1
    FROM ammrt_runs h
    WHERE h.strategy_run_id = @sid
      AND h.run_type <> 'BrokerTrade'
      AND (
        json_extract(r.metadata_json, '$.strategyRunInstanceId') = @sid
        OR r.strategy_run_id = @sid
      )
)
ORDER BY datetime(e.created_at_utc) ASC, e.id ASC;";
                cmd.Parameters.AddWithValue("@sid", strategyRunId);

                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var executionOrdinal = r.GetInt64(r.GetOrdinal("execution_ordinal"));
                    long? brokerKey;
                    // BrokerOrderPersisted events take the key from the metadata operatorId, as a
                    // number or numeric string. The decimal-to-long cast truncates, so 12.9
                    // becomes 12.
                    if (r.GetString(r.GetOrdinal("event_type")) == "BrokerOrderPersisted")
                    {
                        var metaKey = ReadNullableDecimalMetadata(ReadString(r, "metadata_json"), "operatorId");
                        brokerKey = metaKey.HasValue ? (long)metaKey.GetValueOrDefault() : null;
                    }
                    else
                    {
                        // Other events parse the operator_id column with NumberStyles.None, so
                        // only bare digits succeed; "-3" or " 7" give null.
                        brokerKey = long.TryParse(
                            ReadString(r, "operator_id"),
                            NumberStyles.None,
                            CultureInfo.InvariantCulture,
                            out var parsedKey)
                            ? parsedKey
                            : null;
                    }

                    // Missing, zero or negative keys are not recorded.
                    if (!brokerKey.HasValue || brokerKey.GetValueOrDefault() <= 0)
                        continue;

                    // Entries span the whole chain, so the largest ordinal seen for a key in any
                    // run wins. For example, ordinals 4 and then 2 for key 9 keep 4.
                    if (!entries.TryGetValue(brokerKey.Value, out var existing) || executionOrdinal >= existing)
                        entries[brokerKey.Value] = executionOrdinal;
                }
            }

            using (var recoveryOp = connection.CreateCommand())
            {
                recoveryOp.CommandText =
                    @"
SELECT json_extract(metadata_json, '$.recoveredFromStrategyRunId')
FROM ammrt_runs
WHERE strategy_run_id = @sid
LIMIT 1;";
                recoveryOp.Parameters.AddWithValue("@sid", strategyRunId);
                // When there is no recovery link, the scalar is null or DBNull; the as-cast turns
                // either into null, which ends the loop.
                strategyRunId = recoveryOp.ExecuteScalar() as string;
            }
        }

        return entries;
    }
}
