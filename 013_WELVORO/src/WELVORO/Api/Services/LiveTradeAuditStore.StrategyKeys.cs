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
}
