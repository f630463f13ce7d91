/*
 * Turns a backtest's stored orders and trades into broker-style history entries, and checks each
 * deal against the run's instruments and execution accounts. Entries come in two shapes: engine
 * objects (Order, Trade, keyed by Symbol) and DTOs (BacktestOrderDto, TradeDto, keyed by
 * instrument id). Each BuildDealEntry flattens its trade into DealFacts and hands it to BuildDeal.
 * BuildDeal resolves the execution account, runs ValidateDealMapping and then
 * ValidateAccountCurrency, takes unit and lots from ConvertQuantity, and may clone the deal as a
 * roll leg. EnrichTradeDetails runs the same two checks over a worker's history. A failed lookup
 * raises InvalidDataException.
 */
using System.Globalization;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Models;
using Localization;

namespace App.Conversion;

// BrokerHistoryBuilder's window, the
// order and deal entries of a backtest's orders and trades (each deal checked against the
// instrument and execution account it maps to), and the check of a worker's history.
internal static partial class BrokerHistoryBuilder
{
    /// <summary>The window start: the asked start when it lies after the run's start, else the run's start.</summary>
    public static DateTime ResolveWindowStart(DateTime? fromUtc, DateTime startUtc) =>
        fromUtc is { } from && from > startUtc ? from : startUtc;

    /// <summary>The window end: the asked end when it lies before the run's end, else the run's end.</summary>
    public static DateTime ResolveWindowEnd(DateTime? toUtc, DateTime endUtc) =>
        toUtc is { } to && to < endUtc ? to : endUtc;

    /// <summary>
    /// Checks every deal of a history read from a worker against the job's instruments and
    /// execution accounts (when the job is known here) and against a live identity (when given).
    /// </summary>
    public static void EnrichTradeDetails(
        BrokerHistoryResponse history,
        string scope,
        string scopeId,
        IReadOnlyList<BacktestInstrumentRequest>? instruments,
        IReadOnlyList<BacktestExecutionAccountRequest>? executionAccounts,
        BacktestWindow? liveIdentity,
        string? liveSymbol,
        string? liveAccountCurrency)
    {
        // A null list gives a null lookup, which is passed on so the checks run without job data.
        // ToDictionary throws ArgumentException on two items with the same id, and ids match
        // case-sensitively.
        var instrumentsById = instruments?.ToDictionary(item => item.Id, StringComparer.Ordinal);
        var executionAccountsById = executionAccounts?.ToDictionary(item => item.Id, StringComparer.Ordinal);
        // The loop only validates and writes no field of any deal. An empty Deals list returns at
        // once.
        foreach (var deal in history.Deals)
        {
            // For example, scope "job", scopeId "42" and deal 7 give "job 42 deal 7", which names
            // the deal in failure messages.
            var sourceName = scope + " " + scopeId + " deal " + deal.DealId;
            // Missing fields become empty strings, so both checks always get text. The mapping
            // check runs before the currency check, so a deal failing both reports the mapping
            // failure.
            ValidateDealMapping(
                deal.BrokerId ?? string.Empty,
                deal.BrokerAccountId ?? string.Empty,
                deal.AccountCurrency ?? string.Empty,
                deal.InstrumentId ?? string.Empty,
                deal.Symbol ?? string.Empty,
                instrumentsById,
                executionAccountsById,
                liveIdentity,
                liveSymbol,
                sourceName);
            // A null live currency reaches the check as an empty string, the same value BuildDeal
            // passes when there is no live identity.
            ValidateAccountCurrency(
                deal.AccountCurrency ?? string.Empty,
                deal.InstrumentId ?? string.Empty,
                instrumentsById,
                executionAccountsById,
                liveIdentity,
                liveAccountCurrency ?? string.Empty,
                sourceName);
        }
    }

    /// <summary>An entry counts by its first timestamp that is set, inside the window's bounds.</summary>
    private static bool InWindow(DateTime? first, DateTime? second, DateTime? third, DateTime fromUtc, DateTime toUtc) =>
        (first ?? second ?? third) is { } timestamp && timestamp >= fromUtc && timestamp <= toUtc;

