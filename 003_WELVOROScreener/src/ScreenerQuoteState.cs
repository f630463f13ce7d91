/*
 * Keeps a mutable market-data snapshot for one instrument by merging bars and live ticks into
 * OHLC, bid/ask and previous-close values that GetField reads. Bars arrive through Seed, OnBar,
 * ProcessBar or ApplyBarHistory, and each of these that applies a bar goes through SetOhlcFromBar.
 * Ticks go through OnTick into ApplyTick. For Market.Massive, trade ticks and bars are folded into
 * a lazily created BarBuilder, and MergeAggregate copies its extremes, close and completed-bar
 * close back onto this object. The timestamps of the close, bid and mid decide which price
 * FormingClose and Last report, and a quote time past the current bar's period moves PreviousClose
 * forward.
 */
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Screener.Models;
using App.ScreenerRows;

namespace WELVORO.Screener;

/// <summary>
/// Current market data snapshot for a single instrument.
/// All fields are nullable – a null value means "data not yet available."
/// </summary>
public sealed class ScreenerQuoteState
{
    /// <summary>
    /// Time of the price now held in Close. It comes from a bar timestamp, a trade tick or the
    /// aggregate's CloseTime, and is compared against the bid and mid times.
    /// </summary>
    private DateTime? _closeUpdateUtc;
    private Bar? _lastBar;
    private DateTime? _midUpdateUtc;
    private DateTime? _bidUpdateUtc;
    /// <summary>
    /// Becomes true once a trade tick or an aggregate close has set Close, and is never reset here.
    /// From then on FormingClose stops preferring a newer bid.
    /// </summary>
    private bool _massiveClosedFormingTickVolume;
    /// <summary>
    /// Created on the first Market.Massive trade tick or bar. While its Close is non-null,
    /// IsQuotePastBar always returns false.
    /// </summary>
    private BarBuilder? _massiveAggregate;

    // ── Core OHLC fields ──────────────────────────────────────────

    public decimal? Open { get; private set; }
    public decimal? High { get; private set; }
    public decimal? Low { get; private set; }
    public decimal? Close { get; private set; }
    /// <summary>
    /// Volume comes from bar.QuantityVolume, while RawVolume and VolumeScale copy the bar's raw
    /// fields. Ticks never change any of the three.
    /// </summary>
    public decimal? Volume { get; private set; }
    internal long RawVolume { get; private set; }
    internal long VolumeScale { get; private set; } = 1;
    public decimal? PreviousClose { get; private set; }

    // ── Tick-level fields ─────────────────────────────────────────

    public decimal? Bid { get; private set; }
    public decimal? Ask { get; private set; }

    /// <summary>
    /// Returns the later of the aggregate's LastObservedUtc and LastPriceUpdateUtc. For example, a
    /// price at 10:00:05 and an observation at 10:00:07 give 10:00:07.
    /// </summary>
    public DateTime? LastUpdateUtc
    {
        get
        {
            DateTime? observedUtc = _massiveAggregate?.LastObservedUtc;

            if (observedUtc.HasValue
                && (!LastPriceUpdateUtc.HasValue || observedUtc.Value > LastPriceUpdateUtc.Value))
            {
                return observedUtc;
            }

            return LastPriceUpdateUtc;
        }
    }

    /// <summary>
    /// Every bar application and every non-trade or non-Massive tick overwrites this value. Massive
    /// trade ticks only move it forward.
    /// </summary>
    internal DateTime? LastPriceUpdateUtc { get; private set; }

    internal Bar? MassiveFormingBar => _massiveAggregate?.FormingBar;

    // ── Computed convenience fields ────────────────────────────────

    /// <summary>
    /// Best available current price: the bid when it is newer than the close,
    /// otherwise the close, falling back to the bid.
    /// </summary>
    public decimal? FormingClose
    {
        get
        {
            // The bid is preferred only while no trade has set Close. For example, a Close from a
            // bar at 10:00 and a bid at 10:01 return the bid.
            if (!_massiveClosedFormingTickVolume
                && Bid.HasValue
                && _bidUpdateUtc.HasValue)
            {
                decimal bid = Bid.Value;
                DateTime bidUpdateUtc = _bidUpdateUtc.Value;

                // A lifted comparison with a null _closeUpdateUtc is false, so the bid wins when
                // the close has no time.
                if (Close.HasValue && _closeUpdateUtc > bidUpdateUtc)
                {
                    return Close.Value;
                }

                return bid;
            }

            return Close ?? Bid;
        }
    }

