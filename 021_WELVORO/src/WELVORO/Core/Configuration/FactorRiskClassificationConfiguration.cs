/*
 * Holds the factor risk classification provider name, defaulting to "deterministic".
 */
namespace WELVORO.Core.Configuration;

public sealed class FactorRiskClassificationConfiguration
{
    public string Provider { get; set; } = "deterministic";
}
