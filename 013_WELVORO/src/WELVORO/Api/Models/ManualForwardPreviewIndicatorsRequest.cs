/*
 * Requests indicator values for one symbol, feed, account and timeframe, passing the chart
 * indicator setup as a JSON string.
 */
namespace WELVORO.Api.Models;

public sealed record ManualForwardPreviewIndicatorsRequest
{
    public ManualForwardPreviewIndicatorsRequest()
    {
    }

    public string Symbol { get; init; } = default!;
    public string Feed { get; init; } = default!;
    public string AccountId { get; init; } = default!;
    public string Timeframe { get; init; } = default!;
    public string SourceResolution { get; init; } = default!;
    public DateTime? EndUtc { get; init; }
    public string ChartIndicatorsJson { get; init; } = default!;
    /// <summary>
    /// Take and EndUtc are nullable, so leaving either unset is distinct from zero or MinValue.
    /// </summary>
    public int? Take { get; init; }
}
