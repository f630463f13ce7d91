/*
 * Carries a Docker backtest run's report paths, report source and captured console output.
 */
namespace WELVORO.CTrader.Backtesting;

public sealed record CTraderDockerBacktestProcessResult(
    string ReportJsonPath,
    CTraderDockerReportSource ReportSource,
    string NativeHtmlReportPath,
    string StandardOutput,
    string StandardError);
