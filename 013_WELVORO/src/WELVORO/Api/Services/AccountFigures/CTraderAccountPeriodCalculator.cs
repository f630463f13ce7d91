/*
 * Reconstructs an account's balance and open positions as they stood at the start of the day, week
 * and month by working backwards from the live snapshot through the deals and cash flows made
 * since each start. BalanceAt recovers the balance and its version from the earliest balance
 * transaction after the start, and PositionsOpenAt replays deals in reverse to undo fills and
 * closes. ComputeResultAsync builds one start record per period, reusing a record when two periods
 * share a start instant, then passes them to ComputeResult, which adds equity, unrealised profit
 * and symbol attribution from the snapshot.
 */
using WELVORO.Platform.Contracts;

namespace WELVORO.Api.Services.AccountFigures;

/// <summary>
/// Figure calculations for cTrader accounts: balances and open positions at a period start,
/// reconstructed from the deal and cash-flow history since then.
/// </summary>
public static partial class CTraderAccountPeriodCalculator
{
    /// <summary>
    /// Default value of the source argument of ComputeResultAsync, passed through to each period's
    /// figures.
    /// </summary>
    public const string HistorySource = "cTrader deal and cash-flow history";
    public const string SimulationSource = "Simulated venue deal list";
    public const string IncompleteHistoryReason = "cTrader balance history is incomplete";

    public const string LoadingReason = "Reading the deal history";

    /// <summary>The balance that cTrader stated immediately before the reported transaction.</summary>
    public static (decimal? Balance, long? Version, string? Reason) BalanceAt(
        DateTime startUtc,
        decimal balanceNow,
        long? balanceVersionNow,
        IEnumerable<CTraderDealRecord> deals,
        IEnumerable<CTraderCashFlowRecord> cashFlows,
        DateTime? coveredFromUtc = null)
    {
        // A non-null reason from the coverage check stops the reconstruction, so balance and
        // version come back null with that reason.
        var reason = BalanceReason(startUtc, coveredFromUtc);
        if (reason is not null) return (null, null, reason);

        var transactions = BalanceTransactionsSince(startUtc, deals, cashFlows);
        // With no balance transaction since the start the balance has not moved, so the current
        // balance and version are the start values.
        if (transactions.Count == 0)
            return (balanceNow, balanceVersionNow, null);

        // The earliest transaction carries the balance after it, so subtracting its delta gives
        // the balance before it; e.g. BalanceAfter 1,050 with Delta 50 gives 1,000, and version 17
        // gives 16.
        var first = transactions[0];
        var value = first.BalanceAfter - first.Delta;
        var version = first.Version - 1;
        // The derived start values are returned only if this cross-check against the current
        // balance and version yields no reason.
        var preBalanceReason = PreBalanceIncompleteReason(transactions, value, version, balanceNow, balanceVersionNow);
        return preBalanceReason is null
            ? (value, version, null)
            : (null, null, preBalanceReason);
    }

    /// <summary>Positions that were open at the start instant, found by reversing the deals made since then.</summary>
    public static IReadOnlyList<AccountPositionAtStart> PositionsOpenAt(
        DateTime startUtc,
        IReadOnlyList<AccountOpenPosition> positionsNow,
        IEnumerable<CTraderDealRecord> deals)
    {
        // Only deals on a positive position id executed at or after the start are kept; a deal
        // with no execution time is dropped.
        var dealsByPosition = deals
            .Where(d => d.PositionId > 0 && d.Execution is { } executed && executed.UtcDateTime >= startUtc)
            .GroupBy(d => d.PositionId)
            .ToDictionary(g => g.Key, g => g.ToList());
        // When the snapshot lists a position id more than once, only its first entry is used.
        var currentByPosition = positionsNow
            .Where(p => p.PositionId > 0)
            .GroupBy(p => p.PositionId)
            .ToDictionary(g => g.Key, g => g.First());

        var opened = new List<AccountPositionAtStart>();
        // Ids are visited in ascending order, covering positions open now and those touched by
        // deals since the start.
        foreach (var positionId in currentByPosition.Keys.Union(dealsByPosition.Keys).Order())
        {
            currentByPosition.TryGetValue(positionId, out var currentPosition);
            dealsByPosition.TryGetValue(positionId, out var positionDeals);
            positionDeals ??= new List<CTraderDealRecord>();

            long volume = 0;
            decimal weightedPrice = 0;
            var side = "";
            long symbolId = 0;
            var symbol = "";
            decimal? quoteToDepositRate = null;
            var existed = true;

            if (currentPosition is not null)
            {
                volume = currentPosition.Volume;
                weightedPrice = currentPosition.EntryPrice;
                side = Normalise(currentPosition.Side);
                symbolId = currentPosition.SymbolId;
                symbol = currentPosition.Symbol;
            }
            else
            {
                // Closed since the start: rebuild it from its first closing deal.
                var firstClosing = positionDeals.FirstOrDefault(d => d.Close is not null);
                if (firstClosing is null) continue;
                // Volume stays zero here; undoing the closing deals below adds the closed volumes
                // back. The side is taken as the opposite of the closing deal's side.
                weightedPrice = firstClosing.Close!.EntryPrice;
                side = OppositeSide(firstClosing.Side);
                symbolId = firstClosing.SymbolId;
                symbol = firstClosing.Symbol;
            }

            // Deals are undone from the last in list order back to the first, so the replay
            // assumes the list is in execution order.
            foreach (var other in Enumerable.Reverse(positionDeals))
            {
                if (string.IsNullOrWhiteSpace(symbol) && !string.IsNullOrWhiteSpace(other.Symbol)) symbol = other.Symbol;
                if (symbolId <= 0) symbolId = other.SymbolId;

                if (other.Close is not { } close)
                {
                    // A non-closing deal added volume; removing it leaves what was held before it.
                    // If nothing was held, the position was opened after the start and is skipped.
                    var before = volume - other.FilledVolume;
                    if (before <= 0)
                    {
                        existed = false;
                        break;
                    }
                    // Takes the deal's fill out of the volume-weighted entry price; e.g. 300 at
                    // 1.20 with a fill of 100 at 1.50 gives (360 - 150) / 200 = 1.05.
                    weightedPrice = (weightedPrice * volume - other.ExecutionPrice * other.FilledVolume) / before;
                    volume = before;
                    continue;
                }

                // A deal on the current side that filled more than it closed flipped the position,
                // so before it the position was on the opposite side with the closed volume; any
                // other close is undone by adding its closed volume back.
                if (other.FilledVolume - close.ClosedVolume > 0 && Normalise(other.Side) == side)
                {
                    side = OppositeSide(other.Side);
                    volume = close.ClosedVolume;
                }
                else
                {
                    volume += close.ClosedVolume;
                }
                weightedPrice = close.EntryPrice;
                // Walking backwards, the rate ends as the non-null rate of the earliest deal in
                // list order that has one.
                quoteToDepositRate = close.QuoteToDepositRate ?? quoteToDepositRate;
            }

            // Positions opened after the start, or with no volume left, were not open at the
            // start.
            if (!existed) continue;
            if (volume <= 0) continue;

            opened.Add(new AccountPositionAtStart(positionId, symbolId, symbol, side, volume, weightedPrice, quoteToDepositRate, currentPosition));
        }
        return opened;
    }

