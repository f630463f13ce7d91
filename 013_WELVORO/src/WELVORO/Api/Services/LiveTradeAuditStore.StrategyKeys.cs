namespace WELVORO.Api.Services;

public sealed partial class LiveTradeAuditStore
{
    /// <summary>
    /// The strategy key the session's audit rows were written under, the latest one when there are
    /// several; null for a session with none.
    /// </summary>
    public string? FindStrategyKeyForSession(string sessionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT strategy_key
            FROM live_session_audit
            WHERE session_id = $sessionId AND strategy_key IS NOT NULL
            ORDER BY rowid DESC
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$sessionId", sessionId);
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// The latest strategy run recorded under the strategy key, other than the one named to skip;
    /// null when there is none.
    /// </summary>
    public string? FindPreviousRun(string strategyKey, string? excludedStrategyRunId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(strategyKey);
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT source_strategy_run_id
            FROM live_session_audit
            WHERE strategy_key = $strategyKey AND source_strategy_run_id IS NOT NULL
              AND ($excluded IS NULL OR source_strategy_run_id <> $excluded)
            ORDER BY rowid DESC
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$strategyKey", strategyKey);
        command.Parameters.AddWithValue("$excluded", (object?)excludedStrategyRunId ?? DBNull.Value);
        return command.ExecuteScalar() as string;
    }
}
