using System;
using System.Text.Json.Serialization;

namespace WELVORO.Core.Models;

/// <summary>
/// Represents a single trade with entry and exit details
/// </summary>
public sealed record Trade
{
    /// <summary>
    /// Shared by every trade in the process and touched from several threads, hence the Volatile
    /// and Interlocked access below.
    /// </summary>
    private static long s_nextId;

    /// <summary>
    /// Advances the next trade id to at least <paramref name="value"/> when it has not been exceeded yet.
    /// </summary>
    public static void EnsureNextIdAtLeast(long value)
    {
        // Zero and negative targets are ignored. The loop below only ever raises the counter,
        // never lowers it.
        if (value <= 0)
            return;

        long current = System.Threading.Volatile.Read(ref s_nextId);
        while (current < value)
        {
            // Writes the target only if no other thread changed the counter since it was read. On
            // a lost race, the observed value is retried, and the loop ends once the counter is at
            // or above the target.
            long observed = System.Threading.Interlocked.CompareExchange(ref s_nextId, value, current);
            if (observed == current)
                return;
            current = observed;
        }
    }

    /// <summary>
    /// Unique sequence number assigned when the instance is constructed
    /// </summary>
    public long Id { get; init; }

    /// <summary>
    /// The financial instrument traded
    /// </summary>
    public Symbol Symbol { get; init; }

    /// <summary>
    /// The trade direction (long or short)
    /// </summary>
    public TradeDirection Direction { get; init; }

    /// <summary>
    /// The entry timestamp
    /// </summary>
    public DateTime EntryTime { get; init; }

    /// <summary>
    /// The entry price
    /// </summary>
    public decimal EntryPrice { get; init; }

    /// <summary>
    /// The position quantity/size
    /// </summary>
    public decimal Quantity { get; init; }

    /// <summary>
    /// The exit timestamp (null if still open)
    /// </summary>
    public DateTime? ExitTime { get; init; }

    /// <summary>
    /// The exit price (null if still open)
    /// </summary>
    public decimal? ExitPrice { get; init; }

    /// <summary>
    /// Commission paid in execution account currency.
    /// </summary>
    public decimal Commission { get; init; }

    /// <summary>
    /// Commission in reporting currency at entry conversion.
    /// </summary>
    public decimal CommissionReportingCurrency { get; init; }

    /// <summary>
    /// Swap (overnight financing) in execution account currency.
    /// </summary>
    public decimal Swap { get; init; }

    /// <summary>
    /// Swap in reporting currency.
    /// </summary>
    public decimal SwapReportingCurrency { get; init; }

    /// <summary>
    /// Maximum favorable excursion during the trade (in account currency).
    /// </summary>
    public decimal MaxFavorableExcursion { get; init; }

    /// <summary>
    /// Maximum adverse excursion during the trade (in account currency).
    /// </summary>
    public decimal MaxAdverseExcursion { get; init; }

    /// <summary>
    /// Additional tags or notes for the trade
    /// </summary>
    public string Tag { get; init; } = "";

    /// <summary>
    /// Contract id when the instrument is a futures <c>FUT</c> (e.g. <c>H6M6</c>). Null for other Markets.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FuturesContract { get; init; }

    /// <summary>
    /// Reference mid price at entry used for chart display.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? ChartEntryPrice { get; init; }

    /// <summary>
    /// Reference mid price at exit used for chart display.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? ChartExitPrice { get; init; }

    /// <summary>
    /// True for futures roll helper legs that must not appear in normal trade statistics.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsRollLeg { get; init; }

    /// <summary>
    /// Links close + open legs of one auto-rollover.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? RollGroupId { get; init; }

    /// <summary>
    /// True while roll-open execution is in progress.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ResultPending { get; init; }

    /// <summary>
    /// True when the broker ClosedPnl is unavailable or failed the integrity checks.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ResultUnavailable { get; init; }

    /// <summary>
    /// Broker entry order id when captured from cTrader execution events.
    /// </summary>
    public long? EntryOrderId { get; init; }

