/*
 * Turns backtest orders and trades into a broker-style history response, and holds the checks that
 * hold a deal's currency, symbol, quantity and side against its instrument, execution account and
 * live identity. Both BuildHistoryFromBacktest overloads run one pipeline: resolve the time
 * window, clamp the limit, index instruments and execution accounts by id, map each order and
 * trade to an entry, keep entries inside the window, sort newest first, then cut to the limit and
 * flag what was cut. The validation helpers return nothing and throw InvalidDataException at the
 * first mismatch.
 */
using WELVORO.Api.Models;
using WELVORO.Core.Models;
using Localization;
using Validation;

namespace App.Conversion;

internal static partial class BrokerHistoryBuilder
{
    /// <summary>
    /// Builds a new entry rather than changing the given deal, so the source stays unmarked while
    /// the copy carries IsRollLeg and the group id. Each property is copied by name, so a property
    /// added to the DTO must be added here or the clone leaves it unset.
    /// </summary>
    public static BrokerDealHistoryEntryDto CloneAsRollLeg(BrokerDealHistoryEntryDto deal, long rollGroupId) =>
        new BrokerDealHistoryEntryDto
        {
            DealId = deal.DealId,
            OrderId = deal.OrderId,
            PositionId = deal.PositionId,
            InstrumentId = deal.InstrumentId,
            ExecutionAccountId = deal.ExecutionAccountId,
            BrokerId = deal.BrokerId,
            BrokerAccountId = deal.BrokerAccountId,
            AccountCurrency = deal.AccountCurrency,
            Symbol = deal.Symbol,
            Side = deal.Side,
            Status = deal.Status,
            ExecutionType = deal.ExecutionType,
            NativeQuantity = deal.NativeQuantity,
            QuantityUnit = deal.QuantityUnit,
            QuantityLots = deal.QuantityLots,
            VolumeUnits = deal.VolumeUnits,
            ExecutionPrice = deal.ExecutionPrice,
            EntryPrice = deal.EntryPrice,
            GrossProfit = deal.GrossProfit,
            CommissionAdjustment = deal.CommissionAdjustment,
            NativeCommissionAdjustment = deal.NativeCommissionAdjustment,
            CommissionCurrency = deal.CommissionCurrency,
            SwapAdjustment = deal.SwapAdjustment,
            PnlConversionFeeAdjustment = deal.PnlConversionFeeAdjustment,
            NetProfit = deal.NetProfit,
            AccountBalanceAfter = deal.AccountBalanceAfter,
            BalanceVersion = deal.BalanceVersion,
            ExecutedAt = deal.ExecutedAt,
            OpenedAt = deal.OpenedAt,
            ClosedAt = deal.ClosedAt,
            Label = deal.Label,
            Comment = deal.Comment,
            Source = deal.Source,
            IsRollLeg = true,
            RollGroupId = rollGroupId,
        };

    /// <summary>
    /// Overload for engine Order and Trade objects; instruments are indexed through
    /// BacktestRequestNormalizer together with the execution accounts, and both sequences must be
    /// non-null.
    /// </summary>
    public static BrokerHistoryResponse BuildHistoryFromBacktest(
        string scopeId,
        string symbol,
        DateTime startUtc,
        DateTime? endUtc,
        DateTime? fromUtc,
        DateTime? toUtc,
        int limit,
        IReadOnlyList<BacktestInstrumentRequest> instruments,
        IReadOnlyList<BacktestExecutionAccountRequest> executionAccounts,
        IEnumerable<Order> orders,
        IEnumerable<Trade> trades)
    {
        var normalizedFrom = ResolveWindowStart(fromUtc, startUtc);
        // A backtest without an end uses the current UTC time as the fallback end for the window.
        var normalizedTo = ResolveWindowEnd(toUtc, endUtc ?? DateTime.UtcNow);
        // Limits below 1 become 1 and above 2000 become 2000, so 0 gives 1, 50 stays 50 and 5000
        // gives 2000.
        var boundedLimit = Math.Clamp(limit, 1, 2000);
        var engineInstruments = BacktestRequestNormalizer.BuildEngineInstrumentMap(instruments, executionAccounts);
        // Ordinal keys make account lookups case-sensitive, and a repeated account id makes
        // ToDictionary throw before any entry is built.
        var executionAccountsById = executionAccounts.ToDictionary(item => item.Id, StringComparer.Ordinal);

        // Orders are tested against executed, submitted and modified times, sorted newest first,
        // and ties go to the higher OrderId with a missing id counted as 0. ToList keeps the full
        // filtered count so truncation can be detected below.
        var normalizedOrders = orders
            .Select(order => BuildOrderEntry(order, engineInstruments, executionAccountsById))
            .Where(entry => InWindow(entry.ExecutedAt, entry.SubmittedAt, entry.ModifiedAt, normalizedFrom, normalizedTo))
            .OrderByDescending(entry => GetOrderTimestamp(entry))
            .ThenByDescending(entry => entry.OrderId ?? 0)
            .ToList();

        // Deals have no modified time, so the window test gets ExecutedAt and ClosedAt, falling
        // back to OpenedAt for open positions.
        var normalizedDeals = trades
            .Select(trade => BuildDealEntry(trade, engineInstruments, executionAccountsById))
            .Where(entry => InWindow(entry.ExecutedAt, entry.ClosedAt ?? entry.OpenedAt, default(DateTime?), normalizedFrom, normalizedTo))
            .OrderByDescending(entry => entry.ExecutedAt)
            .ThenByDescending(entry => entry.DealId ?? 0)
            .ToList();

        // Truncation compares the full filtered count with the limit before Take, so 2500 matching
        // deals with limit 2000 give the 2000 newest and DealsTruncated true. AccountId stays null
        // because the history is not tied to one broker account.
        return new BrokerHistoryResponse
        {
            Scope = Messages.FK(),
            ScopeId = scopeId,
            Symbol = symbol,
            AccountId = null,
            FromUtc = normalizedFrom,
            ToUtc = normalizedTo,
            Limit = boundedLimit,
            OrdersTruncated = normalizedOrders.Count > boundedLimit,
            DealsTruncated = normalizedDeals.Count > boundedLimit,
            Orders = normalizedOrders.Take(boundedLimit).ToList(),
            Deals = normalizedDeals.Take(boundedLimit).ToList(),
        };
    }