    /// <summary>
    /// Last traded/displayed price used by ladder and DOM controls.
    /// Prefers the close unless the mid-quote is at least as recent.
    /// </summary>
    public decimal? Last
    {
        get
        {
            decimal? close = Close;

            if (close.HasValue)
            {
                // A tie goes to the mid, and a null time on either side keeps the close. For
                // example, bid 1.10 and ask 1.12 give 1.11 when the quote is at least as recent.
                if (_midUpdateUtc >= _closeUpdateUtc && Mid is decimal mid)
                {
                    return mid;
                }

                return close.Value;
            }

            return Mid;
        }
    }

    /// <summary>Absolute change from previous close.</summary>
    public decimal? Change
    {
        get
        {
            decimal? last = Last;
            decimal? prev = PreviousClose;
            return last.HasValue && prev.HasValue ? last.Value - prev.Value : null;
        }
    }

    /// <summary>Percentage change from previous close.</summary>
    public decimal? ChangePercent
    {
        get
        {
            decimal? last = Last;
            decimal? prev = PreviousClose;
            // A zero previous close yields null instead of dividing. For example, last 105 and
            // previous 100 give 5.
            return last.HasValue && prev.HasValue && prev.Value != 0m
                ? (last.Value - prev.Value) / prev.Value * 100m
                : null;
        }
    }

    /// <summary>Bid-Ask spread.</summary>
    public decimal? Spread =>
        Ask.HasValue && Bid.HasValue ? Ask.Value - Bid.Value : null;

    /// <summary>
    /// Null unless both sides are present. For example, bid 99 and ask 101 give 100.
    /// </summary>
    private decimal? Mid =>
        Bid.HasValue && Ask.HasValue ? (Bid.Value + Ask.Value) / 2m : null;

    // ── Seeding from historical bars ──────────────────────────────

    /// <summary>
    /// Populate initial state from a collection of historical bars.
    /// Uses the last bar for OHLCV, and the previous bar's close as
    /// PreviousClose (so Change / ChangePercent are immediately available).
    /// </summary>
    public void Seed(IReadOnlyList<Bar> bars)
    {
        ArgumentNullException.ThrowIfNull(bars);

        // An empty list leaves every field untouched. With a single bar, PreviousClose keeps
        // whatever it held.
        if (bars.Count == 0)
        {
            return;
        }

        if (bars.Count >= 2)
        {
            PreviousClose = bars[^2].Close;
        }

        // Passing false means the current Close is not moved into PreviousClose. SetOhlcFromBar
        // can still set PreviousClose through MergeAggregate or RefreshPreviousClose.
        this.SetOhlcFromBar(bars[^1], false);
    }

    // ── Bar update ────────────────────────────────────────────────

    /// <summary>
    /// Update OHLCV fields from a new closed bar.
    /// The close held before the bar becomes PreviousClose so Change and
    /// ChangePercent remain meaningful.
    /// </summary>
    public void OnBar(Bar bar)
    {
        // The Close held before this bar is copied to PreviousClose, unless the aggregate or
        // RefreshPreviousClose overrides it afterwards.
        this.SetOhlcFromBar(bar, true);
    }

    /// <summary>
    /// Either applies the bar without shifting PreviousClose, or only records its close as
    /// PreviousClose. With both flags false, nothing changes.
    /// </summary>
    internal void ProcessBar(Bar bar, bool applyBar, bool updatePreviousClose)
    {
        if (applyBar)
        {
            this.SetOhlcFromBar(bar, false);
            return;
        }

        if (updatePreviousClose)
        {
            PreviousClose = bar.Close;
        }
    }

    internal void ApplyBarHistory(IReadOnlyList<Bar> bars)
    {
        // Assumes the list holds at least one bar.
        Bar current = bars[^1];
        // Captured because SetOhlcFromBar overwrites LastPriceUpdateUtc with the bar timestamp.
        DateTime? previousUpdateUtc = LastPriceUpdateUtc;

        this.SetOhlcFromBar(current, false);

        // If the quote already lies past the latest bar, that bar's close is the reference.
        // Otherwise the second-to-last close is used, or null when there is only one bar.
        PreviousClose = this.IsQuotePastBar(current)
            ? current.Close
            : bars.Count > 1 ? bars[^2].Close : null;

        // Restores a live update time that is newer than the history, so a tick seen earlier is
        // not rewound.
        if (previousUpdateUtc > current.Timestamp)
        {
            LastPriceUpdateUtc = previousUpdateUtc;
        }
    }

