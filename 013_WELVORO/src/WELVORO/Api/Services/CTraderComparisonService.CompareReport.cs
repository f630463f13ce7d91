/*
 * Checks a backtest report against the request and candidate that asked for it, then returns
 * "direct" or "conversion" to say how profit reaches the account currency. CompareReport runs its
 * checks in a fixed order: run settings, cBot parameters, commission, spread, symbol metadata,
 * each trade, and then the list of used symbols. The first mismatch throws InvalidDataException,
 * and a spread that cannot be resolved throws NotSupportedException. The report is only read and
 * never changed, so the caller can rely on the returned string only after every check has passed.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class CTraderComparisonService : IDisposable, IAsyncDisposable
{
    internal static string CompareReport(
        CTraderComparisonRequest request,
        CTraderComparisonCandidate candidate,
        BacktestReport report)
    {
        // Quote asset that marks the profit conversion path. The conversion symbol's name is the
        // account currency with this value appended.
        const string conversionQuoteAsset = "XXX";

        if (!string.Equals(report.Symbol, request.Symbol, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"cTrader export artifact was requested for {request.Symbol} but is associated with {report.Symbol}.");
        }

        // Both periods go through FormatTimeframeCode, so two values that format to the same code
        // count as the same period.
        if (!string.Equals(FormatTimeframeCode(report.Period), FormatTimeframeCode(request.Period), StringComparison.Ordinal))
        {
            throw new InvalidDataException("cTrader export artifact is associated with a different cTrader bar period.");
        }

        var cTraderDataType = NormalizeCTraderDataType(request.DataMode);
        if (!string.Equals(NormalizeReportedDataType(report.DataType), cTraderDataType, StringComparison.Ordinal))
        {
            throw new InvalidDataException("cTrader export artifact is associated with a different cTrader data type.");
        }

        if (report.StartingCash != request.StartingCash)
        {
            throw new InvalidDataException("cTrader export artifact is associated with a different cBot or parameters.");
        }

        // The request end is exclusive and the report end is inclusive. An end at exactly midnight
        // maps to the same time one day earlier. Any other time of day maps to one minute earlier,
        // so an end at 14:30 becomes 14:29.
        var expectedEndDate = request.EndDate.TimeOfDay == TimeSpan.Zero
            ? request.EndDate.AddDays(-1)
            : request.EndDate.AddMinutes(-1);
        if (report.ReportStartDateUtc != request.StartDate ||
            report.ReportEndDateInclusiveUtc != expectedEndDate)
        {
            throw new InvalidDataException("cTrader export artifact is associated with a different cTrader report date range.");
        }

        if (!string.Equals(report.AccountCurrency, request.AccountCurrency, StringComparison.Ordinal))
        {
            throw new InvalidDataException("cTrader export artifact is associated with a different cBot or parameters.");
        }

        // Only the request side is lowercased, so the report must already hold the accounting mode
        // in lowercase.
        if (!string.Equals(report.AccountingMode, request.AccountingMode.ToLowerInvariant(), StringComparison.Ordinal))
        {
            throw new InvalidDataException("cTrader export artifact is associated with a different cBot accounting mode.");
        }

        if (report.Leverage != request.Leverage)
        {
            throw new InvalidDataException("cTrader export artifact is associated with a different leverage.");
        }

        if (!string.Equals(report.CTraderBotName, candidate.CTraderBotName, StringComparison.Ordinal))
        {
            throw new InvalidDataException("cTrader export artifact is associated with a different cBot.");
        }

        // Parameter names and values are normalized before they are compared. If two candidate
        // parameters normalize to the same name, TryAdd fails and the method throws instead of
        // letting one value overwrite the other.
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, value) in BuildCandidateParameters(candidate))
        {
            var normalizedName = NormalizeTraderParameterName(name);
            if (!parameters.TryAdd(normalizedName, NormalizeTraderParameter(value)))
            {
                throw new InvalidDataException($"cTrader export artifact has a malformed parameter {normalizedName}.");
            }
        }

        // Equal counts plus a lookup of every expected key means the report can have no missing,
        // extra or differently valued parameter.
        if (report.Parameters is null ||
            report.Parameters.Count != parameters.Count ||
            parameters.Any(parameter =>
                !report.Parameters.TryGetValue(parameter.Key, out var reportedValue) ||
                !string.Equals(reportedValue, parameter.Value, StringComparison.Ordinal)))
        {
            throw new InvalidDataException("cTrader export artifact is associated with different parameters.");
        }

        var commissions = report.Commissions
            ?? throw new InvalidDataException("cTrader export artifact is missing commission settings.");
        // Only per-side money commission that is not applied automatically is accepted. The
        // request must also have a zero minimum commission, because a minimum is not part of the
        // commission settings that are checked here.
        if (!string.Equals(commissions.Type, "moneyPerSide", StringComparison.Ordinal))
        {
            throw new InvalidDataException("cTrader export artifact is associated with a different commission setting.");
        }

        if (commissions.Value != request.CommissionRate)
        {
            throw new InvalidDataException("cTrader export artifact is associated with a different commission setting.");
        }

        if (commissions.ApplyCommissionAutomatically)
        {
            throw new InvalidDataException("cTrader export artifact is associated with a different commission setting.");
        }

        if (request.CommissionMinimum != decimal.Zero)
        {
            throw new InvalidDataException("cTrader export artifact is associated with a different commission setting.");
        }

        // The expected spread comes from the request and the normalized data type. It must be
        // given in total points and be exactly equal, so a missing reported spread also fails.
        var expectedSpread = ResolveCTraderSpreadPoints(request, cTraderDataType);
        if (!expectedSpread.HasValue)
        {
            throw new NotSupportedException($"cTrader export artifact uses unsupported cBot spread type {report.SpreadType}.");
        }

        if (!string.Equals(report.SpreadType, "totalPoints", StringComparison.Ordinal) ||
            !report.Spread.HasValue ||
            report.Spread.Value != expectedSpread.Value)
        {
            throw new InvalidDataException("cTrader export artifact is associated with a different cBot spread setting.");
        }

        var reportedSymbol = report.ReportedSymbol
            ?? throw new InvalidDataException("cTrader export artifact is missing reported symbol metadata.");
        // The symbol's digits and pip position are compared with the decimal places that
        // CountDecimalPlaces returns for the request's tick size and pip size. The commission
        // object must compare equal to the report-level commission object.
        if (!string.Equals(reportedSymbol.Symbol, request.Symbol, StringComparison.Ordinal) ||
            !string.Equals(FormatTimeframeCode(reportedSymbol.Period), FormatTimeframeCode(request.Period), StringComparison.Ordinal) ||
            !string.Equals(reportedSymbol.QuoteAsset, request.ProfitCurrency, StringComparison.Ordinal) ||
            reportedSymbol.Digits != CountDecimalPlaces(request.MinimumPriceVariation) ||
            reportedSymbol.PipPosition != CountDecimalPlaces(request.PipSize) ||
            reportedSymbol.LotSize != request.UnitsPerLot ||
            reportedSymbol.StepVolume != request.QuantityStep ||
            reportedSymbol.Commissions != commissions)
        {
            throw new InvalidDataException("cTrader export artifact symbol metadata does not match the request.");
        }

        foreach (var trade in report.Trades)
        {
            if (trade.Quantity < request.MinimumQuantity ||
                trade.Quantity > request.MaximumQuantity)
            {
                throw new InvalidDataException("cTrader export artifact contains an unsupported direction, quantity, or pip increment.");
            }

            // The step is measured from the minimum quantity. With a minimum of 1000 and a step of
            // 1000, a quantity of 2500 leaves (2500 - 1000) % 1000 = 500, so that trade is
            // rejected.
            if (request.EnforceQuantityStep &&
                (trade.Quantity - request.MinimumQuantity) % request.QuantityStep != decimal.Zero)
            {
                throw new InvalidDataException("cTrader export artifact contains an unsupported direction, quantity, or pip increment.");
            }

            // When tick rounding is on, both the entry price and the exit price must be exact
            // multiples of the minimum price variation.
            if (request.RoundPricesToTick &&
                (trade.EntryPrice % request.MinimumPriceVariation != decimal.Zero ||
                 trade.ExitPrice % request.MinimumPriceVariation != decimal.Zero))
            {
                throw new InvalidDataException("cTrader export artifact contains a price outside the pip increment.");
            }

            // Any direction other than exactly "buy" is priced as a sell.
            var priceChange = string.Equals(trade.Direction, "buy", StringComparison.Ordinal)
                ? trade.ExitPrice - trade.EntryPrice
                : trade.EntryPrice - trade.ExitPrice;
            // Gross profit must match exactly. For a buy from 1.1000 to 1.1050 with quantity 2 and
            // multiplier 100000, the expected value is 0.0050 * 2 * 100000 = 1000.
            var expectedGrossProfit = priceChange * trade.Quantity * request.ContractMultiplier;
            if (trade.GrossProfit != expectedGrossProfit)
            {
                throw new InvalidDataException("cTrader export artifact contains a price outside the pip increment.");
            }
        }

        var symbols = report.UsedSymbols
            ?? throw new InvalidDataException("cTrader export artifact is missing used symbol metadata.");
        if (symbols.Count == 0)
        {
            throw new InvalidDataException("cTrader export artifact is missing used symbol metadata.");
        }

        // The first used symbol must be the reported symbol, either the same instance or equal by
        // !=.
        if (!ReferenceEquals(symbols[0], reportedSymbol) && symbols[0] != reportedSymbol)
        {
            throw new InvalidDataException("cTrader export artifact used symbol metadata does not match the reported symbol.");
        }

        // Every used symbol after the first is treated as a profit conversion symbol.
        var traderProfitConversion = symbols.Skip(1).ToArray();
        // When the account currency is already the conversion quote asset, no conversion symbol
        // may be listed.
        if (string.Equals(request.AccountCurrency, conversionQuoteAsset, StringComparison.Ordinal))
        {
            if (traderProfitConversion.Length != 0)
            {
                throw new InvalidDataException("cTrader export artifact profit conversion metadata does not match the request.");
            }

            return "direct";
        }

        // Otherwise exactly one conversion symbol must be listed. It must be named account
        // currency plus the quote asset, for example "EUR" plus the constant, and have the same
        // period and commission as the reported symbol.
        if (traderProfitConversion.Length != 1)
        {
            throw new InvalidDataException("cTrader export artifact does not include the selected profit conversion symbol.");
        }

        var conversion = traderProfitConversion[0];
        var conversionSymbol = request.AccountCurrency + conversionQuoteAsset;
        if (!string.Equals(conversion.Symbol, conversionSymbol, StringComparison.Ordinal) ||
            !string.Equals(conversion.BaseAsset, request.AccountCurrency, StringComparison.Ordinal) ||
            !string.Equals(conversion.QuoteAsset, conversionQuoteAsset, StringComparison.Ordinal) ||
            !string.Equals(FormatTimeframeCode(conversion.Period), FormatTimeframeCode(request.Period), StringComparison.Ordinal) ||
            conversion.Commissions != commissions)
        {
            throw new InvalidDataException("cTrader export artifact does not include the selected profit conversion symbol.");
        }

        // The conversion path also needs a zero commission value. Because the earlier check
        // requires the commission value to equal the request's CommissionRate, that rate must be
        // zero here too. The traded symbol's quote asset must also equal the account currency.
        if (commissions.Value != decimal.Zero ||
            commissions.ApplyCommissionAutomatically ||
            !string.Equals(reportedSymbol.QuoteAsset, request.AccountCurrency, StringComparison.Ordinal))
        {
            throw new InvalidDataException("cTrader export artifact profit conversion metadata does not match the request.");
        }

        return "conversion";
    }
}
