using global::WELVORO.Api.Models;

namespace Backtesting;

internal static partial class FactorRiskPresets
{
    /// <summary>The factors research examples start from: the equity sector set of the provider.</summary>
    internal static IReadOnlyList<FactorRiskProxyDefinition> ExampleFactors(string provider) => BuildEquitySectorProxies(provider);

    /// <summary>The presets the factor-risk catalog offers: the equity sector set, then the multi-asset set.</summary>
    internal static IReadOnlyList<FactorRiskPreset> Presets(string provider) =>
    [
        new FactorRiskPreset { Id = UsEquitySectorsPresetId, Factors = BuildEquitySectorProxies(provider) },
        new FactorRiskPreset { Id = GlobalMultiAssetPresetId, Factors = BuildMultiAssetProxies(provider) },
    ];

    /// <summary>
    /// One factor proxy: a named series of the provider's daily bars of a symbol, in a factor group,
    /// quoted in dollars; the id is the symbol in lower case.
    /// </summary>
    private static FactorRiskProxyDefinition Proxy(string name, string symbol, string group, string? description, string provider) =>
        new(
            symbol.ToLowerInvariant(),
            name,
            group,
            description ?? string.Empty,
            string.Empty,
            symbol,
            provider,
            string.Empty,
            string.Empty,
            string.Empty,
            "USD",
            null,
            string.Empty,
            string.Empty);
}