    /// <summary>Computes each period from the baseline's own reconstructed values.</summary>
    public static AccountFiguresResult ComputeResult(
        AccountPeriodStarts starts,
        IReadOnlyDictionary<AccountPeriod, CTraderPeriodStart> periodStarts,
        CTraderAccountSnapshot snapshot,
        string source,
        DateTime? sourceTimeUtc)
    {
        ArgumentNullException.ThrowIfNull(starts);
        ArgumentNullException.ThrowIfNull(periodStarts);
        ArgumentNullException.ThrowIfNull(snapshot);

        // Only positions that are valued and have complete lines count towards unrealised profit.
        var live = snapshot.Positions.Where(p => p is { Valued: true, LinesPartial: false }).ToList();
        var livePly = live.Sum(p => p.UnrealisedProfit);
        var attributed = snapshot.Positions
            .Where(p => p is { Valued: true, LinesPartial: false })
            .Select(p => p.Symbol ?? "")
            .Distinct()
            .ToList();
        // Symbols matching this pattern are appended after the live symbols, one per symbol group,
        // with a null symbol counted as an empty string; the two parts are not de-duplicated
        // against each other.
        attributed.AddRange(snapshot.Positions
            .Where(p => p is { Valued: false } or { LinesPartial: true } and not { Valued: true })
            .GroupBy(p => p.Symbol ?? "")
            .Select(g => g.Key));
        // Equity is stated only when every position is live; one excluded position makes it null
        // while unrealised profit still sums the live ones.
        var complete = live.Count == snapshot.Positions.Count;
        return new AccountFiguresResult(
            Cost: AccountFigureBasis.Cost,
            Balance: snapshot.Balance,
            Equity: complete ? snapshot.Balance + livePly : null,
            UnrealisedProfitLoss: livePly,
            PositionCount: snapshot.Positions.Count,
            AttributedSymbols: attributed,
            Today: Period(AccountPeriod.Today),
            Week: Period(AccountPeriod.Week),
            Month: Period(AccountPeriod.Month));

        // A local function that shadows the class's static Period method, which is why the call
        // below is qualified.
        AccountPeriodFigures Period(AccountPeriod period)
        {
            var start = starts.StartOf(period);
            // Any stored record with the same start instant is reused and relabelled with this
            // period; with none, a record holding only the start and null values is passed on.
            var matches = periodStarts.Values.FirstOrDefault(s => s.StartUtc == start);
            var record = matches is null
                ? new CTraderPeriodStart(start, null, null, null, null)
                : matches with { Period = period };
            return CTraderAccountPeriodCalculator.Period(starts.Convention, snapshot, record, source, sourceTimeUtc);
        }
    }

    public static async ValueTask<(AccountFiguresResult Result, IReadOnlyDictionary<AccountPeriod, CTraderPeriodStart> PeriodStarts)> ComputeResultAsync(
        AccountPeriodStarts starts,
        CTraderAccountSnapshot snapshot,
        AccountPositionValuer valuer,
        CancellationToken cancellationToken,
        string source = HistorySource,
        DateTime? sourceTimeUtc = null)
    {
        ArgumentNullException.ThrowIfNull(starts);
        var ps = new Dictionary<AccountPeriod, CTraderPeriodStart>();
        // Runs in the order Today, Week, Month; when a later period starts at the same instant as
        // an earlier one, e.g. Month on its first day matching Today, the earlier record is copied
        // and relabelled instead of calling ComputeStartAsync again.
        foreach (var period in new[] { AccountPeriod.Today, AccountPeriod.Week, AccountPeriod.Month })
        {
            var start = starts.StartOf(period);
            var estimate = ps.Values.FirstOrDefault(s => s.StartUtc == start);
            ps[period] = estimate is null
                ? await ComputeStartAsync(period, start, starts.Convention, snapshot, valuer, cancellationToken).ConfigureAwait(false)
                : estimate with { Period = period };
        }
        // The start records are returned alongside the result computed from them.
        return (ComputeResult(starts, ps, snapshot, source, sourceTimeUtc), ps);
    }
}
