namespace WELVORO.Core.Models;

/// <summary>Defines a rule for price tick increments based on price ranges.</summary>
public readonly record struct PriceIncrementRule(decimal LowerEdge, decimal Increment);
