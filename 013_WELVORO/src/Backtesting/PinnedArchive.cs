namespace Backtesting;

/// <summary>A market-data archive selection pinned for a run, so that every backtest of it reads the same archive.</summary>
internal sealed record PinnedArchive;
