/*
 * Returns bars for a symbol, feed and account, together with the requested timeframe, the source
 * resolution and where the data came from.
 */
namespace WELVORO.Api.Models;

public sealed record ManualForwardPreviewBarsResponse
{
    public ManualForwardPreviewBarsResponse()
    {
    }

    public string Symbol { get; init; } = default!;
    public string Feed { get; init; } = default!;
    public string AccountId { get; init; } = default!;
    public string RequestedTimeframe { get; init; } = default!;
    public string SourceResolution { get; init; } = default!;
    public DateTime ComputedAtUtc { get; init; }
    public DateTime? StartUtc { get; init; }
    public DateTime? EndUtc { get; init; }
    public bool LoadedFromLocalData { get; init; }
    /// <summary>
    /// Starts as an empty list, so an unset response carries no bars instead of null.
    /// </summary>
    public List<BarDto> Bars { get; init; } = [];
}