    /// <summary>
    /// Falls back from executed to submitted to modified time. An entry with none of them set gets
    /// DateTime.MinValue, which compares earlier than any real timestamp.
    /// </summary>
    private static DateTime GetOrderTimestamp(BrokerOrderHistoryEntryDto entry) =>
        entry.ExecutedAt ?? entry.SubmittedAt ?? entry.ModifiedAt ?? DateTime.MinValue;

    /// <summary>
    /// The engine order overload. ExecutedAt prefers the last fill time over the first fill time,
    /// so a partly filled order reports its latest fill.
    /// </summary>
    private static BrokerOrderHistoryEntryDto BuildOrderEntry(
        Order order,
        IReadOnlyDictionary<Symbol, BacktestInstrumentRequest> engineInstruments,
        IReadOnlyDictionary<string, BacktestExecutionAccountRequest> executionAccounts)
    {
        // The returned instrument is not used; the call is made for its symbol check, with the
        // message prefix passed in.
        ResultSerializer.RequireInstrument(order.Symbol, engineInstruments, "Stored order of no requested instrument: ");
        // ModifiedAt takes the first set value of triggered, cancelled and expired time, in that
        // order.
        return new BrokerOrderHistoryEntryDto
        {
            OrderId = order.Id,
            SubmittedAt = order.SubmittedTime,
            ModifiedAt = order.TriggeredTime ?? order.CancelledTime ?? order.ExpiredTime,
            ExecutedAt = order.LastFillTime ?? order.FilledTime,
        };
    }

    /// <summary>
    /// The DTO order overload. It checks by instrument id instead of symbol and takes ExecutedAt
    /// from FilledTime alone.
    /// </summary>
    private static BrokerOrderHistoryEntryDto BuildOrderEntry(
        BacktestOrderDto order,
        IReadOnlyDictionary<string, BacktestInstrumentRequest> instruments,
        IReadOnlyDictionary<string, BacktestExecutionAccountRequest> executionAccounts)
    {
        // A null InstrumentId becomes an empty string and fails the lookup unless an instrument
        // has an empty id.
        FindInstrumentByInstrumentId(instruments, order.InstrumentId ?? string.Empty);
        return new BrokerOrderHistoryEntryDto
        {
            OrderId = order.Id,
            SubmittedAt = order.SubmittedTime,
            ModifiedAt = order.TriggeredTime ?? order.CancelledTime ?? order.ExpiredTime,
            ExecutedAt = order.FilledTime,
        };
    }

    /// <summary>
    /// The engine trade overload. The instrument is found by the trade's symbol, and the execution
    /// account id comes from that instrument, not from the trade.
    /// </summary>
    private static BrokerDealHistoryEntryDto BuildDealEntry(
        Trade trade,
        IReadOnlyDictionary<Symbol, BacktestInstrumentRequest> engineInstruments,
        IReadOnlyDictionary<string, BacktestExecutionAccountRequest> executionAccounts)
    {
        var instrument = ResultSerializer.RequireInstrument(trade.Symbol, engineInstruments, "Stored trade of no requested instrument: ");
        // BuildDeal works on string ids, so the engine instruments are keyed again by Id on every
        // call. A duplicate id would throw here.
        var instrumentsById = engineInstruments.Values.ToDictionary(item => item.Id, StringComparer.Ordinal);
        return BuildDeal(
            new DealFacts(
                trade.Id,
                trade.EntryOrderId,
                instrument.Id,
                instrument.ExecutionAccountId,
                trade.AccountCurrency,
                trade.Symbol.Ticker,
                trade.Direction == TradeDirection.Long,
                trade.Quantity,
                trade.EntryPrice,
                trade.ExitPrice,
                trade.GrossProfit,
                trade.Commission,
                trade.Swap,
                trade.NetProfit,
                trade.EntryTime,
                trade.ExitTime,
                trade.IsRollLeg,
                trade.RollGroupId),
            instrumentsById,
            executionAccounts);
    }

