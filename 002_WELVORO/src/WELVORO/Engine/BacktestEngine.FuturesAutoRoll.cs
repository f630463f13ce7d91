/*
 * Converts continuous-futures bars into prices of the contract actually held during a backtest,
 * and moves that held contract forward when it lags the contract the data series has reached.
 * BacktestBar matches each bar to a map segment and sets up the roll state on the first bar. On
 * primary-timeframe bars it also raises SeriesSegment and calls HandleActiveAutoRoll, which loops
 * through scheduled, missing-data, auto-roll or last-safe-day rolls until it catches up, waits, or
 * hits a deferred switch. While the held segment trails the series, bars come from that contract's
 * loaded bars or are synthesised flat. ResolveFuturesAutoRoll merges the algorithm and
 * configuration settings for every roll path and for ResolveAutoRollers.
 */
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

/// <summary>
/// 回测引擎。
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Backed by wd and read only by RequestFuturesRoll, and only on its xd branch.
    /// </summary>
    public Func<Symbol, bool>? LiveFuturesRollRequestHandler { get => wd; set => wd = value; }

    /// <summary>合并算法与配置中的自动换月设置。</summary>
    private (bool Enabled, FuturesAutoRollSource Source) ResolveFuturesAutoRoll()
    {
        var settings = xe as IFuturesAutoRollSettings;
        // An algorithm that does not implement IFuturesAutoRollSettings contributes a default
        // value, so Resolve decides from the configuration values and the platform default flag.
        var algorithmSetting = settings != null ? settings.FuturesAutoRoll : default(FuturesAutoRoll);
        return FuturesAutoRollSettings.Resolve(
            algorithmSetting,
            xp?.FuturesAutoRoll ?? default(FuturesAutoRoll),
            xp?.FuturesAutoRollPlatformDefault ?? false);
    }

    /// <summary>请求立即处理连续合约切换；实盘交给外部钩子处理。</summary>
    bool IAlgorithmExecutionContext.RequestFuturesRoll(string ticker)
    {
        // When xd is set, the request goes to the external handler and returns false if there is
        // no handler or no matching symbol; otherwise the backtest roll runs right away.
        if (xd)
        {
            var handler = LiveFuturesRollRequestHandler;
            if (handler is null) return false;
            var symbol = FindRollableSymbol(ticker);
            if (symbol is null) return false;
            return handler(symbol);
        }
        return RequestBacktestFuturesRoll(ticker);
    }

    /// <summary>按 ticker 查找配置中的品种；未给 ticker 时取连续合约品种或唯一品种。</summary>
    private Symbol? FindRollableSymbol(string? ticker)
    {
        // Only enabled configured symbols are searched; a null xp gives an empty list, so every
        // lookup returns null.
        var symbols = xp?.Symbols.Where(s => s.Enabled).Select(s => s.ToSymbol()).ToList()
            ?? new List<Symbol>();
        if (!string.IsNullOrEmpty(ticker))
            return symbols.FirstOrDefault(s => string.Equals(s.Ticker, ticker, StringComparison.OrdinalIgnoreCase));

        // With no ticker, a continuous-futures symbol wins; otherwise a lone symbol is used, and
        // several non-continuous symbols give null.
        var continuous = symbols.FirstOrDefault(s => s.IsContinuousFutures);
        if (continuous is not null) return continuous;
        return symbols.Count == 1 ? symbols[0] : null;
    }

    /// <summary>回测中立即对匹配的品种执行一次换月。</summary>
    private bool RequestBacktestFuturesRoll(string ticker)
    {
        if (vy.Count == 0) return false;
        if (xh) return false;

        KeyValuePair<Symbol, SymbolRollState>? match = null;
        foreach (var pair in vy)
        {
            // With an empty ticker, a state matches if it is the only one or its key equals xq;
            // the first match in enumeration order is taken.
            bool matches = !string.IsNullOrEmpty(ticker)
                ? string.Equals(pair.Key.Ticker, ticker, StringComparison.OrdinalIgnoreCase)
                : vy.Count == 1 || pair.Key == xq;
            if (matches)
            {
                match = pair;
                break;
            }
        }

        if (!match.HasValue) return false;
        var (symbol, state) = match.Value;

        // A negative Segment means no bar has been seen yet, and Segment at or above SeriesSegment
        // means there is nothing left to roll.
        if (state.Segment < 0) return false;
        if (state.Segment >= state.SeriesSegment) return false;
        if (state.DeferredSwitch.HasValue) return false;
        if (UsesScheduledRoll(symbol, state)) return false;

        var (enabled, source) = ResolveFuturesAutoRoll();
        // Rolls the currently held segment at the aligned xb time; the final true is the flag that
        // differs from the false passed by HandleActiveAutoRoll.
        return TryRollSegment(symbol, state, state.Segment, AlignRollTime(xb), ContinuousRollKind.RollPosition,
            enabled, source, true);
    }

    string? IAlgorithmExecutionContext.GetActiveFuturesContract(Symbol symbol)
    {
        if (vy.Count == 0 || !vy.TryGetValue(symbol, out var state))
            return null;
        // Before the first bar Segment is still negative, so the segment is looked up in the map
        // at xb instead.
        var segment = state.Segment >= 0 ? state.Segment : state.Map.SegmentAt(xb);
        return state.Map.ContractOf(segment);
    }

    /// <summary>将连续合约 bar 换算到当前持有合约的价格。</summary>
    private Bar BacktestBar(Bar bar)
    {
        if (vy.Count == 0 || !vy.TryGetValue(bar.Symbol, out var state))
            return bar;

        // A bar counts as primary when wr has no timeframe for the symbol or the bar matches that
        // timeframe.
        bool primaryTimeframe = !wr.TryGetValue(bar.Symbol, out var timeframe) || bar.Timeframe == timeframe;
        var matchIndex = MatchContract(state, bar, primaryTimeframe);

        if (state.Segment < 0)
        {
            // The first bar sets all three values to the same segment, so no roll is attempted for
            // contracts before the start.
            state.Segment = state.SeriesSegment = matchIndex;
            state.InitialSegment = matchIndex;
        }
        else if (primaryTimeframe)
        {
            SyncContractBars(bar.Symbol, state);
            // SeriesSegment only moves forward, even if a later bar maps to an earlier segment.
            if (matchIndex > state.SeriesSegment)
                state.SeriesSegment = matchIndex;
            HandleActiveAutoRoll(bar.Symbol, state, bar.Timestamp);
        }

        // The held contract is older than the bar's segment, so the price comes from that contract
        // instead of the map conversion.
        if (state.Segment < matchIndex)
            return BacktestBar(state, bar, matchIndex);

        var segment = Math.Max(matchIndex, state.Segment);
        // A secondary-timeframe bar that spans the last switch time is converted with
        // ToRawFlatCloseBar instead of ToRawBar.
        if (!primaryTimeframe &&
            state.LastSwitchTimeUtc is { } lastSwitch &&
            bar.Timestamp < lastSwitch &&
            bar.EndTime > lastSwitch)
            return state.Map.ToRawFlatCloseBar(bar, segment);
        return state.Map.ToRawBar(bar, segment);
    }

    private static int MatchContract(SymbolRollState state, Bar bar, bool primaryTimeframe)
    {
        // Secondary-timeframe bars are matched at the instant one tick before their end, not at
        // their start.
        if (!primaryTimeframe)
            return state.Map.SegmentAt(bar.EndTime.AddTicks(-1));
        return state.Map.SegmentAt(bar.Timestamp);
    }

    private Bar BacktestBar(SymbolRollState state, Bar bar, int segment)
    {
        var real = state.ContractBars.TryGetValue(state.Segment, out var loaded) ? loaded.Item1 : null;
        var contractBar = real?.BarFor(bar.Symbol, bar.Timestamp, bar.EndTime, bar.Timeframe);
        if (contractBar is null)
        {
            // Falls back first to the contract's close at the bar time, then to the last pending
            // close; with neither, the map conversion is used.
            var close = real?.CloseAt(bar.Timestamp) ?? state.LastPendingClose;
            if (close is not { } last) return state.Map.ToRawBar(bar, segment);
            state.SyntheticPendingBars++;
            // Flat bar at the fallback close with zero volume; each one is counted in
            // SyntheticPendingBars.
            contractBar = new Bar(bar.Symbol, bar.Timestamp, last, last, last, last, 0, bar.Timeframe, 0, null, null, 1);
        }

        // Remembered so a later bar with no contract data can be synthesised at this close.
        state.LastPendingClose = contractBar.Close;
        return contractBar;
    }

    /// <summary>在当前合约落后于数据序列时，按计划或自动换月规则推进合约。</summary>
    private void HandleActiveAutoRoll(Symbol symbol, SymbolRollState state, DateTime time)
    {
        // Every branch either returns or continues, so the loop relies on each roll call to raise
        // Segment or set DeferredSwitch.
        while (state.Segment < state.SeriesSegment)
        {
            if (state.DeferredSwitch.HasValue) return;

            var segment = state.Segment;
            var roll = state.Map.Rolls[segment];
            if (xh || UsesScheduledRoll(symbol, state))
            {
                ApplyScheduledRoll(symbol, state, segment, AlignRollTime(ToRollTime(roll.RollTimeUtc)), 0m, false);
                continue;
            }

            var (enabled, source) = ResolveFuturesAutoRoll();
            var schedule = state.Schedules[segment];
            var real = state.ContractBars.TryGetValue(segment, out var loaded) ? loaded.Item1 : null;

            // With no loaded bars for the held contract, it rolls at the map's roll time, through
            // TryRollSegment if auto roll is enabled and ApplyRoll if not.
            if (real is null)
            {
                var missingTime = AlignRollTime(ToRollTime(roll.RollTimeUtc));
                if (enabled)
                    TryRollSegment(symbol, state, segment, missingTime, ContinuousRollKind.MissingContractData,
                        enabled, source, false);
                else
                    ApplyRoll(symbol, state, segment, missingTime, ContinuousRollKind.MissingContractData, source);
                continue;
            }

            if (enabled)
            {
                var rollTime = schedule.AutoRollTimeUtc;
                // Takes the earlier of the auto-roll time and the last safe time. For example,
                // auto 15:00 and safe 14:00 give 14:00, and a bar at 14:30 then rolls at 14:30.
                if (schedule.LastSafeTimeUtc is { } lastSafe && lastSafe < rollTime)
                    rollTime = lastSafe;
                if (time < rollTime) return;
                TryRollSegment(symbol, state, segment, AlignRollTime(time > rollTime ? time : rollTime),
                    ContinuousRollKind.AutoRoll, enabled, source, false);
                continue;
            }

            // With auto roll disabled, it waits until the last safe time is reached and waits
            // without end if none is set.
            if (schedule.LastSafeTimeUtc is not { } safeTime || !(time >= safeTime)) return;
            ApplyRoll(symbol, state, segment, AlignRollTime(time > safeTime ? time : safeTime),
                ContinuousRollKind.LastSafeDayClose, source);
        }
    }

    private void ResolveAutoRollers()
    {
        if (vy.Count == 0)
        {
            return;
        }

        var settingsResolution = ResolveFuturesAutoRoll();
        var enabled = settingsResolution.Item1;
        var source = settingsResolution.Item2;
        // Keeps one switch time of day per root, taken from the first schedule for that root;
        // later schedules with the same root are ignored.
        var times = vy.Values
            .SelectMany(state => state.Schedules)
            .GroupBy(schedule => schedule.Root, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.First().SwitchTimeOfDay,
            StringComparer.Ordinal);
        wc = new ContinuousFuturesAutoRollResolution(enabled, source, times);
    }
}
