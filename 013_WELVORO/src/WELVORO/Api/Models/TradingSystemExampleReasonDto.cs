namespace WELVORO.Api.Models;

/// <summary>One reason, in detail, why a historical example matched (no member is read).</summary>
public sealed record TradingSystemExampleReasonDto;
