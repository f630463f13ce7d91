using WELVORO.Core.Models;

namespace WELVORO.Data.Loading;

/// <summary>Explicit opt-in for ingesting native tick aggregates as a distinct stream variant.</summary>
public sealed class TickAggregationOptions
{
    /// <summary>Environment variable from which <see cref="FromEnvironment" /> builds an enabled instance.</summary>
    public const string EnabledEnvVar = "WELVORO_TICK_AGGREGATION_ENABLED";

    private static readonly TickAggregationOptions Instance = new(false);

    private readonly bool _enabled;

    public TickAggregationOptions(bool enabled)
    {
        _enabled = enabled;
    }

    /// <summary>Default instance: aggregation disabled.</summary>
    public static TickAggregationOptions Disabled => Instance;

    /// <summary>Whether aggregation was explicitly requested.</summary>
    public bool Enabled => _enabled;

    /// <summary>Cache-identity discriminator, distinct per enablement state.</summary>
    public string CacheIdentity => _enabled ? "tick-aggregation:enabled" : "tick-aggregation:disabled";

    /// <summary>Reads the opt-in from the environment variable.</summary>
    public static TickAggregationOptions FromEnvironment(string? enabledEnvVar = null)
    {
        // A null name falls back to EnabledEnvVar.
        var value = Environment.GetEnvironmentVariable(enabledEnvVar ?? EnabledEnvVar);
        // Unset or unrecognised values return the shared disabled instance. Only the enabled case
        // allocates.
        return IsTruthy(value) ? new TickAggregationOptions(true) : Disabled;
    }

    private static bool IsTruthy(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var trimmed = value.Trim();
        // Only true, 1 or on enable, compared case-insensitively after trimming. Yes, false or any
        // other text disables.
        return trimmed.Equals("true", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("1", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("on", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Timestamp inclusion predicate for replay slicing, identified by a cache identity.
/// </summary>
public sealed class TickReplayTimestampFilter
{
    /// <summary>Predicate over (symbol, UTC event time), for in-process replay slicing.</summary>
    private readonly Func<Symbol, DateTime, bool> _includes;

    /// <summary>
    /// <paramref name="cacheIdentity" /> must uniquely identify the window-selection choice.
    /// </summary>
    public TickReplayTimestampFilter(string cacheIdentity, Func<Symbol, DateTime, bool> includes)
    {
        // The identity keys cached results, so a whitespace-only identity is rejected just like an
        // empty one.
        if (string.IsNullOrWhiteSpace(cacheIdentity))
            throw new ArgumentException("A non-empty cache identity must describe the window choice.",
                nameof(cacheIdentity));

        CacheIdentity = cacheIdentity;
        _includes = includes ?? throw new ArgumentNullException(nameof(includes));
    }

    /// <summary>Non-empty textual identity of the replay window.</summary>
    public string CacheIdentity { get; }

    /// <summary>True when the event falls inside the selected window.</summary>
    public bool Includes(Symbol symbol, long sipTimestampNanoseconds)
    {
        // Nanoseconds become 100 ns ticks after the Unix epoch. Integer division truncates, so
        // 1_234_567_899 ns gives 12_345_678 ticks, 1.2345678 s after the epoch, with UTC kind.
        return _includes(symbol, DateTime.UnixEpoch.AddTicks(sipTimestampNanoseconds / 100L));
    }
}
