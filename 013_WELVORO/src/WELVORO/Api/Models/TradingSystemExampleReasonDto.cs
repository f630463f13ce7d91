namespace WELVORO.Api.Models;

/// <summary>One reason, in detail, why a historical example matched (no member is read yet).</summary>
public sealed record TradingSystemExampleReasonDto;
