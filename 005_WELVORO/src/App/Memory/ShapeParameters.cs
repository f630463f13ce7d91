/*
 * Holds thirteen decimal weights, thresholds and magnitudes as one immutable value type.
 */
namespace App.Memory
{
    /// <summary>
    /// As a record struct, two instances are equal only when every field matches.
    /// </summary>
    internal readonly record struct ShapeParameters(
        decimal CyclicalWeight,
        decimal RegimeWeight,
        decimal NoiseWeight,
        decimal MicroWeight,
        decimal JumpThreshold,
        decimal JumpMagnitude,
        decimal VolatilityFloor,
        decimal VolatilityRange,
        decimal SessionWeight,
        decimal PathNoiseWeight,
        decimal RangeWeight,
        decimal WickSpikeThreshold,
        decimal WickSpikeMagnitude);
}
