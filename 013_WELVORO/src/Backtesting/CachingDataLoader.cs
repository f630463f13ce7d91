/*
 * Wraps per-symbol loaders behind one loader, routing each engine symbol to a provider symbol and
 * its loader, and caching results by symbol and date range. The constructor snapshots and
 * validates the route table. TryGetCachedTicks checks the local tick cache, then the routed
 * loader's own cache, and stores that result after renaming each tick to the engine symbol. Both
 * cache dictionaries are shared state guarded by one lock object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace Backtesting;

internal sealed partial class CachingDataLoader :
    IDataLoader,
    ITickReplayDataLoader,
    IBarCacheLookup,
    ITickCacheLookup,
    ITickReplayCacheLookup,
    IDataLoaderCacheIdentity,
    IDataLoaderPreparationLifetime,
    ICorporateActionSource
{
    /// <summary>
    /// A copy is made in the constructor, so later changes to the caller's dictionary do not alter
    /// routing.
    /// </summary>
    private readonly IReadOnlyDictionary<Symbol, DataLoaderRoute> _routes;
    /// <summary>
    /// Guards both caches; the provider lookup runs outside it, so a slow loader does not block
    /// other callers.
    /// </summary>
    private readonly object _syncRoot = new object();
    private readonly Dictionary<BarCacheKey, IReadOnlyList<Bar>> _barCache =
        new Dictionary<BarCacheKey, IReadOnlyList<Bar>>();
    private readonly Dictionary<TickCacheKey, IReadOnlyList<Tick>> _tickCache =
        new Dictionary<TickCacheKey, IReadOnlyList<Tick>>();

    public CachingDataLoader(IReadOnlyDictionary<Symbol, DataLoaderRoute> routes)
    {
        ArgumentNullException.ThrowIfNull(routes, Localization.Messages.yM());

        if (routes.Count == 0)
        {
            throw new ArgumentException(Localization.Messages.ym(), Localization.Messages.yM());
        }

        _routes = new Dictionary<Symbol, DataLoaderRoute>(routes);

        if (_routes.Any(IsInvalidRoute))
        {
            throw new ArgumentException(Localization.Messages.yN(), Localization.Messages.yM());
        }

        // Engine symbols must carry an engine identity and provider symbols must not, so the two
        // kinds cannot be mixed up when ticks are remapped.
        foreach (KeyValuePair<Symbol, DataLoaderRoute> route in _routes)
        {
            if (!route.Key.EngineIdentity.HasValue)
            {
                throw new ArgumentException(
                    $"{Localization.Messages.yn()}{route.Key}{Localization.Messages.yO()}",
                    Localization.Messages.yM());
            }

            if (route.Value.ProviderSymbol.EngineIdentity.HasValue)
            {
                throw new ArgumentException(
                    $"{Localization.Messages.yo()}{route.Value.ProviderSymbol}{Localization.Messages.yP()}",
                    Localization.Messages.yM());
            }
        }
    }

    public bool TryGetCachedTicks(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        out IReadOnlyList<Tick> ticks)
    {
        DataLoaderRoute route = GetRoute(symbol);
        TickCacheKey key = new TickCacheKey(symbol, startDate, endDate);

        lock (_syncRoot)
        {
            if (_tickCache.TryGetValue(key, out ticks))
            {
                return true;
            }
        }

        // A loader without ITickCacheLookup, a provider miss and a null list are all reported as a
        // miss; nothing is loaded here.
        ITickCacheLookup lookup = route.Loader as ITickCacheLookup;
        if (lookup == null
            || !lookup.TryGetCachedTicks(route.ProviderSymbol, startDate, endDate, out IReadOnlyList<Tick> providerTicks)
            || providerTicks == null)
        {
            ticks = null;
            return false;
        }

        lock (_syncRoot)
        {
            // Checked again because another thread may have stored this key while the lock was
            // released; Add would throw on the duplicate.
            if (_tickCache.TryGetValue(key, out ticks))
            {
                return true;
            }

            Tick[] remappedTicks = new Tick[providerTicks.Count];
            for (int i = 0; i < providerTicks.Count; i++)
            {
                Tick tick = providerTicks[i];
                // A tick for any other symbol throws InvalidDataException before anything is
                // cached for this key.
                EnsureProviderSymbol(symbol, route.ProviderSymbol, tick.Symbol, Localization.Messages.Gm());
                remappedTicks[i] = tick.WithSymbol(symbol);
            }

            _tickCache.Add(key, remappedTicks);
            ticks = remappedTicks;
            return true;
        }
    }

    private static void EnsureProviderSymbol(
        Symbol requestedSymbol,
        Symbol providerSymbol,
        Symbol actualSymbol,
        string dataKind)
    {
        if (actualSymbol != providerSymbol)
        {
            throw new InvalidDataException(
                $"{Localization.Messages.yR()}{requestedSymbol}{Localization.Messages.yr()}{dataKind}{Localization.Messages.yS()}{Localization.Messages.CV()}{actualSymbol}{Localization.Messages.ys()}{providerSymbol}{Localization.Messages.CL()}");
        }
    }
}
