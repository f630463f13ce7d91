namespace WELVORO.Api.Models;

/// <summary>The trade statistics of a finished backtest, in its reporting currency.</summary>
public sealed record BacktestTradeStatsResponse
{
    public string BacktestId { get; init; } = string.Empty;
    public string ReportingCurrency { get; init; } = string.Empty;
    public int TotalTrades { get; init; }
    public int ClosedTrades { get; init; }
    public int OpenTrades { get; init; }
    public int WinningTrades { get; init; }
    public int LosingTrades { get; init; }
    public int BreakevenTrades { get; init; }
    public decimal NetProfit { get; init; }
    public decimal GrossWin { get; init; }
    public decimal GrossLoss { get; init; }
    public List<TradeStatsPeriodPnl> Daily { get; init; } = [];
    public List<TradeStatsPeriodPnl> Monthly { get; init; } = [];
    public List<TradeStatsHourPnl> ByEntryHourUtc { get; init; } = [];
    public TradeStatsHistogram PnlDistribution { get; init; } = new();
    public TradeStatsStreaks Streaks { get; init; } = new();
    public TradeStatsHoldTimes HoldTimes { get; init; } = new();
    public List<TradeStatsCumulativePoint> CumulativeNet { get; init; } = [];
    public bool CumulativeNetDownsampled { get; init; }
}

/// <summary>The closed trades of one exit day or month.</summary>
public sealed record TradeStatsPeriodPnl
{
    public string Period { get; init; } = string.Empty;
    public decimal Net { get; init; }
    public int Trades { get; init; }
    public int Wins { get; init; }
    public int Losses { get; init; }
}

/// <summary>The closed trades entered in one UTC hour.</summary>
public sealed record TradeStatsHourPnl
{
    public int HourUtc { get; init; }
    public decimal Net { get; init; }
    public int Trades { get; init; }
    public int Wins { get; init; }
    public int Losses { get; init; }
}

/// <summary>Bucket counts between ascending edges; the last bucket may be open-ended.</summary>
public sealed record TradeStatsHistogram
{
    public string Method { get; init; } = string.Empty;
    public List<decimal> Edges { get; init; } = [];
    public List<int> Counts { get; init; } = [];
    public bool LastBucketOpenEnded { get; init; }
}

/// <summary>The longest and the current runs of winning and losing closed trades, by exit time.</summary>
public sealed record TradeStatsStreaks
{
    public int LongestWinStreak { get; init; }
    public int LongestLossStreak { get; init; }
    public int CurrentStreak { get; init; }
}

/// <summary>Hold times of the closed trades in seconds.</summary>
public sealed record TradeStatsHoldTimes
{
    public double MinSeconds { get; init; }
    public double MedianSeconds { get; init; }
    public double MeanSeconds { get; init; }
    public double MaxSeconds { get; init; }
    public TradeStatsHistogram Histogram { get; init; } = new();
}

/// <summary>The running net profit after one closed trade.</summary>
public sealed record TradeStatsCumulativePoint
{
    public DateTime TimeUtc { get; init; }
    public decimal Net { get; init; }
}
