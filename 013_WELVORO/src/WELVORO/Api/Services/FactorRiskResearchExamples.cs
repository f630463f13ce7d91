/*
 * Reads research examples from a JSON array embedded in the assembly and turns each element into a
 * FactorRiskResearchExampleResponse. The provider is checked first, then the resource is opened
 * and parsed, and the elements are projected into an array.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Api.Models;
using Backtesting;

namespace WELVORO.Api.Services;

public static class FactorRiskResearchExamples
{
    public static IReadOnlyList<FactorRiskResearchExampleResponse> Get(string? provider)
    {
        // Only two provider values are accepted. Null or any other value throws before the
        // resource is opened.
        if (provider != Resources.ProviderCatalog.Ff() && provider != Resources.ProviderCatalog.Cp())
        {
            throw new ArgumentException(Resources.ProviderCatalog.vK());
        }

        using var stream = typeof(FactorRiskResearchExamples).Assembly
            .GetManifestResourceStream(Resources.ProviderCatalog.vk())
            ?? throw new InvalidOperationException(Resources.ProviderCatalog.vL());

        using var document = JsonDocument.Parse(stream);
        var defaultFactorRiskProxies = FactorRiskPresets.ExampleFactors(provider);
        var root = document.RootElement;

        // GetProperty throws if a required property is missing, and the two leading strings throw
        // if their value is null. A null third array becomes empty. Factors, matched
        // case-insensitively, and the preset id are optional and stay null when absent. ToArray
        // runs the projection before the JsonDocument is disposed.
        return root.EnumerateArray()
            .Select(item => new FactorRiskResearchExampleResponse(
                item.GetProperty(Resources.ProviderCatalog.dX()).GetString()
                    ?? throw new InvalidOperationException(Resources.ProviderCatalog.dY()),
                item.GetProperty(Resources.ProviderCatalog.dZ()).GetString()
                    ?? throw new InvalidOperationException(Resources.ProviderCatalog.ea()),
                JsonSerializer.Deserialize<string[]>(
                    item.GetProperty(Resources.ProviderCatalog.eb()).GetRawText()) ?? [],
                item.TryGetProperty(Resources.ProviderCatalog.ec(), out var factors)
                    ? JsonSerializer.Deserialize<FactorRiskProxyDefinition[]>(
                        factors.GetRawText(),
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        })
                    : null,
                item.TryGetProperty(Resources.ProviderCatalog.ed(), out var presetId)
                    ? presetId.GetString()
                    : null))
            .ToArray();
    }
}
