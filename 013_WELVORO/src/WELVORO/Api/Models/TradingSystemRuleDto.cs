namespace WELVORO.Api.Models;

/// <summary>One rule of a trading system, as its guide artifact lists it (no member is read).</summary>
public sealed record TradingSystemRuleDto;
