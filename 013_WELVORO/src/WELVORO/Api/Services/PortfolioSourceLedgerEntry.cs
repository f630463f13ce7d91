using System.Globalization;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// One entry of a portfolio job's source ledger: the strategy (source) it comes from, the entry's
/// identity within that source (its id there) and the entry itself.
/// </summary>
public sealed record PortfolioSourceLedgerEntry<T>(string StrategyId, string Identity, T Value)
{
    /// <summary>The source the entry comes from, as the trade pages name it.</summary>
    public string SourceId => StrategyId;

    /// <summary>The entry, as the order and trade pages name it.</summary>
    public T Entry => Value;
}

/// <summary>A page of a source ledger: the count of every matching entry and the entries of the page.</summary>
public sealed record PortfolioSourceLedgerPage<T>(int TotalCount, List<PortfolioSourceLedgerEntry<T>> Items);

/// <summary>
/// A source backtest's trade as the candidate's trade page reads it: the stored trade, the
/// strategy it belongs to and the source account's equity once the trade closed. The stored
/// trades carry no entry or exit reason.
/// </summary>
public sealed record PortfolioLedgerTrade(TradeDto Trade, PortfolioStrategyArtifactDescriptor? StrategyInstance, decimal? AccountEquityAfter)
{
    public string? StrategyInstanceId => Trade.StrategyId ?? StrategyInstance?.StrategyId;
    public string Side => Trade.Direction;
    public DateTime EntryTime => Trade.EntryTime;
    public DateTime? ExitTime => Trade.ExitTime;
    public long? DurationMs => Trade.DurationSeconds * 1000L;
    public decimal? NetPnl => Trade.NetProfitReportingCurrency;

    /// <summary>The net profit over the equity before the trade; null while open or without equity.</summary>
    public decimal? NetReturn => NetPnl is { } pnl && AccountEquityAfter is { } after && after - pnl != 0m
        ? pnl / (after - pnl)
        : null;

    public decimal Volume => Trade.Quantity;
    public decimal EntryPrice => Trade.EntryPrice;
    public decimal? ExitPrice => Trade.ExitPrice;
    public string? Duration => Trade.DurationSeconds is { } seconds
        ? TimeSpan.FromSeconds(seconds).ToString("c", CultureInfo.InvariantCulture)
        : null;
    public string? EntryReason => null;
    public string? ExitReason => null;
}
