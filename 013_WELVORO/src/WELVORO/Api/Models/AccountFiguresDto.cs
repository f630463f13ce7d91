namespace WELVORO.Api.Models;

/// <summary>
/// The figures of one broker account: its balance, equity and open profit now, and its day, week
/// and month periods, with where the numbers came from.
/// </summary>
public sealed class AccountFiguresDto
{
    public string AccountKey { get; init; } = string.Empty;
    public string? Currency { get; init; }
    public bool IsDemo { get; init; }
    public bool Connected { get; init; }
    public decimal? Balance { get; init; }
    public decimal? Equity { get; init; }
    public decimal? OpenPnl { get; init; }
    public string BalanceKind { get; init; } = string.Empty;
    public string DayConvention { get; init; } = string.Empty;
    public string? Source { get; init; }
    public int? OpenPositions { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = [];
    public AccountPeriodFigureDto Today { get; init; } = new();
    public AccountPeriodFigureDto Week { get; init; } = new();
    public AccountPeriodFigureDto Month { get; init; } = new();
    public DateTime? AsOfUtc { get; init; }
    public DateTime? UpdatedAtUtc { get; init; }
}
