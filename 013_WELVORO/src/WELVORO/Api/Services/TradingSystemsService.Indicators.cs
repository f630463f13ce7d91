namespace WELVORO.Api.Services;

public sealed partial class TradingSystemsService
{
    /// <summary>A chart template a system's setup is detected with, by its family.</summary>
    private sealed record IndicatorDefinition(string TemplateId, string Family);

    /// <summary>A chart template run over a symbol's bars.</summary>
    private sealed record IndicatorRequest(IndicatorDefinition Definition, string Symbol, string Timeframe, IReadOnlyDictionary<string, string> Parameters);

    /// <summary>What a chart template run detected.</summary>
    private sealed record IndicatorResult(IReadOnlyList<IReadOnlyDictionary<string, string>> Rows);
}
