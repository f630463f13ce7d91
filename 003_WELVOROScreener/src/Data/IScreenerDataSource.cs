using WELVORO.Core.Models;
using WELVORO.Screener.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Screener.Data;

/// <summary>
/// Historical + live data for the screener. Implementations must not block <see cref="SubscribeRow(ScreenerRowSpec, Symbol, Action{Bar}, Action{Tick}?, Timeframe?)"/> / <see cref="SubscribeQuoteStream(ScreenerRowSpec, Symbol, Action{Tick})"/> callbacks on long network I/O.
/// </summary>
public interface IScreenerDataSource
{
    /// <summary>
    /// The longer SubscribeRow and SubscribeQuoteStream overloads drop onCatchUpBars and
    /// onRecoveredTick unless an implementation overrides them. Being default interface members,
    /// they are callable only through an IScreenerDataSource reference, not through the
    /// implementing class.
    /// </summary>
    ScreenerRefreshMode Mode { get; }

    /// <summary>Bar timeframe for indicator context (for example, 1D).</summary>
    Task<IReadOnlyList<Bar>> GetRecentBarsAsync(
        Symbol symbol,
        Timeframe timeframe,
        int count,
        CancellationToken cancellationToken);

    /// <summary>Subscribe to bar-complete and optional intra-bar updates.</summary>
    IDisposable SubscribeRow(
        ScreenerRowSpec row,
        Symbol symbol,
        Action<Bar> onBar,
        Action<Tick>? onTick,
        Timeframe? effectiveTimeframe = null);

    /// <summary>Low-latency quote stream for market mode (best-effort ticks).</summary>
    IDisposable SubscribeQuoteStream(ScreenerRowSpec row, Symbol symbol, Action<Tick> onTick);

    /// <summary>Overload with a cold-start catch-up callback. The default implementation ignores <paramref name="onCatchUpBars"/>.</summary>
    public IDisposable SubscribeRow(
        ScreenerRowSpec row,
        Symbol symbol,
        Action<Bar> onBar,
        Action<Tick>? onTick,
        Timeframe? effectiveTimeframe,
        Action<IReadOnlyList<Bar>>? onCatchUpBars) =>
        SubscribeRow(row, symbol, onBar, onTick, effectiveTimeframe);

    /// <summary>Overload with a recovered-tick callback. The default implementation ignores <paramref name="onRecoveredTick"/>.</summary>
    public IDisposable SubscribeQuoteStream(ScreenerRowSpec row, Symbol symbol, Action<Tick> onTick, Action<Tick>? onRecoveredTick) =>
        SubscribeQuoteStream(row, symbol, onTick);
}
