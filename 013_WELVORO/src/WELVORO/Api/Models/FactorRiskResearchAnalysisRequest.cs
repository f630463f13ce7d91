/*
 * Request record for a factor risk analysis of a caller-supplied list of research positions.
 * Capital is the only non-nullable member, so it reads as zero when omitted.
 */
using System.Collections.Generic;
using WELVORO.Core.Risk;

namespace WELVORO.Api.Models;

public sealed record FactorRiskResearchAnalysisRequest
{
    public string? ReportingCurrency { get; init; }

    public decimal Capital { get; init; }

    public List<FactorRiskResearchPosition>? Assets { get; init; }

    public FactorRiskModelRequest? Model { get; init; }

    public FactorRiskSettings? Settings { get; init; }

    public List<FactorRiskScenario>? Scenarios { get; init; }
}
