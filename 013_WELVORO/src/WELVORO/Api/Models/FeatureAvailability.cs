namespace WELVORO.Api.Models;

/// <summary>Whether an instrument-manager feature (import, fundamentals) is available on this node.</summary>
public sealed record FeatureAvailability;