    /// <summary>
    /// The DTO trade overload. EntryOrderId parses with NumberStyles.None, so "123" gives 123,
    /// while null, "-5", " 12" or "1,000" give a null OrderId. Direction matches "Long"
    /// case-insensitively, so "long" is a buy and any other value, null included, is a sell.
    /// Profit, commission and swap take the account-currency fields.
    /// </summary>
    private static BrokerDealHistoryEntryDto BuildDealEntry(
        TradeDto trade,
        IReadOnlyDictionary<string, BacktestInstrumentRequest> instruments,
        IReadOnlyDictionary<string, BacktestExecutionAccountRequest> executionAccounts) =>
        BuildDeal(
            new DealFacts(
                trade.Id,
                long.TryParse(trade.EntryOrderId, NumberStyles.None, CultureInfo.InvariantCulture, out var orderId) ? orderId : null,
                trade.InstrumentId ?? string.Empty,
                trade.ExecutionAccountId ?? string.Empty,
                trade.AccountCurrency ?? string.Empty,
                trade.Symbol,
                string.Equals(trade.Direction, nameof(TradeDirection.Long), StringComparison.OrdinalIgnoreCase),
                trade.Quantity,
                trade.EntryPrice,
                trade.ExitPrice,
                trade.GrossProfitAccountCurrency,
                trade.CommissionAccountCurrency,
                trade.SwapAccountCurrency,
                trade.NetProfitAccountCurrency,
                trade.EntryTime,
                trade.ExitTime,
                trade.IsRollLeg,
                trade.RollGroupId),
            instruments,
            executionAccounts);

    /// <summary>A backtest trade as one deal of the account it ran in, its quantity in lots.</summary>
    private static BrokerDealHistoryEntryDto BuildDeal(
        DealFacts trade,
        IReadOnlyDictionary<string, BacktestInstrumentRequest> instruments,
        IReadOnlyDictionary<string, BacktestExecutionAccountRequest> executionAccounts)
    {
        // For example, deal 15 gives "trade 15".
        var sourceName = "trade " + trade.DealId.ToString(CultureInfo.InvariantCulture);
        // An unknown account fails before any other check. An empty id from a null DTO field ends
        // here unless an account has that id.
        var account = executionAccounts.TryGetValue(trade.ExecutionAccountId, out var known)
            ? known
            : throw new InvalidDataException($"Trade {trade.DealId} names unknown execution account '{trade.ExecutionAccountId}'.");
        // Broker and broker account come from the resolved account, not from the trade. No live
        // identity or symbol applies to a backtest deal.
        ValidateDealMapping(account.BrokerId, account.BrokerAccountId, trade.AccountCurrency, trade.InstrumentId, trade.Symbol, instruments, executionAccounts, null, null, sourceName);
        ValidateAccountCurrency(trade.AccountCurrency, trade.InstrumentId, instruments, executionAccounts, null, string.Empty, sourceName);
        // This lookup runs after the checks, so a missing instrument would already have been
        // reported by them or fails here.
        var instrument = FindInstrumentByInstrumentId(instruments, trade.InstrumentId);
        var (unit, lots) = ConvertQuantity(trade.Quantity, instrument);
        // PositionId reuses DealId, so every trade is its own position. ExecutionPrice and
        // ExecutedAt take the exit values for a closed trade, else the entry values. IsBuy picks
        // one of two Messages accessors for Side. NativeQuantity uses the invariant culture, so
        // 1.5 is written "1.5" in any locale.
        var deal = new BrokerDealHistoryEntryDto
        {
            DealId = trade.DealId,
            OrderId = trade.OrderId,
            PositionId = trade.DealId,
            InstrumentId = instrument.Id,
            ExecutionAccountId = account.Id,
            BrokerId = account.BrokerId,
            BrokerAccountId = account.BrokerAccountId,
            AccountCurrency = trade.AccountCurrency,
            Symbol = trade.Symbol,
            Side = trade.IsBuy ? Messages.kd() : Messages.kE(),
            NativeQuantity = trade.Quantity.ToString(CultureInfo.InvariantCulture),
            QuantityUnit = unit.ToString(),
            QuantityLots = lots,
            ExecutionPrice = trade.ExitPrice ?? trade.EntryPrice,
            EntryPrice = trade.EntryPrice,
            GrossProfit = trade.GrossProfit,
            CommissionAdjustment = trade.Commission,
            SwapAdjustment = trade.Swap,
            NetProfit = trade.NetProfit,
            ExecutedAt = trade.ClosedAt ?? trade.OpenedAt,
            OpenedAt = trade.OpenedAt,
            ClosedAt = trade.ClosedAt,
        };
        // A deal becomes a roll leg only when the flag is set and a group id is present. A flagged
        // trade without a group id stays a plain deal.
        return trade.IsRollLeg && trade.RollGroupId is { } rollGroupId ? CloneAsRollLeg(deal, rollGroupId) : deal;
    }

