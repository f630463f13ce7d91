using Layouts;

namespace WELVORO.Engine.Native;

/// <summary>
/// Portfolio allocation metadata accepted across the native boundary.
/// The value holds no resources and owns no mutable state.
/// </summary>
public readonly struct NativePortfolioWeight
{
    private readonly CompactDecimal minimum;
    private readonly CompactDecimal maximum;
    private readonly double raw;
    private readonly int active;
    private readonly int reserved;

    /// <summary>Creates portfolio-weight metadata without additional normalization.</summary>
    public NativePortfolioWeight(
        decimal minimum,
        decimal maximum,
        double raw,
        bool active)
    {
        // Minimum and maximum are converted independently; nothing checks that minimum stays below
        // maximum.
        this.minimum = CompactDecimal.FromDecimal(minimum);
        this.maximum = CompactDecimal.FromDecimal(maximum);
        this.raw = raw;
        // An int holding 1 or 0 keeps a fixed four-byte width, unlike bool.
        this.active = active ? 1 : 0;
        // Reserved is always zero.
        reserved = 0;
    }
}
