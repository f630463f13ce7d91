namespace WELVORO.Engine.ResultsDatabase;

/// <summary>
/// The layout of a backtest job's result store: the SQLite file in the job folder, its settings
/// rows (counts typed 1024) and the names of the files it holds.
/// </summary>
public static class ResultsDatabaseLayout
{
    public const string ResultDatabaseFileName = "result.sqlite";
    public const string TradesFileName = "trades";
    public const string ChartSettingsFileName = "chart-settings";
    public const string InitialCapitalSettingKey = "trade_count";
    public const string MultiplierSettingKey = "order_count";
    public const string SettingsSelectSql = "SELECT key, value, value_type FROM settings ORDER BY key;";
}