    /// <summary>
    /// Update real-time state from a tick. Massive trade ticks feed the bar
    /// builder; quote ticks maintain Bid/Ask and other trade ticks update
    /// Close, High and Low.
    /// </summary>
    public void OnTick(Tick tick)
    {
        Tick checkedTick = tick;
        // The timeframe comes from the aggregate's completed bar and defaults to Minute before any
        // bar has completed.
        this.ApplyTick(checkedTick, this._massiveAggregate?.CompletedBar?.Timeframe ?? Timeframe.Minute);
    }

    internal bool ApplyTick(Tick tick, Timeframe timeframe)
    {
        ArgumentNullException.ThrowIfNull(tick);

        if (tick.Symbol.Market == Market.Massive && tick.TickType == TickType.Trade)
        {
            this._massiveAggregate ??= new BarBuilder();
            BarBuilder aggregate = this._massiveAggregate;
            // A tick the builder rejects returns false and leaves all state unchanged.
            if (!aggregate.TryApplyTick(tick, timeframe))
            {
                return false;
            }

            this.MergeAggregate(aggregate);

            // Only moves forward, so an out-of-order trade tick does not rewind the time.
            if (!LastPriceUpdateUtc.HasValue || tick.Timestamp > LastPriceUpdateUtc.Value)
            {
                LastPriceUpdateUtc = tick.Timestamp;
            }

            return true;
        }

        // Overwritten even when the tick is older than the stored time.
        LastPriceUpdateUtc = tick.Timestamp;
        bool quoteChanged = false;

        // A Massive quote replaces both sides, null included. Other ticks only overwrite the sides
        // they carry.
        if (tick.Symbol.Market == Market.Massive && tick.TickType == TickType.Quote)
        {
            Bid = tick.BidPrice;
            Ask = tick.AskPrice;
            this._bidUpdateUtc = Bid.HasValue ? tick.Timestamp : null;
            quoteChanged = true;
        }
        else
        {
            if (tick.BidPrice is decimal bid)
            {
                Bid = bid;
                this._bidUpdateUtc = tick.Timestamp;
                quoteChanged = true;
            }

            if (tick.AskPrice is decimal ask)
            {
                Ask = ask;
                quoteChanged = true;
            }
        }

        if (quoteChanged)
        {
            // The mid time is cleared whenever either side is missing, which turns off
            // RefreshPreviousClose and IsQuotePastBar.
            this._midUpdateUtc = Mid.HasValue ? tick.Timestamp : null;

            if (tick.Symbol.Market == Market.Massive)
            {
                Bar? completed = this._massiveAggregate?.CompletedBar;
                // Rolls PreviousClose to the completed bar's close once the quote passes it.
                // IsQuotePastBar is false while the aggregate holds a close.
                if (completed != null && this.IsQuotePastBar(completed))
                {
                    PreviousClose = completed.Close;
                }
            }

            this.RefreshPreviousClose();
        }

        // Trade ticks reaching here are not Massive trades. High and Low widen; for example, High
        // 10 and Low 9 with a trade at 10.5 give High 10.5.
        if (tick.TickType == TickType.Trade)
        {
            this._massiveClosedFormingTickVolume = true;
            Close = tick.Price;
            this._closeUpdateUtc = tick.Timestamp;
            High = High.HasValue ? Math.Max(High.Value, tick.Price) : tick.Price;
            Low = Low.HasValue ? Math.Min(Low.Value, tick.Price) : tick.Price;
        }

        return true;
    }

    // ── Generic field lookup ──────────────────────────────────────

    /// <summary>
    /// Returns the value for a specific <see cref="ScreenerQuoteField"/>,
    /// or null if the value is not available.
    /// </summary>
    public decimal? GetField(ScreenerQuoteField field) => field switch
    {
        ScreenerQuoteField.Open => Open,
        ScreenerQuoteField.High => High,
        ScreenerQuoteField.Low => Low,
        ScreenerQuoteField.Close => Close,
        ScreenerQuoteField.Volume => Volume,
        ScreenerQuoteField.Bid => Bid,
        ScreenerQuoteField.Ask => Ask,
        ScreenerQuoteField.Last => Last,
        ScreenerQuoteField.Change => Change,
        ScreenerQuoteField.ChangePercent => ChangePercent,
        ScreenerQuoteField.Spread => Spread,
        ScreenerQuoteField.PreviousClose => PreviousClose,
        // Unix seconds (UTC).
        ScreenerQuoteField.Time => LastUpdateUtc is { } t
            ? new DateTimeOffset(t, TimeSpan.Zero).ToUnixTimeSeconds()
            : null,
        _ => null,
    };

    // ── Private helpers ───────────────────────────────────────────

