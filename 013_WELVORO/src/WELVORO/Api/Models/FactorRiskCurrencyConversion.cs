namespace WELVORO.Api.Models;

/// <summary>A currency conversion applied to holdings before a factor-risk analysis.</summary>
public sealed record FactorRiskCurrencyConversion;
