namespace WELVORO.Api.Models;

/// <summary>The series loaded for a factor-risk analysis.</summary>
public sealed record FactorRiskDataResult;
