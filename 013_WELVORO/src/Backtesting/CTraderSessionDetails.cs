namespace Backtesting;

/// <summary>The trader account a cTrader session authenticated for (AccountReconciler's session check).</summary>
internal sealed record CTraderSessionDetails(long AccountId);