    /// <summary>
    /// Broker exit/close order id when captured from cTrader execution events.
    /// </summary>
    public long? ExitOrderId { get; init; }

    /// <summary>
    /// Contract size multiplier applied to price and quantity.
    /// </summary>
    public decimal ContractSize { get; init; } = 1m;

    /// <summary>
    /// Gross profit/loss already denominated in account currency, captured at close from broker ClosedPnl plus
    /// commission (not derived from bid/ask conversion factors). Internal to the core ledger; not serialised to
    /// trade/state JSON.
    /// </summary>
    [JsonIgnore]
    public decimal? GrossProfitAccountOverride { get; init; }

    /// <summary>
    /// Logical trading identity selected in the engine (Demo or Live service identity).
    /// </summary>
    public string ExecutionAccountId { get; init; } = "";

    /// <summary>
    /// Broker-reported account deposit currency.
    /// </summary>
    public string AccountCurrency { get; init; } = "";

    /// <summary>
    /// Configured reporting currency (EUR/USD/JPY).
    /// </summary>
    public string ReportingCurrency { get; init; } = "";

    /// <summary>
    /// Gross profit/loss in reporting currency (net of reporting-currency commission at conversion).
    /// </summary>
    public decimal? GrossProfitReportingCurrency { get; init; }

    /// <summary>
    /// Net profit/loss in reporting currency after gross, commission, and swap.
    /// </summary>
    public decimal? NetProfitReportingCurrency { get; init; }

    /// <summary>
    /// Creates a new trade
    /// </summary>
    public Trade(
        Symbol symbol,
        TradeDirection direction,
        DateTime entryTime,
        decimal entryPrice,
        decimal quantity,
        decimal contractSize = 1m)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // Positive entry price and quantity keep EntryValue non-zero for the division in
        // GrossProfitPct.
        if (entryPrice <= 0)
            throw new ArgumentException("Entry price must be positive", nameof(entryPrice));
        if (quantity <= 0)
            throw new ArgumentException("Quantity must be positive", nameof(quantity));

