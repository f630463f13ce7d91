namespace WELVORO.Massive.Options;

/// <summary>
/// Provenance of an option's historical underlying.
/// </summary>
internal static class OptionHistoricalUnderlyingProvenance
{
    /// <summary>Stands for an underlying that could not be resolved; never a ticker.</summary>
    internal const string UnavailableSentinel = "_UNAVAILABLE";
}
