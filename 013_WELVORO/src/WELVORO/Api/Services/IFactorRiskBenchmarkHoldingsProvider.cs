namespace WELVORO.Api.Services;

/// <summary>A source of a benchmark's published holdings, as FactorRiskBenchmarkService takes it.</summary>
public interface IFactorRiskBenchmarkHoldingsProvider
{
}
