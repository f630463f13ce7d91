/*
 * Reads the SQLite audit store to rebuild what a restarted process needs: trade events across a
 * run and its recovery ancestors, runs that may still be active, and persisted session start
 * requests. Each public method opens its own connection, runs one or more queries from
 * LiveAuditRecoverySql, and maps rows through shared helpers such as MapAuditEvent,
 * ReadNullableString and DeserializeSessionRequest. Decoded session requests pass through
 * ApplyTrustedLegacyApproval, with the run id and raw JSON, before they are returned. These
 * methods keep no state between calls, so they can be called in any order.
 */
using System.Text.Json;
using WELVORO.Api.Models;
using Microsoft.Data.Sqlite;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradeAuditStore
{
    /// <summary>
    /// Walks from the given run up its recovery parent links, collecting each run's trade events
    /// until the combined count reaches the limit, and returns them newest first by RecordedUtc.
    /// </summary>
    public IReadOnlyList<LiveTradeAuditEventDto> GetTradeEventsForRecoveryChain(string strategyRunId, int limit = 20000)
    {
        if (string.IsNullOrWhiteSpace(strategyRunId))
            return [];
        // A limit of 0 becomes 1 and 500000 becomes 100000, so every query asks for at least one
        // row.
        var normalizedLimit = Math.Clamp(limit, 1, 100000);
        var events = new List<LiveTradeAuditEventDto>();
        using var connection = OpenConnection();
        // Holds the run ids already queried, so a parent link that loops back ends the walk
        // instead of repeating forever. Ordinal comparison means ids that differ only in case
        // count as distinct.
        var visited = new HashSet<string>(StringComparer.Ordinal);
        string? currentRunId = strategyRunId;
        while (!string.IsNullOrWhiteSpace(currentRunId) && visited.Add(currentRunId) && events.Count < normalizedLimit)
        {
            using var command = connection.CreateCommand();
            command.CommandText = LiveAuditRecoverySql.SelectOrderedTradeEventsForStrategyRunSql;
            command.Parameters.AddWithValue(LiveAuditRecoverySql.StrategyRunIdParam, currentRunId);
            // Only the remaining budget is requested: with a limit of 20000 and 15000 events from
            // the first run, the parent run is asked for at most 5000.
            command.Parameters.AddWithValue(LiveAuditRecoverySql.LimitParam, normalizedLimit - events.Count);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                events.Add(MapAuditEvent(reader));
            }

            using var lineageCommand = connection.CreateCommand();
            lineageCommand.CommandText = LiveAuditRecoverySql.SelectRecoveryParentRunIdByRunIdSql;
            lineageCommand.Parameters.AddWithValue(LiveAuditRecoverySql.StrategyRunIdParam, currentRunId);
            // A missing row or a NULL parent yields null here, which ends the loop.
            currentRunId = lineageCommand.ExecuteScalar() as string;
        }

        // Each run's events are appended in query order, so this final sort is what merges the
        // runs into one timeline.
        return events
            .OrderByDescending(item => item.RecordedUtc)
            .ToList();
    }

    /// <summary>
    /// Returns one tuple per row of the active-status query, parsing the start and heartbeat text
    /// into DateTime values and leaving absent ones null.
    /// </summary>
    public IReadOnlyList<(string InstanceKey, string SessionKind, string StrategyRunId, DateTime? StartedUtc, DateTime? LastHeartbeatUtc, string? SessionRequestJson)> GetPotentiallyActiveRunStatuses()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = LiveAuditRecoverySql.SelectPotentiallyActiveRunStatusesSql;
        var items = new List<(string InstanceKey, string SessionKind, string StrategyRunId, DateTime? StartedUtc, DateTime? LastHeartbeatUtc, string? SessionRequestJson)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add((
                reader.GetString(reader.GetOrdinal(LiveAuditRecoverySql.InstanceKeyColumn)),
                reader.GetString(reader.GetOrdinal(LiveAuditRecoverySql.SessionKindColumn)),
                reader.GetString(reader.GetOrdinal(LiveAuditRecoverySql.RunIdColumn)),
                ParseNullableDateTime(ReadNullableString(reader, LiveAuditRecoverySql.StartedUtcColumn)),
                ParseNullableDateTime(ReadNullableString(reader, LiveAuditRecoverySql.LastHeartbeatUtcColumn)),
                ReadNullableString(reader, LiveAuditRecoverySql.SessionRequestJsonColumn)));
        }

        return items;
    }

    /// <summary>
    /// Unlike the status query, start and heartbeat times stay as raw strings in each
    /// LiveStartupRecoveryRun.
    /// </summary>
    public IReadOnlyList<LiveStartupRecoveryRun> GetStartupRecoveryRuns()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = LiveAuditRecoverySql.SelectStartupRecoveryRunsSql;
        var items = new List<LiveStartupRecoveryRun>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new LiveStartupRecoveryRun(
                reader.GetString(reader.GetOrdinal(LiveAuditRecoverySql.RunIdColumn)),
                reader.GetString(reader.GetOrdinal(LiveAuditRecoverySql.InstanceKeyColumn)),
                reader.GetString(reader.GetOrdinal(LiveAuditRecoverySql.AccountIdColumn)),
                reader.GetString(reader.GetOrdinal(LiveAuditRecoverySql.BrokerTypeColumn)),
                reader.GetString(reader.GetOrdinal(LiveAuditRecoverySql.WelvoroUserIdColumn)),
                ReadNullableString(reader, LiveAuditRecoverySql.BrokerProfileColumn),
                ReadNullableString(reader, LiveAuditRecoverySql.StrategyIdColumn),
                ReadNullableString(reader, LiveAuditRecoverySql.StartedUtcColumn),
                ReadNullableString(reader, LiveAuditRecoverySql.LastHeartbeatUtcColumn)));
        }

        return items;
    }

    /// <summary>
    /// Scans persisted session requests in the order the query returns them and acts on the first
    /// readable one whose InstanceKey matches exactly.
    /// </summary>
    public LiveSessionStartRequest? GetLatestLocalSessionRequest(string instanceKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceKey);
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = LiveAuditRecoverySql.SelectLatestLocalSessionRequestJsonSql;
        // The query takes no parameter, so matching on instanceKey is done below in code.
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var requestJson = ReadNullableString(reader, LiveAuditRecoverySql.SessionRequestJsonColumn);
            if (string.IsNullOrWhiteSpace(requestJson))
                continue;
            try
            {
                var request = DeserializeSessionRequest(requestJson);
                if (request is not null)
                {
                    // Applied before the instance check, so it runs for every decoded request,
                    // including ones that are then skipped.
                    ApplyTrustedLegacyApproval(request, reader.GetString(reader.GetOrdinal(LiveAuditRecoverySql.RunIdColumn)), requestJson);
                }

                if (request is null || !string.Equals(request.InstanceKey, instanceKey, StringComparison.Ordinal))
                    continue;
                // The first matching request decides the result: if it is not a paper session,
                // null is returned without looking at later rows.
                if (!string.Equals(request.SessionKind, LiveAuditLiteralCodec.PaperSessionKind, StringComparison.OrdinalIgnoreCase))
                    return null;
                return request;
            }
            catch (Exception exception) when (exception is JsonException or NotSupportedException)
            {
                // Only JSON and unsupported-type failures are caught; the row is logged and the
                // scan moves on to the next one.
                logger.LogWarning(exception, "Skipping unreadable persisted attach-open session request while checking local latest launch posture. InstanceKey: {InstanceKey}", instanceKey);
            }
        }

        return null;
    }

    /// <summary>
    /// Loads the stored request for one run. Unlike the scan above, deserialization errors are not
    /// caught here and reach the caller.
    /// </summary>
    public LiveSessionStartRequest? GetPersistedSessionRequestForRecovery(string strategyRunId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = LiveAuditRecoverySql.SelectSessionRequestJsonByRunIdSql;
        command.Parameters.AddWithValue(LiveAuditRecoverySql.StrategyRunIdParam, strategyRunId);
        var requestJson = command.ExecuteScalar() as string;
        // A missing row, a NULL value or blank JSON all return null.
        if (string.IsNullOrWhiteSpace(requestJson))
        {
            return null;
        }

        var request = DeserializeSessionRequest(requestJson);
        if (request is not null)
        {
            ApplyTrustedLegacyApproval(request, strategyRunId, requestJson);
        }

        return request;
    }
}