    /// <summary>
    /// Overload for DTO input; null order or trade sequences count as empty, and instruments are
    /// indexed directly by their Id.
    /// </summary>
    public static BrokerHistoryResponse BuildHistoryFromBacktest(
        string scopeId,
        string symbol,
        DateTime startUtc,
        DateTime? endUtc,
        DateTime? fromUtc,
        DateTime? toUtc,
        int limit,
        IReadOnlyList<BacktestInstrumentRequest> instruments,
        IReadOnlyList<BacktestExecutionAccountRequest> executionAccounts,
        IEnumerable<BacktestOrderDto>? orders,
        IEnumerable<TradeDto>? trades)
    {
        var normalizedFrom = ResolveWindowStart(fromUtc, startUtc);
        var normalizedTo = ResolveWindowEnd(toUtc, endUtc ?? DateTime.UtcNow);
        var boundedLimit = Math.Clamp(limit, 1, 2000);
        // A repeated instrument id throws here, since ToDictionary does not accept duplicate keys.
        var instrumentsById = instruments.ToDictionary(item => item.Id, StringComparer.Ordinal);
        var executionAccountsById = executionAccounts.ToDictionary(item => item.Id, StringComparer.Ordinal);

        var normalizedOrders = (orders ?? Array.Empty<BacktestOrderDto>())
            .Select(order => BuildOrderEntry(order, instrumentsById, executionAccountsById))
            .Where(entry => InWindow(entry.ExecutedAt, entry.SubmittedAt, entry.ModifiedAt, normalizedFrom, normalizedTo))
            .OrderByDescending(entry => GetOrderTimestamp(entry))
            .ThenByDescending(entry => entry.OrderId ?? 0)
            .ToList();

        var normalizedDeals = (trades ?? Array.Empty<TradeDto>())
            .Select(trade => BuildDealEntry(trade, instrumentsById, executionAccountsById))
            .Where(entry => InWindow(entry.ExecutedAt, entry.ClosedAt ?? entry.OpenedAt, default(DateTime?), normalizedFrom, normalizedTo))
            .OrderByDescending(entry => entry.ExecutedAt)
            .ThenByDescending(entry => entry.DealId ?? 0)
            .ToList();

        return new BrokerHistoryResponse
        {
            Scope = Messages.FK(),
            ScopeId = scopeId,
            Symbol = symbol,
            AccountId = null,
            FromUtc = normalizedFrom,
            ToUtc = normalizedTo,
            Limit = boundedLimit,
            OrdersTruncated = normalizedOrders.Count > boundedLimit,
            DealsTruncated = normalizedDeals.Count > boundedLimit,
            Orders = normalizedOrders.Take(boundedLimit).ToList(),
            Deals = normalizedDeals.Take(boundedLimit).ToList(),
        };
    }

    /// <summary>
    /// Checks a deal's account currency in two independent stages: against the execution account of
    /// its instrument when both maps are given, then against the live currency when a live identity
    /// is given.
    /// </summary>
    private static void ValidateAccountCurrency(
        string accountCurrency,
        string instrumentId,
        IReadOnlyDictionary<string, BacktestInstrumentRequest>? instruments,
        IReadOnlyDictionary<string, BacktestExecutionAccountRequest>? executionAccounts,
        BacktestWindow? liveIdentity,
        string liveAccountCurrency,
        string sourceName)
    {
        var normalizedCurrency = NormalizeRequiredToken(accountCurrency, Messages.kr() + sourceName);
        if (instruments is not null && executionAccounts is not null)
        {
            // The instrument is found by its instrument id, and the execution account it points to
            // supplies the expected currency.
            var executionAccount = GetRequiredBacktestExecutionAccount(FindInstrumentByInstrumentId(instruments, instrumentId), executionAccounts);
            var expectedCurrency = NormalizeRequiredToken(
                executionAccount.AccountCurrency,
                Messages.kF() + executionAccount.Id + Messages.CV());
            if (!string.Equals(normalizedCurrency, expectedCurrency, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    $"{Messages.kr()}{sourceName}{Messages.kS()}{executionAccount.Id}{Messages.CL()}");
            }
        }

        // Without a live identity the live currency is neither normalized nor compared, so it may
        // be blank in that case.
        if (!liveIdentity.HasValue)
            return;

        var liveCurrency = NormalizeRequiredToken(liveAccountCurrency, Messages.ks());
        if (!string.Equals(normalizedCurrency, liveCurrency, StringComparison.Ordinal))
            throw new InvalidDataException(Messages.kr() + sourceName + Messages.kT());
    }

