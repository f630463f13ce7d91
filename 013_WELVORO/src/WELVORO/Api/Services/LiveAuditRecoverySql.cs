namespace WELVORO.Api.Services;

/// <summary>
/// The recovery reads of the live trade audit store: a run's trade events, its
/// recovery parent, the runs that may still be active, the runs to recover at start and the
/// persisted session requests, over the session audit table with their column and parameter
/// names.
/// </summary>
internal static class LiveAuditRecoverySql
{
    public const string StrategyRunIdParam = "@strategyRunId";
    public const string LimitParam = "@limit";

    public const string RunIdColumn = "strategy_run_id";
    public const string InstanceKeyColumn = "instance_key";
    public const string SessionKindColumn = "session_kind";
    public const string StartedUtcColumn = "started_utc";
    public const string LastHeartbeatUtcColumn = "last_heartbeat_utc";
    public const string SessionRequestJsonColumn = "request_json";
    public const string AccountIdColumn = "account_id";
    public const string BrokerTypeColumn = "broker_type";
    public const string WelvoroUserIdColumn = "welvoro_user_id";
    public const string BrokerProfileColumn = "broker_profile";
    public const string StrategyIdColumn = "strategy_key";

    /// <summary>The session audit table that the recovery and the session checks read.</summary>
    public const string SessionAuditSchemaSql = """
        CREATE TABLE IF NOT EXISTS live_session_audit (
            session_id TEXT NOT NULL, strategy_key TEXT, strategy_run_id TEXT NOT NULL, source_strategy_run_id TEXT,
            instance_key TEXT NOT NULL DEFAULT '', session_kind TEXT NOT NULL DEFAULT '', status TEXT NOT NULL DEFAULT '',
            account_id TEXT NOT NULL DEFAULT '', account_number INTEGER NOT NULL DEFAULT 0, is_live INTEGER NOT NULL DEFAULT 0,
            broker_type TEXT NOT NULL DEFAULT '', welvoro_user_id TEXT NOT NULL DEFAULT '', broker_profile TEXT,
            terminal_session_id TEXT, snapshot_session_id TEXT, data_snapshot_session_id TEXT, eval_session_id TEXT,
            enrichment_session_id TEXT, request_json TEXT, started_utc TEXT, last_heartbeat_utc TEXT, completed_utc TEXT,
            updated_utc TEXT NOT NULL);
        """;

    public const string SelectOrderedTradeEventsForStrategyRunSql = """
        SELECT * FROM trade_events
        WHERE strategy_run_id = @strategyRunId
        ORDER BY event_time_utc DESC, event_id DESC
        LIMIT @limit;
        """;

    public const string SelectRecoveryParentRunIdByRunIdSql = """
        SELECT source_strategy_run_id FROM live_session_audit
        WHERE strategy_run_id = @strategyRunId
        ORDER BY updated_utc DESC
        LIMIT 1;
        """;

    /// <summary>Runs not completed: each run's latest row.</summary>
    public const string SelectPotentiallyActiveRunStatusesSql = """
        SELECT instance_key, session_kind, strategy_run_id, started_utc, last_heartbeat_utc, request_json
        FROM live_session_audit a
        WHERE completed_utc IS NULL
          AND updated_utc = (SELECT MAX(updated_utc) FROM live_session_audit b WHERE b.strategy_run_id = a.strategy_run_id)
        ORDER BY started_utc DESC;
        """;

    public const string SelectStartupRecoveryRunsSql = """
        SELECT strategy_run_id, instance_key, account_id, broker_type, welvoro_user_id, broker_profile,
               strategy_key, started_utc, last_heartbeat_utc
        FROM live_session_audit a
        WHERE completed_utc IS NULL
          AND updated_utc = (SELECT MAX(updated_utc) FROM live_session_audit b WHERE b.strategy_run_id = a.strategy_run_id)
        ORDER BY started_utc ASC;
        """;

    /// <summary>Every persisted request, newest first.</summary>
    public const string SelectLatestLocalSessionRequestJsonSql = """
        SELECT strategy_run_id, request_json FROM live_session_audit
        WHERE request_json IS NOT NULL
        ORDER BY updated_utc DESC;
        """;

    public const string SelectSessionRequestJsonByRunIdSql = """
        SELECT request_json FROM live_session_audit
        WHERE strategy_run_id = @strategyRunId AND request_json IS NOT NULL
        ORDER BY updated_utc DESC
        LIMIT 1;
        """;
}

/// <summary>The literal values the audit trail stores.</summary>
internal static class LiveAuditLiteralCodec
{
    /// <summary>The session kind of a local paper session.</summary>
    public const string PaperSessionKind = LiveBrokerAccountModes.Paper;
}
