namespace WELVORO.Api.Models;

/// <summary>Whether an instrument-manager feature (import, fundamentals) is available on this node, and why not.</summary>
public sealed record FeatureAvailability(bool Available, string? Reason);
