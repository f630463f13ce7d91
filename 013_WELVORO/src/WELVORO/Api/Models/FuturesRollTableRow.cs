namespace WELVORO.Api.Models;

/// <summary>One contract of a provider's futures roll table: its dates, its roll, and the manual override on it.</summary>
public sealed record FuturesRollTableRow(
    string Provider,
    string Symbol,
    int ContractMonth,
    DateOnly? ExpirationDate,
    DateOnly? FirstNoticeDate,
    DateOnly RollTradingDate,
    DateOnly? RuleRollTradingDate,
    DateTime RollTimeUtc,
    bool RollDateOverridden,
    decimal? Offset);
