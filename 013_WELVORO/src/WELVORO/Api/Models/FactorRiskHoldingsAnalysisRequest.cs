/*
 * Request record for a holdings-based factor risk analysis, using model, settings, scenario,
 * override and currency conversion types from WELVORO.Core.Risk. Every member is nullable, so
 * callers may omit any of them.
 */
using System.Collections.Generic;
using WELVORO.Core.Risk;

namespace WELVORO.Api.Models;

public sealed record FactorRiskHoldingsAnalysisRequest
{
    public List<string>? AccountKeys { get; init; }

    public string? ReportingCurrency { get; init; }

    public decimal? PortfolioValueOverride { get; init; }

    public List<FactorRiskHoldingHistoryOverride>? HistoryOverrides { get; init; }

    public List<FactorRiskCurrencyConversion>? CurrencyConversions { get; init; }

    public FactorRiskModelRequest? Model { get; init; }

    public FactorRiskSettings? Settings { get; init; }

    public List<FactorRiskScenario>? Scenarios { get; init; }
}
