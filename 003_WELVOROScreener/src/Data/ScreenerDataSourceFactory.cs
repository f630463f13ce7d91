using WELVORO.Screener.Models;

namespace WELVORO.Screener.Data;

/// <summary>
/// Selects an <see cref="IScreenerDataSource"/> based on
/// <see cref="ScreenerConfig.RefreshMode"/>. The Live path still needs a
/// vendor-specific source supplied by the app wiring; tests often omit it to
/// use the deterministic fallback. Replay wires
/// <see cref="ReplayScreenerDataSource"/> directly to local data (Story 11.2)
/// and ignores the live builder.
/// </summary>
public sealed class ScreenerDataSourceFactory
{
    private readonly WELVORO.Data.Loading.IDataLoader _loader;
    private readonly Func<ScreenerConfig, IScreenerDataSource>? _liveSourceBuilder;

    public ScreenerDataSourceFactory(
        WELVORO.Data.Loading.IDataLoader loader,
        Func<ScreenerConfig, IScreenerDataSource>? liveSourceBuilder = null)
    {
        // Required even with a live builder, because every path can end in a replay source.
        _loader = loader ?? throw new ArgumentNullException(nameof(loader));
        _liveSourceBuilder = liveSourceBuilder;
    }

    /// <summary>
    /// The Live-mode data-source builder supplied at construction, or
    /// <see langword="null"/> if none (tests / replay-only wiring).
    /// </summary>
    public Func<ScreenerConfig, IScreenerDataSource>? LiveSourceBuilder => _liveSourceBuilder;

    /// <summary>
    /// Chooses the runtime data source for <paramref name="config"/>. Replay
    /// mode always returns local deterministic data.
    /// </summary>
    public IScreenerDataSource Create(ScreenerConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        // Replay never calls the live builder, even when one was supplied.
        if (config.RefreshMode == ScreenerRefreshMode.Replay)
            return CreateReplay(config);

        // A missing builder, or one that returns null, falls back to replay data, so Live mode
        // never returns null.
        var live = _liveSourceBuilder?.Invoke(config);
        return live ?? CreateReplay(config);
    }

    private ReplayScreenerDataSource CreateReplay(ScreenerConfig config) =>
        new(_loader, config.ReplaySpeed, null);
}
