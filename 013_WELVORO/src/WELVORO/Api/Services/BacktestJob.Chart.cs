using WELVORO.Api.Models;
using WELVORO.Core.Models;
using WELVORO.Core.Services;

namespace WELVORO.Api.Services;

/// <summary>
/// The job's chart: the chart type its parameters ask for, and the market bars the run has been
/// fed so far (the bars handler reads them while the run has stored none).
/// </summary>
public sealed partial class BacktestJob
{
    private readonly List<Bar> _executionBars = [];

    /// <summary>The chart type and Renko brick of the run's parameters; candlesticks when none are given.</summary>
    public PriceChartSettings ChartSettings => PriceChartProjector.FromParameters(_request.Parameters ?? []);

    /// <summary>Records a market bar the engine fed the run.</summary>
    internal void CaptureExecutionBar(Bar bar)
    {
        lock (_executionBars)
            _executionBars.Add(bar);
    }

    /// <summary>The market bars fed to the run so far, in the order they came.</summary>
    public IReadOnlyList<Bar> GetExecutionBars()
    {
        lock (_executionBars)
            return _executionBars.ToList();
    }

    /// <summary>The bars the strategy's chart signals on: Renko bricks of the market bars for a Renko chart, else none.</summary>
    public IReadOnlyList<Bar> GetSignalBars()
    {
        var settings = ChartSettings;
        if (!settings.IsRenko)
            return [];
        return GetExecutionBars()
            .GroupBy(bar => bar.Symbol)
            .SelectMany(group => RenkoBarProjector.Project(group, settings.RenkoBrickSize!.Value))
            .ToList();
    }
}
