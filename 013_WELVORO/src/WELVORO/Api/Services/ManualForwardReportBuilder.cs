/*
 * Builds a manual forward-testing report from session results. It links each trade to a nearby
 * earlier signal and to the kinds of its entry and exit orders, computes overall and per-strategy
 * statistics, and writes a Markdown summary. Build drives the whole flow: it indexes signals with
 * BuildSignalLookup, attributes trades through SignalLookup.FindNearestSignal and Order, and calls
 * Statistics for the totals and for each strategy. TradesCsv reads only the finished report.
 * Signal matching keeps the latest signal at or before the trade's entry and no more than two
 * hours before it.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public static partial class ManualForwardReportBuilder
{
    public static ManualForwardTradeStatistics Statistics(IEnumerable<TradeDto> trades)
    {
        // Only trades with an exit time count. Trades with zero Pnl count as neither wins nor
        // losses.
        var closed = trades.Where(trade => trade.ExitTime.HasValue).ToArray();
        var grossProfit = closed.Where(trade => trade.Pnl > 0m).Sum(PnlOf);
        // Losses are negated so that grossLoss is positive. When there are no losing trades it is
        // zero, and the profit factor below becomes null.
        var grossLoss = -closed.Where(trade => trade.Pnl < 0m).Sum(PnlOf);
        return new ManualForwardTradeStatistics(closed.Length, closed.Count(trade => trade.Pnl > 0m),
            closed.Sum(PnlOf), closed.Sum(trade => trade.AdjustedPnl),
            closed.Length == 0 ? null : closed.Max(PnlOf),
            closed.Length == 0 ? null : closed.Min(PnlOf),
            closed.Length == 0 ? null : (long)(closed.Sum(trade => (double)(trade.DurationSeconds ?? 0)) / closed.Length),
            grossLoss <= 0m ? null : grossProfit / grossLoss,
            closed.Length == 0 ? null : (decimal)closed.Count(trade => trade.Pnl > 0m) * 100m / closed.Length);
    }

    public static ManualForwardSignalDto? NearestSignal(TradeDto trade, IEnumerable<ManualForwardSignalDto> signals)
    {
        ManualForwardSignalDto? nearest = null;
        foreach (var signal in signals)
        {
            // Signals without a strategy id are never candidates.
            if (string.IsNullOrEmpty(signal.StrategyId)) continue;
            // A signal with no symbol fits a trade of any symbol. It must be at or before entry
            // and at most two hours earlier.
            if ((!string.IsNullOrEmpty(signal.Symbol) && !signal.Symbol.Equals(trade.Symbol, StringComparison.OrdinalIgnoreCase))
                || signal.TimestampUtc > trade.EntryTime
                || trade.EntryTime - signal.TimestampUtc > TimeSpan.FromHours(2)) continue;
            // Strict > keeps the first signal seen when several share a timestamp.
            if (nearest == null || signal.TimestampUtc > nearest.TimestampUtc) nearest = signal;
        }
        return nearest;
    }

    private static string? Order(TradeDto trade, string? orderId, IEnumerable<BacktestOrderDto> orders)
    {
        var exitTime = trade.ExitTime;
        // Open trades get no order kind, even for the entry order.
        if (!exitTime.HasValue) return null;
        // LastOrDefault means the last matching order wins when several share an id. A missing id
        // matches no order, not every order without a client reference.
        var order = orders.LastOrDefault(candidate => orderId != null && (string.Equals(candidate.OrderId, orderId,
            StringComparison.OrdinalIgnoreCase) || string.Equals(candidate.ClientOrderRef, orderId,
            StringComparison.OrdinalIgnoreCase)) || (trade.ExternalIds.Any()
            && trade.ExternalIds.Any(id => id.Type == ExternalOrderIdType.PendingOrderId
                && string.Equals(candidate.OrderId, id.Value, StringComparison.OrdinalIgnoreCase))));
        // Because && binds tighter than ||, a candidate also matches when its OrderId equals any
        // PendingOrderId external id of the trade.
        if (order == null) return null;
        // The "~" joins Tag and Label, so "take~profit" matches a tag ending in "take" followed by
        // a label starting with "profit".
        var type = order.Type.ToLowerInvariant(); var text = (order.Tag + "~" + order.Label)
            .ToLowerInvariant();
        // Stop is tested first, so a type such as "StopLimit" yields "STP". Anything that doesn't
        // match falls back to "MKT".
        return type.Contains("stop") || text.Contains("stop") ? "STP"
            : type.Contains("limit") || text.Contains("take~profit") || text.Contains("time~barrier") ? "LMT" : "MKT";
    }

    public static ManualForwardReportResponse Build(ManualForwardResultsResponse results, string title,
        IReadOnlyList<ManualForwardSignalDto> signals, long totalSignals, int capacity,
        IReadOnlyList<(string Id, string Name, string Description)> strategies,
        IReadOnlyDictionary<string, long>? strategySignalCounts = null, string? reportingCurrency = null)
    {
        var allSignals = signals;
        var signalLookup = BuildSignalLookup(allSignals);
        var trades = results.Account.Trades.Select(trade => new ManualForwardAttributedTrade(trade,
            signalLookup.FindNearestSignal(trade), Order(trade, trade.EntryOrderId, results.Account.EntryOrders),
            Order(trade, trade.ExitOrderId, results.Account.ExitOrders))).ToArray();
        var total = Statistics(results.Account.Trades);
        var strategyStatistics = strategies.Select(strategy =>
        {
            // Count and wins cover open trades too, but NetPnl comes from Statistics and so covers
            // only closed ones.
            var trades = results.Account.Trades.Where(trade => trade.StrategyId == strategy.Id).ToArray();
            return new ManualForwardStrategyStatistics(strategy.Id, strategy.Name, strategy.Description,
                trades.Length, trades.Count(trade => trade.Pnl > 0m), Statistics(trades).NetPnl,
                strategySignalCounts?.TryGetValue(strategy.Id, out var count) == true ? count : 0);
        }).ToArray();
        // With no explicit currency, the first trade's currency is used. A null currency still
        // gets two decimals.
        var currency = reportingCurrency
            ?? results.Account.Trades.Select(trade => trade.ReportingCurrency).FirstOrDefault();
        var manualPnl = total.NetPnl;
        var decimals = currency == "USD" ? 0 : 2;
        // Drawdown always prints as negative: 12.5 and -12.5 both become -12.50.
        var markdown = $"# {title}\n\nSession: {results.SessionId}\nNet P&L: {Fmt(manualPnl, decimals)}\n"
            + $"Return: {Fmt(results.TotalReturnPct, 2)}%\nMax Drawdown: {Fmt(-Math.Abs(results.MaxDrawdownPct), 2)}%\n"
            + $"Profit Factor: {results.ProfitFactor.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}"
            + $"\nWin Rate: {(results.WinRate <= 1m ? results.WinRate * 100m : results.WinRate).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}"
            + $"%\nTotal Trades: {results.TotalTrades}\nSignals: {totalSignals}\n";
        return new ManualForwardReportResponse(results.SessionId, results.Sequence, title, results.Status,
            totalSignals, allSignals.Count, capacity, totalSignals == allSignals.Count,
            allSignals.FirstOrDefault()?.TimestampUtc, allSignals.LastOrDefault()?.TimestampUtc, total, trades,
            strategyStatistics, results.Account, markdown);
    }

    public static string TradesCsv(ManualForwardReportResponse report)
    {
        var csv = new System.Text.StringBuilder("id,symbol,direction,quantity,entryTime,entryPrice,exitTime,exitPrice,pnl,points,durationSeconds,exitReason,exitClassification,nearestSignal,provenance\n");
        foreach (var item in report.Trades)
        {
            var trade = item.Trade;
            // The 15 values line up with the header, with nulls in the exitClassification and
            // provenance columns. Every value passes through Fmt.
            csv.AppendLine(string.Join(',', new object?[] { trade.Id, trade.Symbol, IsBuy(trade) ? "buy" : "sell",
                Fmt(trade.Quantity), Fmt(trade.EntryTime), Fmt(trade.EntryPrice), trade.ExitTime.HasValue ? Fmt(trade.ExitTime.Value) : null,
                trade.ExitPrice.HasValue ? Fmt(trade.ExitPrice.Value) : null, Fmt(item.Pnl),
                item.Points.HasValue ? Fmt(item.Points.Value) : null, item.DurationSeconds, item.ExitReason, null,
                item.NearestSignal == null ? null : Fmt(item.NearestSignal.TimestampUtc), null }.Select(Fmt)));
        }
        // AppendLine writes the platform newline, so rows are normalised to the header's "\n".
        return csv.ToString().Replace("\r\n", "\n");
    }

    private sealed class SignalLookup
    {
        /// <summary>
        /// Each array is binary-searched by TimestampUtc, so it must be sorted ascending. Index
        /// breaks ties between buckets.
        /// </summary>
        public Dictionary<string, (ManualForwardSignalDto Signal, int Index)[]> SignalsBySymbol;

        internal ManualForwardSignalDto? FindNearestSignal(TradeDto trade)
        {
            (ManualForwardSignalDto Signal, int Index)? nearest = null;
            // The trade's own symbol bucket and the empty-symbol bucket are both searched.
            // Distinct avoids a second search of the same bucket when the trade's symbol is empty.
            foreach (var symbol in new[] { trade.Symbol, string.Empty }.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!SignalsBySymbol.TryGetValue(symbol, out var entries)) continue;
                var low = 0;
                var high = entries.Length;
                // Upper-bound search: low ends at the first entry later than the entry time. For
                // signals at 09:00, 10:00 and 11:00 and an entry at 10:30, low becomes 2 and the
                // candidate is the 10:00 signal.
                while (low < high)
                {
                    var middle = low + (high - low) / 2;
                    if (entries[middle].Signal.TimestampUtc <= trade.EntryTime) low = middle + 1;
                    else high = middle;
                }
                if (low == 0) continue;
                var candidate = entries[low - 1];
                if (trade.EntryTime - candidate.Signal.TimestampUtc > TimeSpan.FromHours(2)) continue;
                // The later signal wins across buckets. On equal timestamps the smaller Index
                // wins.
                if (!nearest.HasValue
                    || candidate.Signal.TimestampUtc > nearest.Value.Signal.TimestampUtc
                    || (candidate.Signal.TimestampUtc == nearest.Value.Signal.TimestampUtc
                        && candidate.Index < nearest.Value.Index))
                    nearest = candidate;
            }
            return nearest?.Signal;
        }
    }
}
