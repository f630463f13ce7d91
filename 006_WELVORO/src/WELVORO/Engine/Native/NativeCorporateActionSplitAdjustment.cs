namespace WELVORO.Engine.Native;

/// <summary>Split-adjusted quantity and latest-price values returned over the common fixed-scale Native boundary.</summary>
public readonly record struct NativeCorporateActionSplitAdjustment(decimal Quantity, decimal Price);
