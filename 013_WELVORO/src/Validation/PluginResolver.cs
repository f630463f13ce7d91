using WELVORO.Algorithms;
using WELVORO.Api.Services;

namespace Validation;

/// <summary>Finds the plug-in that computes a chart indicator: the loaded plugin indicator named by its type.</summary>
public static class PluginResolver
{
    /// <summary>Null when no loader is given or no loaded plugin holds the indicator's type.</summary>
    public static IChartIndicatorPlugin? ResolveChartIndicatorActivity(ChartIndicatorDefinition definition, PluginAlgorithmLoader? pluginLoader) =>
        pluginLoader?.CreateIndicatorPlugin(definition.GetResolvedType());
}
