namespace WELVORO.Api.Services;

/// <summary>
/// Persisted live startup recovery run.
/// </summary>
public sealed record LiveStartupRecoveryRun(
    string StrategyRunId,
    string SessionId,
    string PortfolioId,
    string StrategyKey,
    string Algorithm,
    string Symbol,
    string Status,
    string RunOn,
    string RequestJson)
{
}
