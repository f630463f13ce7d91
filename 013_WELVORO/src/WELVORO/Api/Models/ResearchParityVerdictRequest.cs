namespace WELVORO.Api.Models;

/// <summary>
/// One strategy's result in both engines, for the external parity verdict.
/// </summary>
public sealed record ResearchParityVerdictRequest(
    int? WelvoroTrades,
    int? CTraderTrades,
    double? WelvoroReturnPct,
    double? CTraderReturnPct,
    string? Error);
