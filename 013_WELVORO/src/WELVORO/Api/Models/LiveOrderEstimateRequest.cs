namespace WELVORO.Api.Models;

/// <summary>The order size, in lots, a live session is asked to estimate.</summary>
public sealed class LiveOrderEstimateRequest
{
    public decimal Lots { get; init; }
}
