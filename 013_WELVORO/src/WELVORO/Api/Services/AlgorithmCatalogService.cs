using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>Describes loaded plug-in algorithms as the indicator sources of new alerts.</summary>
public static class AlgorithmCatalogService
{
    public static StandaloneAlertIndicatorSource ToIndicatorDescriptor(string algorithmId, string name, Type instanceType, Dictionary<string, object?> properties) => new()
    {
        Id = algorithmId,
        Name = string.IsNullOrWhiteSpace(name) ? algorithmId : name,
        Type = instanceType.FullName ?? instanceType.Name,
        Properties = properties,
    };
}