    /// <summary>
    /// Checks that a deal's broker, account, currency and instrument match the expected execution
    /// identity and any live identity and symbol. Each check is skipped when its inputs are null,
    /// and the first mismatch throws.
    /// </summary>
    private static void ValidateDealMapping(
        string brokerId,
        string brokerAccountId,
        string accountCurrency,
        string instrumentId,
        string symbol,
        IReadOnlyDictionary<string, BacktestInstrumentRequest>? instruments,
        IReadOnlyDictionary<string, BacktestExecutionAccountRequest>? executionAccounts,
        BacktestWindow? liveIdentity,
        string? liveSymbol,
        string sourceName)
    {
        var identity = new BacktestWindow(brokerId, brokerAccountId, accountCurrency, instrumentId);
        // A blank symbol fails before any lookup, so every later comparison has a real symbol.
        if (string.IsNullOrWhiteSpace(symbol))
            throw new InvalidDataException(Messages.kr() + sourceName + Messages.kU());

        if (instruments is not null && executionAccounts is not null)
        {
            var instrument = FindInstrumentByInstrumentId(instruments, identity.InstrumentId);
            ValidateInstrumentSymbol(symbol, instrument, Messages.kr() + sourceName);
            // The expected identity is derived from the instrument and its execution account, and
            // the whole four-part identity is compared in one step.
            var expected = GetExpectedExecutionIdentity(instrument, executionAccounts);
            if (identity != expected)
            {
                throw new InvalidDataException(
                    $"{Messages.kr()}{sourceName}{Messages.ku()}{instrument.Id}{Messages.CL()}");
            }
        }

        if (liveIdentity.HasValue && identity != liveIdentity.Value)
            throw new InvalidDataException(Messages.kr() + sourceName + Messages.kV());

        // The symbol is compared ordinally, so a difference in case alone counts as a mismatch.
        if (liveSymbol is not null && !string.Equals(symbol, liveSymbol, StringComparison.Ordinal))
            throw new InvalidDataException(Messages.kr() + sourceName + Messages.kv());
    }

    /// <summary>
    /// Returns the instrument's quantity unit and the quantity in lots; zero passes, negatives
    /// throw.
    /// </summary>
    private static (OrderQuantityUnit unit, decimal lots) ConvertQuantity(
        decimal quantity,
        BacktestInstrumentRequest instrument)
    {
        if (quantity < 0)
        {
            throw new InvalidDataException(
                $"Instrument '{instrument.Id}' declared a negative broker quantity for broker history.");
        }

        // Enum.TryParse also accepts numeric strings, so IsDefined is needed to reject numbers
        // with no named member, and the name must match case exactly.
        if (!Enum.TryParse<OrderQuantityUnit>(instrument.QuantityUnit, ignoreCase: false, out var quantityUnit)
            || !Enum.IsDefined(quantityUnit))
        {
            throw new InvalidDataException(
                $"Instrument '{instrument.Id}' declared unknown quantity unit '{instrument.QuantityUnit}'.");
        }

        // UnitsPerLot is checked even for lot-based instruments, and checking it before the
        // division rules out a division by zero.
        if (instrument.UnitsPerLot <= 0)
        {
            throw new InvalidDataException(
                $"Instrument '{instrument.Id}' declared invalid UnitsPerLot value.");
        }

        // Lot quantities pass through unchanged; otherwise 50000 units with 100000 units per lot
        // gives 0.5 lots.
        decimal lots = quantityUnit == OrderQuantityUnit.Lots
            ? quantity
            : quantity / instrument.UnitsPerLot;

        return (quantityUnit, lots);
    }

    private static string ConvertTradeSide(bool hasVolume, ProtoOATradeSide side, string dealLabel)
    {
        // The side is only read when the volume was present, so a missing volume fails first
        // instead of being mistaken for a valid side.
        if (!hasVolume)
        {
            throw new InvalidDataException(
                $"{dealLabel} declared no execution side because tradeData.volume was absent.");
        }

        if (side == ProtoOATradeSide.Buy)
            return Messages.kd();

        if (side == ProtoOATradeSide.Sell)
            return Messages.kE();

        // Any side other than Buy or Sell throws, so the result is only ever one of two values.
        throw new InvalidDataException($"{dealLabel}{Messages.LA()}{side}{Messages.CL()}");
    }
}