    /// <summary>
    /// For example, " eurusd " gives "EURUSD". Null, empty or whitespace input throws
    /// "&lt;label&gt; is required.".
    /// </summary>
    private static string NormalizeRequiredToken(string? value, string label) =>
        string.IsNullOrWhiteSpace(value)
            ? throw new InvalidDataException(label + " is required.")
            : value.Trim().ToUpperInvariant();

    /// <summary>
    /// The id must match exactly, with ordinal case and no trimming.
    /// </summary>
    private static BacktestInstrumentRequest FindInstrumentByInstrumentId(
        IReadOnlyDictionary<string, BacktestInstrumentRequest> instruments,
        string instrumentId) =>
        instruments.TryGetValue(instrumentId, out var instrument)
            ? instrument
            : throw new InvalidDataException($"Instrument '{instrumentId}' is not among the run's instruments.");

    /// <summary>
    /// The instrument's ExecutionAccountId must name a known account, or this throws with both ids
    /// in the message.
    /// </summary>
    private static BacktestExecutionAccountRequest GetRequiredBacktestExecutionAccount(
        BacktestInstrumentRequest instrument,
        IReadOnlyDictionary<string, BacktestExecutionAccountRequest> executionAccounts) =>
        executionAccounts.TryGetValue(instrument.ExecutionAccountId, out var account)
            ? account
            : throw new InvalidDataException($"Instrument '{instrument.Id}' names unknown execution account '{instrument.ExecutionAccountId}'.");

    /// <summary>
    /// The comparison ignores case but does not trim, so "eurusd" matches "EURUSD" while " EURUSD"
    /// does not.
    /// </summary>
    private static void ValidateInstrumentSymbol(string symbol, BacktestInstrumentRequest instrument, string label)
    {
        if (!string.Equals(symbol, instrument.Symbol, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"{label}: symbol '{symbol}' is not instrument '{instrument.Id}''s symbol '{instrument.Symbol}'.");
    }

    /// <summary>The identity a deal of the instrument must carry: its execution account's broker, account and currency.</summary>
    private static BacktestWindow GetExpectedExecutionIdentity(
        BacktestInstrumentRequest instrument,
        IReadOnlyDictionary<string, BacktestExecutionAccountRequest> executionAccounts)
    {
        var account = GetRequiredBacktestExecutionAccount(instrument, executionAccounts);
        // The result has the same BacktestWindow type that EnrichTradeDetails takes as its live
        // identity, so an expected identity and a live one can be compared directly.
        return new BacktestWindow(account.BrokerId, account.BrokerAccountId, account.AccountCurrency, instrument.Id);
    }

    /// <summary>
    /// The shape both trade kinds are reduced to, so BuildDeal serves engine trades and DTO trades
    /// alike. Optional values such as OrderId, ExitPrice and ClosedAt stay null when unknown.
    /// </summary>
    private readonly record struct DealFacts(
        long DealId,
        long? OrderId,
        string InstrumentId,
        string ExecutionAccountId,
        string AccountCurrency,
        string Symbol,
        bool IsBuy,
        decimal Quantity,
        decimal EntryPrice,
        decimal? ExitPrice,
        decimal? GrossProfit,
        decimal Commission,
        decimal Swap,
        decimal? NetProfit,
        DateTime OpenedAt,
        DateTime? ClosedAt,
        bool IsRollLeg,
        long? RollGroupId);
}
