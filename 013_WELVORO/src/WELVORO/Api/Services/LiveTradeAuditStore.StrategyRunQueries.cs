/*
 * Reads strategy-run and trade-event audit rows from SQLite and maps them to DTOs, and also
 * provides a helper that turns a sequence of values into a SHA-256 digest. GetStrategyRuns and
 * GetStrategyRunDetail pair each run with a cumulative PnL from LoadPnlTotalsByRun, using zero
 * when a run has no total. GetStrategyRunDetail also fetches the run's trade events through
 * GetTradeEvents and builds a PnL curve from them. Each public query opens its own connection and
 * clamps its row limit before binding it as a parameter.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using WELVORO.Api.Models;
using Microsoft.Data.Sqlite;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradeAuditStore
{
    /// <summary>
    /// Writes each value as a marker byte (0 for null, 1 otherwise), then a 4-byte length, then the
    /// UTF-8 text, and hashes the whole buffer. Because of the length prefix, ("ab","c") and
    /// ("a","bc") produce different bytes. For example, null followed by "x" writes 0, 1, length 1,
    /// 'x'.
    /// </summary>
    private static byte[] ComputeRowHash(params object[] values)
    {
        using var stream = new MemoryStream();
        byte[] hash;
        // The writer leaves the stream open, so the outer using disposes it. The writer must be
        // flushed before the buffer is hashed.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            foreach (var value in values)
            {
                if (value is null)
                {
                    writer.Write((byte)0);
                    continue;
                }

                writer.Write((byte)1);
                string text;
                if (value is DateTime dateTime)
                {
                    // Dates are converted to UTC and written in round-trip "O" format with the
                    // invariant culture, so the machine's culture settings cannot change the text.
                    text = dateTime.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
                }
                else if (value is decimal number)
                {
                    // This format drops trailing zeros, so 1.50m and 1.5m both become "1.5" and
                    // hash the same.
                    text = number.ToString("0.############################", CultureInfo.InvariantCulture);
                }
                else if (value is long integer)
                {
                    text = integer.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    // A null result from the conversion becomes an empty string. The marker byte 1
                    // still keeps it distinct from an actual null.
                    text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                }

                var bytes = Encoding.UTF8.GetBytes(text);
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }

            writer.Flush();
            // GetBuffer can return an array longer than the bytes written, so only the first
            // Length bytes are hashed. The checked cast throws instead of wrapping if the length
            // exceeds int.
            hash = SHA256.HashData(stream.GetBuffer().AsSpan(0, checked((int)stream.Length)));
        }

        return hash;
    }

    public IReadOnlyList<LiveStrategyRunAuditDto> GetStrategyRuns(int limit = 200, bool includeRequestPayload = true)
    {
        // Limits outside 1 to 2000 are pulled to the nearest bound, so 0 becomes 1 and 5000
        // becomes 2000.
        var clampedLimit = Math.Clamp(limit, 1, 2000);
        // When the payload is excluded, an empty-string literal takes its place, so every later
        // column keeps the same ordinal for MapStrategyRunAudit.
        var payloadColumn = includeRequestPayload
            ? "request_payload_json"
            : "''";
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = $"""
            SELECT id, created_at_utc, task_id, scan_job_id, provider, account_id, account_type,
                   external_account_id, broker_login, broker_server, symbol_set_key,
                   strategy_description, parameter_rule_json, risk_profile_json, {payloadColumn},
                   status, error_message, started_at_utc, completed_at_utc, actual_return
            FROM live_strategy_runs
            ORDER BY created_at_utc DESC
            LIMIT $limit
            """;
        command.Parameters.AddWithValue("$limit", clampedLimit);

        // Loads totals for all runs before reading any rows. A run with no entry in the map gets
        // 0.
        var pnlByRunId = LoadPnlTotalsByRun(connection, null);
        var items = new List<LiveStrategyRunAuditDto>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var strategyRunId = reader.GetString(reader.GetOrdinal("id"));
            var cumulativePnl = pnlByRunId.TryGetValue(strategyRunId, out var pnl) ? pnl : 0m;
            items.Add(MapStrategyRunAudit(reader, false, cumulativePnl));
        }

        return items;
    }

    public LiveStrategyRunAuditDetailDto? GetStrategyRunDetail(string strategyRunId, int tradeLimit = 2000)
    {
        // A blank id returns null without opening a connection.
        if (string.IsNullOrWhiteSpace(strategyRunId))
        {
            return null;
        }

        // The trade-event limit is clamped to 1 through 20000, which matches the range
        // GetTradeEvents applies itself.
        var clampedTradeLimit = Math.Clamp(tradeLimit, 1, 20000);
        using var connection = OpenConnection();
        decimal cumulativePnl;
        LiveStrategyRunAuditDto? strategyRun = null;
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT id, created_at_utc, task_id, scan_job_id, provider, account_id, account_type,
                       external_account_id, broker_login, broker_server, symbol_set_key,
                       strategy_description, parameter_rule_json, risk_profile_json,
                       request_payload_json, status, error_message, started_at_utc,
                       completed_at_utc, actual_return
                FROM live_strategy_runs
                WHERE id = $strategyRunId
                """;
            command.Parameters.AddWithValue("$strategyRunId", strategyRunId);
            // Totals are filtered to this run and loaded before the reader is opened on the same
            // connection.
            cumulativePnl = LoadPnlTotalsByRun(connection, strategyRunId).TryGetValue(strategyRunId, out var pnl)
                ? pnl
                : 0m;

            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                strategyRun = MapStrategyRunAudit(reader, true, cumulativePnl);
            }
        }

        // An unknown id returns null, and in that case no trade events are queried.
        if (strategyRun is null)
        {
            return null;
        }

        // GetTradeEvents opens a separate connection and returns the newest events first.
        var tradeEvents = GetTradeEvents(strategyRunId, clampedTradeLimit);
        var pnlPoints = ReadPnlCurve(tradeEvents);

        return new LiveStrategyRunAuditDetailDto
        {
            StrategyRun = strategyRun,
            TradeEvents = tradeEvents.ToList(),
            CumulativePnl = pnlPoints.ToList()
        };
    }

    /// <summary>
    /// Both values are null when the id is blank or when the run has no trade events, because MIN
    /// and MAX over no rows give NULL.
    /// </summary>
    public (DateTime? FirstCreatedAtUtc, DateTime? LastCreatedAtUtc) GetTradeEventTimeRange(string strategyRunId)
    {
        if (string.IsNullOrWhiteSpace(strategyRunId))
        {
            return (null, null);
        }

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT MIN(created_at_utc), MAX(created_at_utc)
            FROM live_trade_events
            WHERE strategy_run_id = $strategyRunId
            """;
        command.Parameters.AddWithValue("$strategyRunId", strategyRunId);
        using var reader = command.ExecuteReader();
        // An aggregate query without GROUP BY returns one row, so this guard matters mainly when
        // the reader yields nothing.
        if (!reader.Read())
        {
            return (null, null);
        }

        // Timestamps are stored as text and converted by ParseDate, which receives null when the
        // column is NULL.
        var first = reader.IsDBNull(0) ? null : reader.GetString(0);
        var last = reader.IsDBNull(1) ? null : reader.GetString(1);
        return (ParseDate(first), ParseDate(last));
    }

    public IReadOnlyList<LiveTradeAuditEventDto> GetTradeEvents(
        string? strategyRunId = null,
        int limit = 2000)
    {
        var clampedLimit = Math.Clamp(limit, 1, 20000);
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // A null or blank id selects the newest events across all runs. Otherwise the rows are
        // filtered to the given run.
        command.CommandText = string.IsNullOrWhiteSpace(strategyRunId)
            ? """
                SELECT id, strategy_run_id, created_at_utc, task_id, trade_order_id, scan_job_id,
                       provider, account_id, account_type, external_account_id, broker_login,
                       broker_server, symbol_set_key, event_type, symbol, direction, order_volume,
                       filled_volume, close_deal_volume, position_id, order_id, deal_id,
                       execution_type, execution_status, delta_pnl, actual_return,
                       scan_annual_return, scan_sharpe, risk_json, order_request_json,
                       execution_intent_json, execution_result_json
                FROM live_trade_events
                ORDER BY created_at_utc DESC
                LIMIT $limit
                """
            : """
                SELECT id, strategy_run_id, created_at_utc, task_id, trade_order_id, scan_job_id,
                       provider, account_id, account_type, external_account_id, broker_login,
                       broker_server, symbol_set_key, event_type, symbol, direction, order_volume,
                       filled_volume, close_deal_volume, position_id, order_id, deal_id,
                       execution_type, execution_status, delta_pnl, actual_return,
                       scan_annual_return, scan_sharpe, risk_json, order_request_json,
                       execution_intent_json, execution_result_json
                FROM live_trade_events
                WHERE strategy_run_id = $strategyRunId
                ORDER BY created_at_utc DESC
                LIMIT $limit
                """;
        // The run-id parameter is bound only when the filtered query was chosen, so the parameters
        // match the placeholders in that query.
        if (!string.IsNullOrWhiteSpace(strategyRunId))
        {
            command.Parameters.AddWithValue("$strategyRunId", strategyRunId);
        }

        command.Parameters.AddWithValue("$limit", clampedLimit);

        var items = new List<LiveTradeAuditEventDto>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(MapAuditEvent(reader));
        }

        return items;
    }
}
