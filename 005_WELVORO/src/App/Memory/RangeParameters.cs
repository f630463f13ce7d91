/*
 * Bundles four decimal settings into one immutable value compared field by field.
 */
namespace App.Memory
{
    internal readonly record struct RangeParameters(
        decimal UpperScale,
        decimal LowerScale,
        decimal MinimumRangeExtraFactor,
        decimal CompressionUpperShare);
}
