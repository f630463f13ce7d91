/*
 * Request record for a factor risk analysis of a single portfolio, identified by id. Every member
 * is nullable and may be omitted.
 */
using System.Collections.Generic;
using WELVORO.Core.Risk;

namespace WELVORO.Api.Models;

public sealed record FactorRiskPortfolioAnalysisRequest
{
    public string? PortfolioId { get; init; }

    public string? CurrencyCode { get; init; }

    public FactorRiskModelRequest? Model { get; init; }

    public FactorRiskSettings? Settings { get; init; }

    public List<FactorRiskScenario>? Scenarios { get; init; }
}