        // Ids are drawn only here. Copies made with `with` skip this constructor and keep the same
        // Id, so the results of Close, UpdateExtremes and AddCommission remain the same trade.
        Id = RunEntityIdScope.NextTradeId(ref s_nextId);
        Symbol = symbol;
        Direction = direction;
        EntryTime = entryTime;
        EntryPrice = entryPrice;
        Quantity = quantity;
        ContractSize = contractSize;
    }

    /// <summary>
    /// Gets a value indicating whether the trade is still open
    /// </summary>
    public bool IsOpen => !ExitTime.HasValue;

    /// <summary>
    /// Gets a value indicating whether the trade is winning
    /// </summary>
    public bool IsWinner => NetProfit > 0;

    /// <summary>
    /// Gets the entry value (price * quantity)
    /// </summary>
    public decimal EntryValue => EntryPrice * Quantity * ContractSize;

    /// <summary>
    /// Gets the exit value (price * quantity) if trade is closed
    /// </summary>
    public decimal? ExitValue => ExitPrice * Quantity * ContractSize;

    /// <summary>
    /// Gets the gross profit/loss (before commission and swap). Denominated in the ACCOUNT (bank) currency —
    /// the amount by which the account balance moved.
    /// </summary>
    public decimal? GrossProfit
    {
        get
        {
            // IsOpen tests ExitTime rather than ExitPrice, but Close always sets both together.
            if (ExitPrice == null) return null;

            // A broker round-turn captured at close is already correct in the account currency.
            if (GrossProfitAccountOverride.HasValue)
            {
                return GrossProfitAccountOverride.Value;
            }

            // A closed trade must carry GrossProfitAccountOverride. Without it, this getter
            // throws, and so do NetProfit, IsWinner and ToString for that trade.
            throw new InvalidOperationException(
                $"Trade {Id}: cannot compute GrossProfit without GrossProfitAccountOverride or exit price.");
        }
    }

    /// <summary>
    /// Gets the gross profit/loss percentage
    /// </summary>
    public decimal? GrossProfitPct
    {
        get
        {
            if (ExitPrice == null) return null;

            // Price-based, ignoring the override and any currency conversion. Example: long, entry
            // 100, exit 105, quantity 2, contract size 1 gives 10 / 200 * 100 = 5%.
            var priceDiff = Direction == TradeDirection.Long
                ? ExitPrice.Value - EntryPrice
                : EntryPrice - ExitPrice.Value;

            return (priceDiff * Quantity * ContractSize) / EntryValue * 100m;
        }
    }

    /// <summary>
    /// Gets the net profit/loss (after commission and swap)
    /// </summary>
    public decimal? NetProfit
    {
        get
        {
            var gross = GrossProfit;
            if (!gross.HasValue)
                return null;

            // Commission is held as a positive cost and subtracted. Swap is added as signed, so a
            // financing charge lowers the result only when Swap is negative.
            return gross.Value - Commission + Swap;
        }
    }

    /// <summary>
    /// Gets the duration of the trade
    /// </summary>
    public TimeSpan? Duration
    {
        get
        {
            if (ExitTime == null) return null;
            return ExitTime.Value - EntryTime;
        }
    }

    /// <summary>
    /// Closes the trade at the specified price and time
    /// </summary>
    public Trade Close(decimal exitPrice, DateTime exitTime, decimal commission = 0m, long? exitOrderId = null, decimal? grossProfitAccountOverride = null)
    {
        // Commission passed here is added to any commission already charged. ExitOrderId and
        // GrossProfitAccountOverride are replaced, so omitting them clears earlier values.
        return this with
        {
            ExitPrice = exitPrice,
            ExitTime = exitTime,
            Commission = Commission + commission,
            ExitOrderId = exitOrderId,
            GrossProfitAccountOverride = grossProfitAccountOverride
        };
    }

    /// <summary>
    /// Updates the MFE/MAE based on current price
    /// </summary>
    public Trade UpdateExtremes(decimal currentPrice)
    {
        var unrealized = Direction == TradeDirection.Long
            ? (currentPrice - EntryPrice) * Quantity * ContractSize
            : (EntryPrice - currentPrice) * Quantity * ContractSize;

        var mfe = Math.Max(MaxFavorableExcursion, unrealized);
        // MAE is kept as a positive magnitude. Example: long, entry 100, price 98, quantity 1,
        // contract size 1 gives unrealized -2, so MAE becomes 2. Both extremes start at 0, so
        // neither drops below zero.
        var mae = Math.Max(MaxAdverseExcursion, -unrealized);

        // Returns the same instance when neither extreme grew, avoiding a copy on every price
        // update.
        if (mfe == MaxFavorableExcursion && mae == MaxAdverseExcursion)
            return this;

        return this with
        {
            MaxFavorableExcursion = mfe,
            MaxAdverseExcursion = mae
        };
    }

    /// <summary>
    /// Adds a commission charge in account currency only.
    /// </summary>
    public Trade AddCommission(decimal commission)
    {
        // Leaves CommissionReportingCurrency unchanged, so the account and reporting totals can
        // diverge.
        return this with { Commission = Commission + commission };
    }

    /// <summary>
    /// Adds commission in both account and reporting currency.
    /// </summary>
    public Trade AddCommission(decimal accountCommission, decimal reportingCommission)
    {
        return this with
        {
            Commission = Commission + accountCommission,
            CommissionReportingCurrency = CommissionReportingCurrency + reportingCommission
        };
    }

    /// <summary>
    /// Returns a string representation of the trade
    /// </summary>
    public override string ToString()
    {
        // IsWinner needs a positive NetProfit, so a break-even closed trade reads LOSS.
        var status = IsOpen ? "OPEN" : IsWinner ? "WIN" : "LOSS";
        var grossProfit = GrossProfit;
        var pnl = grossProfit.HasValue ? $" P&L: {GrossProfit:F2}" : "";
        return $"Trade #{Id} {Direction} {Quantity} {Symbol} @ {EntryPrice}{pnl} [{status}]";
    }
}
