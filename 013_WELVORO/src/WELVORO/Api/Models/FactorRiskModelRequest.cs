namespace WELVORO.Api.Models;

/// <summary>The factor model a factor-risk analysis is asked to use.</summary>
public sealed record FactorRiskModelRequest;
