/*
 * Settles accumulated commission liabilities and derives bid/ask quotes from bars for order
 * execution. Pending accumulations in cpz are settled in a fixed order once their due time passes,
 * or all at once on a flush, and cqb caches the earliest due time so routine calls can return
 * early. Each settlement is rounded natively, converted to account currency and recorded in cqa.
 * Bar quotes come from the bar's own bid/ask columns or from synthetic quotes, depending on the
 * symbol's configured spread model.
 */
using System.IO;
using System.Runtime.CompilerServices;
using WELVORO.Core.Models;
using System.Diagnostics.CodeAnalysis;
using WELVORO.Engine.Native;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>
    /// Requires an accumulator in cpv and accepts only one normalized schedule shape:
    /// contract-cumulative, daily, ungrouped, banker's rounding, zero increment and no components.
    /// Any other shape throws InvalidDataException.
    /// </summary>
    private void ValidateCommissionSchedule(Symbol symbol)
    {
        if (!cpv.TryGetValue(symbol, out var state)) throw new InvalidOperationException("Commission registry is missing an accumulator for " + symbol + ".");
        var schedule = state.Schedule;
        if (schedule.SettlementMode != CommissionSettlementMode.ContractCumulative ||
            schedule.OrderAssessmentLifecycle != OrderCommissionAssessmentLifecycle.None ||
            schedule.AccumulationPeriod != CommissionAccumulationPeriod.CalendarDay ||
            schedule.AccumulationGroupId != null ||
            schedule.SettlementRounding != MidpointRounding.ToEven ||
            schedule.SettlementRoundingIncrement != decimal.Zero ||
            schedule.Components.Count != 0)
            throw new InvalidDataException($"Invalid normalized commission schedule for {symbol}.");
    }

    /// <summary>
    /// Converts the timestamp to the accumulation time zone and truncates it to the start of its
    /// local day or month. It then advances one period and converts the result back to UTC. For
    /// example, a local 14:30 timestamp in a daily schedule yields the next local midnight.
    /// </summary>
    private static DateTime GetAccumulationPeriodEndUtc(SymbolCommissionState state, DateTime timestampUtc)
    {
        var a = TimeZoneInfo.ConvertTimeFromUtc(timestampUtc, state.AccumulationTimeZone);
        var p = state.Schedule.AccumulationPeriod;
        DateTime n;
        if (p == CommissionAccumulationPeriod.CalendarDay) n = a.Date;
        else if (p == CommissionAccumulationPeriod.CalendarMonth) n = new DateTime(a.Year, a.Month, 1, 0, 0, 0, DateTimeKind.Unspecified);
        else throw new InvalidOperationException("Unsupported commission settlement period.");

        var next = p == CommissionAccumulationPeriod.CalendarDay ? n.AddDays(1) : n.AddMonths(1);
        n = DateTime.SpecifyKind(next, DateTimeKind.Unspecified);
        // A boundary inside a daylight-saving gap or overlap throws instead of choosing one of the
        // possible UTC instants.
        if (state.AccumulationTimeZone.IsInvalidTime(n) || state.AccumulationTimeZone.IsAmbiguousTime(n)) throw new InvalidOperationException("Commission settlement boundary is ambiguous or nonexistent at " + n + ".");
        return TimeZoneInfo.ConvertTimeToUtc(n, state.AccumulationTimeZone);
    }

    private void SettleDueCommissions(DateTime timestampUtc, bool flush)
    {
        // Without a flush, the call returns unless the cached earliest due time has been reached.
        if (cpz.Count == 0) return;
        if (!flush)
        {
            if (!cqb.HasValue) return;
            if (timestampUtc < cqb.Value) return;
        }

        // The UTC check is reached only when settlements may be booked.
        if (timestampUtc.Kind != DateTimeKind.Utc) throw new InvalidOperationException("Flush timestamp must be UTC.");

        // Sorting by due time and then ordinal keys fixes the booking order regardless of
        // dictionary order. ToArray snapshots the entries because the loop removes them from cpz.
        var entries = cpz.Where(kv => flush || kv.Value.DueUtc <= timestampUtc).OrderBy(kv => kv.Value.DueUtc).ThenBy(kv => kv.Key.Group.ScopeIdentity, StringComparer.Ordinal).ThenBy(kv => kv.Key.AccountId, StringComparer.Ordinal).ThenBy(kv => kv.Key.Group.GroupId, StringComparer.Ordinal).ToArray();
        for (var i = 0; i < entries.Length; i++)
        {
            var entry = entries[i];
            var p = entry.Value;
            var schedule = p.State.Schedule;
            // Every numeric input except the raw liability is zero, so the result depends only on
            // that liability and the schedule's rounding settings.
            var assessment = NativeEngine.AssessCommissionCumulative(
                p.RawLiability, decimal.Zero, decimal.Zero, decimal.Zero, decimal.Zero,
                schedule.SettlementRounding, schedule.SettlementRoundingIncrement, decimal.Zero);

            DateTime at;
            // An early flush books at the flush time rather than at a future due time. For
            // example, an entry due at midnight that is flushed at 18:00 is booked at 18:00.
            if (flush && timestampUtc < p.DueUtc) at = timestampUtc;
            else at = p.DueUtc;

            // Conversion to account currency uses the booking time, not the due time.
            var amount = ConvertCommissionToAccount(p.RepresentativeSymbol, assessment.CumulativeAmount, at);
            var cb = this.A(p.RepresentativeSymbol, amount, at);
            var sa = this.B(p.RepresentativeSymbol);
            var settlement = new CommissionSettlement(
                p.ExecutionAccountId, sa.Config.BrokerId, sa.Config.BrokerAccountId,
                schedule.AccumulationScope, entry.Key.Group.ScopeIdentity, entry.Key.Group.GroupId,
                schedule.Version, p.PeriodKey, schedule.Currency, p.RawLiability,
                assessment.CumulativeAmount, sa.Config.AccountCurrency, amount, crv, cb, p.DueUtc, at);
            this.A(p.RepresentativeSymbol, -amount);
            // Each settlement is recorded and its pending entry removed before the event fires
            // with that entry's booking time.
            cqa.Add(settlement);
            cpz.Remove(entry.Key);
            AccountingStateCommitted?.Invoke(at);
        }

        // Recomputing the minimum keeps the early return accurate, and the value is null once
        // nothing is pending.
        cqb = cpz.Count > 0 ? cpz.Values.Min(t => t.DueUtc) : null;
    }

    public void FlushCommissionSettlements(DateTime timestampUtc)
    {
        // The default DateTime value and non-UTC kinds are rejected before a full flush is forced.
        if (timestampUtc == default || timestampUtc.Kind != DateTimeKind.Utc) throw new ArgumentException("Flush timestamp must be UTC.", nameof(timestampUtc));
        SettleDueCommissions(timestampUtc, true);
    }

    private decimal GetExecutionSpread(Symbol symbol)
    {
        if (!cqc.TryGetValue(symbol, out var value)) throw new InvalidOperationException("Execution spreads were not configured for " + symbol + ".");
        return value;
    }

    private decimal GetSpread(Symbol symbol)
    {
        if (!cqd.TryGetValue(symbol, out var value)) throw new InvalidOperationException("Execution spreads were not configured for " + symbol + ".");
        return value;
    }

    private ExecutionSpreadModel GetSpreadModel(Symbol symbol)
    {
        if (!cqe.TryGetValue(symbol, out var value)) throw new InvalidOperationException("Execution spread model was not configured for " + symbol + ".");
        return value;
    }

    /// <summary>
    /// Returns the value from cqd, not the separate dictionary read by GetExecutionSpread.
    /// </summary>
    public decimal GetConfiguredSpread(Symbol symbol)
    {
        return GetSpread(symbol);
    }

    public (decimal BidPrice, decimal AskPrice) GetBarOpenQuote(Bar bar)
    {
        ArgumentNullException.ThrowIfNull(bar);
        return GetBarQuote(bar, true);
    }

    public (decimal BidPrice, decimal AskPrice) GetBarCloseQuote(Bar bar)
    {
        ArgumentNullException.ThrowIfNull(bar);
        return GetBarQuote(bar, false);
    }

    /// <summary>
    /// SourceBidAsk reads the bar's own open or close bid/ask and throws when that data is missing.
    /// </summary>
    private (decimal BidPrice, decimal AskPrice) GetBarQuote(Bar bar, bool atOpen)
    {
        if (GetSpreadModel(bar.Symbol) == ExecutionSpreadModel.SourceBidAsk)
        {
            var q = bar.SourceBidAsk;
            if (!q.HasValue) throw new InvalidDataException("Bar for " + bar.Symbol + " is missing " + BarBidAskSource.Column + " quote data.");

            var values = q.Value;
            return atOpen ? new ValueTuple<decimal, decimal>(values.BidOpen, values.AskOpen) : new ValueTuple<decimal, decimal>(values.BidClose, values.AskClose);
        }

        // A bar with a nonpositive low takes its quote from the OHLC builder instead of the direct
        // synthetic path below.
        if (bar.Low <= decimal.Zero)
        {
            var ohlc = GetBarOhlcQuote(bar);
            return atOpen ? new ValueTuple<decimal, decimal>(ohlc.BidOpen, ohlc.AskOpen) : new ValueTuple<decimal, decimal>(ohlc.BidClose, ohlc.AskClose);
        }

        var price = atOpen ? bar.Open : bar.Close;
        return GetSyntheticQuote(bar.Symbol, price);
    }

    /// <summary>
    /// Builds bid and ask prices for all four bar points. In the synthetic model, each bid/ask pair
    /// comes from one call per price, so the bid high is the bid of the synthetic quote at the bar
    /// high.
    /// </summary>
    private OhlcvQuote GetBarOhlcQuote(Bar bar)
    {
        if (GetSpreadModel(bar.Symbol) == ExecutionSpreadModel.SourceBidAsk)
        {
            if (!bar.SourceBidAsk.HasValue) throw new InvalidDataException("Bar for " + bar.Symbol + " is missing " + BarBidAskSource.Column + " quote data.");

            var v = bar.SourceBidAsk!.Value;
            return new OhlcvQuote(v.BidOpen, v.BidHigh, v.BidLow, v.BidClose, v.AskOpen, v.AskHigh, v.AskLow, v.AskClose);
        }

        var quote = GetSyntheticQuote(bar.Symbol, bar.Open);
        var quote2 = GetSyntheticQuote(bar.Symbol, bar.High);
        var quote3 = GetSyntheticQuote(bar.Symbol, bar.Low);
        var quote4 = GetSyntheticQuote(bar.Symbol, bar.Close);
        return new OhlcvQuote(quote.BidPrice, quote2.BidPrice, quote3.BidPrice, quote4.BidPrice, quote.AskPrice, quote2.AskPrice, quote3.AskPrice, quote4.AskPrice);
    }
}
