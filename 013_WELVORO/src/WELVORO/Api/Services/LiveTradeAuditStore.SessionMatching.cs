/*
 * Relates audit rows in the SQLite table live_session_audit to sessions, strategy keys and
 * strategy runs. HasMatchingSession filters a session's rows first by cheap columns, then by the
 * stored start request, which Parse normalizes before deserializing. GetSessionIdsForStrategyKey
 * gathers every session id referenced by six id columns. IsRunInRecoveryChain follows source-run
 * links with one query per step on a single connection. ApplyTrustedLegacyApproval uses
 * ContainsRecoveredTokenProperty to decide whether a bare automated request gets a legacy approval
 * record.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.LiveBroker;
using Microsoft.Data.Sqlite;
using Validation;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradeAuditStore
{
        // True when the audited session for the given strategy key is a manual session bound to
        // the same venue, environment and account as the supplied account key.
        internal bool HasMatchingSession(string sessionId, string strategyKey, string accountKey)
        {
            // An account key that cannot be split into venue, environment and account id matches
            // nothing, so no query is run.
            if (!LiveAccountKey.TryParse(accountKey, out var venueId, out var environment, out var accountId))
            {
                return false;
            }

            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT account_id, account_number, is_live, request_json
                FROM live_session_audit
                WHERE session_id = $sessionId AND strategy_key = $strategyKey;
                """;
            command.Parameters.AddWithValue("$strategyKey", strategyKey);
            command.Parameters.AddWithValue("$sessionId", sessionId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var rowAccountId = ReadNullableStringColumn(reader, "account_id");
                // Rows with a blank account_id fall back to the numeric account_number in
                // invariant culture, so 12345 compares as "12345" against the parsed account id.
                if (string.IsNullOrWhiteSpace(rowAccountId))
                {
                    var accountNumber = reader.GetInt64(reader.GetOrdinal("account_number"));
                    rowAccountId = accountNumber.ToString(CultureInfo.InvariantCulture);
                }

                // is_live holds 1 or 0; only the environment "live" expects 1, and any other
                // environment expects 0. These column checks run before any JSON is parsed.
                if (reader.GetInt64(reader.GetOrdinal("is_live")) != (environment == "live" ? 1 : 0))
                {
                    continue;
                }

                if (!string.Equals(rowAccountId, accountId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    // A blank request_json leaves request null, which skips the row like a
                    // non-manual session.
                    var rawRequest = ReadNullableStringColumn(reader, "request_json");
                    var request = string.IsNullOrWhiteSpace(rawRequest) ? null : Parse(rawRequest);
                    if (request is null || !LiveSessionKinds.IsManual(request.SessionKind))
                    {
                        continue;
                    }

                    // The venue comes from the venue options' provider id when set, otherwise from
                    // BrokerId, and is normalized before the ordinal compare with the parsed venue
                    // id.
                    var providerId = request.BrokerVenueOptions?.ProviderId;
                    if (string.IsNullOrWhiteSpace(providerId))
                    {
                        providerId = request.BrokerId;
                    }

                    if (TradingVenueIds.TryNormalize(providerId, out var normalizedVenueId)
                        && string.Equals(normalizedVenueId, venueId, StringComparison.Ordinal))
                    {
                        // The first row that passes every check decides the result; later rows are
                        // not read.
                        return true;
                    }
                }
                catch (Exception exception) when (exception is JsonException or NotSupportedException)
                {
                    // A stored request that is not a JSON object or cannot be deserialized only
                    // skips this row, so one bad row cannot fail the whole check.
                    logger.LogDebug(exception, "Live session audit row for session {SessionId} contains an unreadable request.", sessionId);
                }
            }

            return false;
        }

        /// <summary>
        /// Returns distinct non-null ids from any of the six session id columns of the key's rows,
        /// sorted by descending string order and capped by limit.
        /// </summary>
        public IReadOnlyList<string> GetSessionIdsForStrategyKey(string strategyKey, string? excludeSessionId, int limit)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(strategyKey);
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT DISTINCT referenced_session_id
                FROM (
                    SELECT session_id AS referenced_session_id FROM live_session_audit WHERE strategy_key = $strategyKey
                    UNION
                    SELECT terminal_session_id AS referenced_session_id FROM live_session_audit WHERE strategy_key = $strategyKey
                    UNION
                    SELECT snapshot_session_id AS referenced_session_id FROM live_session_audit WHERE strategy_key = $strategyKey
                    UNION
                    SELECT data_snapshot_session_id AS referenced_session_id FROM live_session_audit WHERE strategy_key = $strategyKey
                    UNION
                    SELECT eval_session_id AS referenced_session_id FROM live_session_audit WHERE strategy_key = $strategyKey
                    UNION
                    SELECT enrichment_session_id AS referenced_session_id FROM live_session_audit WHERE strategy_key = $strategyKey
                )
                WHERE referenced_session_id IS NOT NULL AND referenced_session_id <> $excludeSessionId
                ORDER BY referenced_session_id DESC
                LIMIT $limit;
                """;
            command.Parameters.AddWithValue("$strategyKey", strategyKey);
            command.Parameters.AddWithValue("$excludeSessionId", DbValue(excludeSessionId));
            // The limit is raised to at least 1, so zero or a negative limit still returns up to
            // one id.
            command.Parameters.AddWithValue("$limit", Math.Max(1, limit));
            var results = new List<string>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // The query drops null ids, so GetString always reads a value here.
                results.Add(reader.GetString(0));
            }

            return results;
        }

        // Walks from the given run to its source runs until the candidate run is reached; the
        // chain matches only when that run's recorded session is the candidate session. Runs
        // without an audit row, blank source pointers and cycles end the walk with false.
        public bool IsRunInRecoveryChain(string strategyRunId, string? candidateRunId, string? candidateSessionId)
        {
            // A blank starting run returns false before the candidates are validated; otherwise a
            // blank candidate run or session throws.
            if (string.IsNullOrWhiteSpace(strategyRunId)) return false;
            ArgumentException.ThrowIfNullOrWhiteSpace(candidateRunId);
            ArgumentException.ThrowIfNullOrWhiteSpace(candidateSessionId);

            using var connection = OpenConnection();

            // Each run id is visited once, so a source link pointing back to a visited run ends
            // the loop with false instead of looping forever.
            var visitedRunIds = new HashSet<string>(StringComparer.Ordinal);
            string? walkRunId = strategyRunId;
            while (!string.IsNullOrWhiteSpace(walkRunId) && visitedRunIds.Add(walkRunId))
            {
                using var command = connection.CreateCommand();
                // A run can have several audit rows; only the most recently updated one supplies
                // the session and the next source run.
                command.CommandText = """
                    SELECT session_id, source_strategy_run_id FROM live_session_audit
                    WHERE strategy_run_id = $strategyRunId
                    ORDER BY updated_utc DESC;
                    """;
                command.Parameters.AddWithValue("$strategyRunId", walkRunId);
                using var reader = command.ExecuteReader();

                // A run with no audit row breaks the chain, even if it is the candidate itself.
                if (!reader.Read())
                {
                    return false;
                }

                // For a chain C to B to A with candidate B, C's row is read, then B's row, and B's
                // session_id decides the result; A is never queried.
                if (string.Equals(walkRunId, candidateRunId, StringComparison.Ordinal))
                {
                    return string.Equals(reader.GetString(reader.GetOrdinal("session_id")), candidateSessionId, StringComparison.Ordinal);
                }

                // A null or blank source pointer ends the loop on the next condition check.
                walkRunId = ReadNullableStringColumn(reader, "source_strategy_run_id");
            }

            return false;
        }

        // Parses a stored LiveSessionStartRequest. Collection properties that are missing or
        // null in the stored JSON are written as empty arrays before deserialization.
        private static LiveSessionStartRequest? Parse(string requestJson)
        {
            // A root that is an array, a scalar or the literal null throws JsonException, which
            // HasMatchingSession catches.
            var node = JsonNode.Parse(requestJson) as JsonObject
                ?? throw new JsonException("Persisted live session request is not a JSON object.");
            var collectionPropertyNames = new[]
            {
                "dataFeeds",
                "executionAccounts",
                "currencyConversionRoutes",
                "instruments"
            };
            for (var index = 0; index < collectionPropertyNames.Length; index++)
            {
                var propertyName = collectionPropertyNames[index];
                // The lookup ignores case, so an existing "DataFeeds" key is reused rather than
                // adding a second "dataFeeds" property; when nothing is found the default pair has
                // a null Key.
                var existing = node.FirstOrDefault(property => string.Equals(property.Key, propertyName, StringComparison.OrdinalIgnoreCase));
                var key = existing.Key ?? propertyName;
                // This covers both an absent property and one stored as explicit null.
                if (node[key] is null)
                {
                    node[key] = new JsonArray();
                }
            }

            return WelvoroJsonSerializer.Deserialize<LiveSessionStartRequest>(node.ToJsonString());
        }

        // Marks a bare legacy request (no approval token, no feeds, accounts, conversion routes,
        // instruments or run target) as carrying a trusted legacy approval.
        private static void ApplyTrustedLegacyApproval(LiveSessionStartRequest request, string propertyName, string requestJson)
        {
            // Any feed, account, route, instrument, approval token, run target or session kind
            // other than automated execution means the request is not a bare legacy one.
            if (request.SessionKind != AutomatedExecutionSessionKind
                || request.DataFeeds.Count != 0
                || request.ExecutionAccounts.Count != 0
                || request.CurrencyConversionRoutes.Count != 0
                || request.ApprovalToken is not null
                || request.Instruments?.Count > 0
                || !string.IsNullOrWhiteSpace(request.RunOn)
                || ContainsRecoveredTokenProperty(requestJson))
            {
                return;
            }

            // The approval records the caller's property name together with the raw JSON it came
            // from.
            request.TrustedLegacyApproval = new ApprovalLegacy(propertyName, requestJson);
        }

        private static bool ContainsRecoveredTokenProperty(string requestJson)
        {
            // Only the two exact spellings of the property name are checked; other casings do not
            // count.
            using var document = JsonDocument.Parse(requestJson);
            return document.RootElement.EnumerateObject()
                .Any(property => property.Name is
                    "RecoveredOptimizationApprovalToken" or
                    "recoveredOptimizationApprovalToken");
        }
    }
