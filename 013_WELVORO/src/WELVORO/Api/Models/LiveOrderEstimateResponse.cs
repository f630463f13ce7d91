namespace WELVORO.Api.Models;

/// <summary>The estimate of a live order's size and cost for a session.</summary>
public sealed record LiveOrderEstimateResponse;