    private void SetOhlcFromBar(Bar bar, bool preservePreviousClose)
    {
        // The old Close is saved before the OHLC fields are overwritten, so this order keeps
        // OnBar's PreviousClose meaningful.
        ArgumentNullException.ThrowIfNull(bar);

        if (preservePreviousClose)
        {
            decimal? close = Close;
            if (close.HasValue)
            {
                PreviousClose = close.Value;
            }
        }

        // Resets the close and price times to the bar timestamp even if a newer tick was seen.
        Open = bar.Open;
        High = bar.High;
        Low = bar.Low;
        Close = bar.Close;
        Volume = bar.QuantityVolume;
        RawVolume = bar.Volume;
        VolumeScale = bar.VolumeScale;
        LastPriceUpdateUtc = bar.Timestamp;
        this._closeUpdateUtc = bar.Timestamp;
        this._lastBar = bar;

        // MergeAggregate can then widen High and Low with forming data and replace Close and
        // PreviousClose.
        if (bar.Symbol.Market == Market.Massive)
        {
            this._massiveAggregate ??= new BarBuilder();
            BarBuilder aggregate = this._massiveAggregate;
            aggregate.ApplyCompletedBar(bar);
            this.MergeAggregate(aggregate);
        }

        // Runs last, so a quote already past this bar's period makes this bar's close the
        // PreviousClose.
        this.RefreshPreviousClose();
    }

    private void MergeAggregate(BarBuilder aggregate)
    {
        // Combines the completed bar's extremes with the aggregate's. For example, a completed
        // High of 10 and an aggregate high of 10.4 give 10.4.
        if (aggregate.High is decimal high && aggregate.Low is decimal low)
        {
            High = Math.Max(aggregate.CompletedBar?.High ?? high, high);
            Low = Math.Min(aggregate.CompletedBar?.Low ?? low, low);
        }

        // Whenever the aggregate has a close, the completed bar's close becomes PreviousClose.
        if (aggregate.Close is decimal close)
        {
            Close = close;
            this._closeUpdateUtc = aggregate.CloseTime;
            this._massiveClosedFormingTickVolume = true;

            Bar? completed = aggregate.CompletedBar;
            if (completed != null)
            {
                PreviousClose = completed.Close;
            }
        }
    }

    private void RefreshPreviousClose()
    {
        Bar? bar = this._lastBar;

        // Acts only when the last bar's market is Market.CTrader and a mid time is known.
        if (bar is null || bar.Symbol is null || bar.Symbol.Market != Market.CTrader)
        {
            return;
        }

        if (!Mid.HasValue || !this._midUpdateUtc.HasValue)
        {
            return;
        }

        DateTime quoteUtc = this._midUpdateUtc.Value;
        Timeframe timeframe = bar.Timeframe;
        bool quotePastBar;

        // Tick bars need a strictly later quote. Time bars need a quote at or after the period end
        // that the calendar alignment derives from the bar's period start.
        if (timeframe.IsTick)
        {
            quotePastBar = quoteUtc > bar.Timestamp;
        }
        else
        {
            BarPeriodAlignment alignment = BarPeriodAlignment.CTraderCalendar;
            quotePastBar = quoteUtc >= alignment.GetPeriodEnd(
                timeframe,
                alignment.GetPeriodStart(timeframe, bar));
        }

        if (quotePastBar)
        {
            PreviousClose = bar.Close;
        }
    }

    private bool IsQuotePastBar(Bar bar)
    {
        // Once the aggregate holds a close, quotes never roll PreviousClose through this check.
        if (this._massiveAggregate?.Close is not null)
        {
            return false;
        }

        if (!Mid.HasValue || !this._midUpdateUtc.HasValue)
        {
            return false;
        }

        return IsQuotePastBar(this._midUpdateUtc.Value, bar);
    }

    private static bool IsQuotePastBar(DateTime quoteUtc, Bar bar)
    {
        Timeframe timeframe = bar.Timeframe;

        // For daily and longer bars, the start of the period holding the quote's New York date
        // label must be later than the bar timestamp. For intraday and tick bars, the quote must
        // be at or after EndTime; for example, a bar ending 10:01 and a quote at 10:01:00 give
        // true.
        if (!timeframe.IsIntraday && !timeframe.IsTick)
        {
            BarPeriodAlignment alignment = BarPeriodAlignment.Utc;
            return alignment.GetPeriodStart(timeframe, UsEquityCalendarRules.GetNewYorkDateLabel(quoteUtc)) > bar.Timestamp;
        }

        return quoteUtc >= bar.EndTime;
    }
}
