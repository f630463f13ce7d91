using WELVORO.Algorithms;
using WELVORO.Indicators;

namespace WELVORO.Api.Services;

public sealed partial class PluginAlgorithmLoader
{
    /// <summary>
    /// The chart-indicator plug-in for an indicator type of a loaded plugin (its type name, ignoring
    /// case), or null when no loaded plugin holds one.
    /// </summary>
    public IChartIndicatorPlugin? CreateIndicatorPlugin(string type) =>
        plugins.Values.SelectMany(plugin => plugin.IndicatorTypes)
            .Where(indicatorType => string.Equals(indicatorType.Name, type, StringComparison.OrdinalIgnoreCase))
            .Select(CreateIndicator)
            .FirstOrDefault(indicator => indicator is not null);

    /// <summary>A plugin's indicator type, run on the chart as a new instance per series.</summary>
    private sealed partial record PluginIndicator : IChartIndicatorPlugin
    {
        string IChartIndicatorPlugin.Type => Catalog.Name;

        WELVORO.Algorithms.PluginIndicatorCatalogEntry IChartIndicatorPlugin.Catalog =>
            new() { Type = Catalog.Name, Label = Catalog.Name, Description = Catalog.TypeName };

        public IChartIndicatorStream CreateStream(ChartIndicatorDefinition indicator, IPluginIndicatorSessionCalendar sessionCalendar) =>
            Activator.CreateInstance(Type) is IIndicator<decimal> instance
                ? new IndicatorStream(instance, new PluginIndicatorSeriesMetadata
                {
                    IndicatorId = indicator.Id,
                    Type = Catalog.Name,
                    ValueLabel = instance.Name,
                    IncludeInPriceScale = indicator.IncludeInPriceScale ?? true
                })
                : throw new NotSupportedException($"Indicator '{Catalog.TypeName}' gives no decimal value.");
    }

    /// <summary>Feeds each display bar's close to the indicator; its value counts once it is ready.</summary>
    private sealed class IndicatorStream(IIndicator<decimal> indicator, PluginIndicatorSeriesMetadata metadata) : IChartIndicatorStream
    {
        public PluginIndicatorSeriesMetadata Metadata => metadata;

        public void OnSourceBar(PluginIndicatorBar sourceBar)
        {
        }

        public PluginIndicatorSample OnDisplayBar(PluginIndicatorBar displayBar)
        {
            indicator.Update(displayBar.Close, displayBar.Timestamp);
            return new PluginIndicatorSample { Timestamp = displayBar.Timestamp, Value = indicator.IsReady ? indicator.Current : null };
        }
    }
}
