/*
 * Checks a cTrader comparison request field by field in a fixed order and throws at the first rule
 * that fails, so only a fully conforming request gets past it. Most failures raise
 * ArgumentException, non-positive amounts raise ArgumentOutOfRangeException, and valid but
 * unhandled setups raise NotSupportedException. Several checks parse a string and then require the
 * parsed value's canonical text to equal the input exactly, which rejects alternate spellings.
 * After all field checks pass, it calls A with the request and the data mode it parsed earlier.
 */
using System.Globalization;
using WELVORO.Api.Models;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

public sealed partial class CTraderComparisonService : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Static and stateless: success returns nothing, and any failure surfaces only as an
    /// exception, so callers must not catch one and carry on with the request.
    /// </summary>
    internal static void ValidateRequest(CTraderComparisonRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.InstrumentId))
        {
            throw new ArgumentException(Localization.Messages.mA(), Localization.Messages.dF());
        }

        if (string.IsNullOrWhiteSpace(request.Symbol))
        {
            throw new ArgumentException(Localization.Messages.ma(), Localization.Messages.dF());
        }

        // The feed id must equal one exact value, and the ordinal comparison makes case and
        // padding count.
        if (!string.Equals(request.DataFeedId, Localization.Messages.mB(), StringComparison.Ordinal))
        {
            throw new ArgumentException(Localization.Messages.mb(), Localization.Messages.dF());
        }

        // The account id is not rewritten. It is rejected unless it is already in the form
        // NormalizeVenueValue returns for this feed.
        if (!string.Equals(WELVORO.Api.Models.BacktestRequestNormalizer.NormalizeVenueValue(request.DataFeedAccountId, request.DataFeedId), request.DataFeedAccountId, StringComparison.Ordinal))
        {
            throw new ArgumentException(Localization.Messages.mC(), Localization.Messages.dF());
        }

        if (string.IsNullOrWhiteSpace(request.CTraderAccount))
        {
            throw new ArgumentException(Localization.Messages.mc(), Localization.Messages.dF());
        }

        // NumberStyles.None accepts digits only, with no sign, spaces or separators, and values
        // past long range fail to parse. The round trip also rejects leading zeros: "00123" parses
        // to 123, prints as "123" and no longer matches the input. Zero is caught by the <= 0
        // test.
        if (!long.TryParse(request.CTraderAccount, NumberStyles.None, CultureInfo.InvariantCulture, out var accountNumber)
            || accountNumber <= 0L
            || !string.Equals(accountNumber.ToString(CultureInfo.InvariantCulture), request.CTraderAccount, StringComparison.Ordinal))
        {
            throw new ArgumentException(Localization.Messages.mD(), Localization.Messages.dF());
        }

        if (string.IsNullOrWhiteSpace(request.CTraderBroker))
        {
            throw new ArgumentException(Localization.Messages.md(), Localization.Messages.dF());
        }

        // The Kind must be Utc. Local or Unspecified values are rejected even when the clock time
        // is right.
        if (request.StartDate.Kind != DateTimeKind.Utc || request.EndDate.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException(Localization.Messages.mE(), Localization.Messages.dF());
        }

        // The default test catches unset dates, and the strict comparison rejects a zero-length
        // range where start equals end.
        if (request.StartDate == default || request.EndDate == default || request.StartDate >= request.EndDate)
        {
            throw new ArgumentException(Localization.Messages.me(), Localization.Messages.dF());
        }

        // Both bounds must fall on whole minutes. 10:30:00 passes, but 10:30:15 leaves a remainder
        // modulo 600,000,000 ticks and fails.
        if (request.StartDate.Ticks % TimeSpan.TicksPerMinute != 0L || request.EndDate.Ticks % TimeSpan.TicksPerMinute != 0L)
        {
            throw new ArgumentException(Localization.Messages.mF(), Localization.Messages.dF());
        }

        if (request.StartingCash <= decimal.Zero)
        {
            // This constructor takes the parameter name first and the message second, the reverse
            // of ArgumentException, so the argument order differs from the neighbouring throws.
            throw new ArgumentOutOfRangeException(Localization.Messages.dF(), Localization.Messages.mf());
        }

        if (!request.EnforceMargin)
        {
            throw new ArgumentException(Localization.Messages.mG(), Localization.Messages.dF());
        }

        // Enum.TryParse also accepts numeric text such as "1". The ToString comparison rejects
        // that text, because the name it prints back differs. Only Netting and Hedging are allowed
        // through.
        if (!Enum.TryParse<WELVORO.Core.Models.PositionAccountingMode>(request.AccountingMode, false, out var accountingMode)
            || accountingMode is not (WELVORO.Core.Models.PositionAccountingMode.Netting or WELVORO.Core.Models.PositionAccountingMode.Hedging)
            || !string.Equals(request.AccountingMode, accountingMode.ToString(), StringComparison.Ordinal))
        {
            throw new ArgumentException(Localization.Messages.mg(), Localization.Messages.dF());
        }

        // IsDefined rejects numbers with no named member. The round trip rejects numeric text and
        // names padded with whitespace, which TryParse would otherwise trim and accept.
        if (!Enum.TryParse<WELVORO.Core.Models.TotalMarginCalculationMode>(request.TotalMarginCalculationMode, false, out var totalMarginMode)
            || !Enum.IsDefined(totalMarginMode)
            || !string.Equals(request.TotalMarginCalculationMode, totalMarginMode.ToString(), StringComparison.Ordinal))
        {
            throw new ArgumentException(Localization.Messages.mH(), Localization.Messages.dF());
        }

        if (request.StopOutLevelPct <= decimal.Zero)
        {
            throw new ArgumentOutOfRangeException(Localization.Messages.dF(), Localization.Messages.mh());
        }

        if (!Enum.TryParse<WELVORO.Core.Models.MarginLiquidationPolicy>(request.MarginLiquidationPolicy, false, out var liquidationPolicy)
            || liquidationPolicy is not (WELVORO.Core.Models.MarginLiquidationPolicy.CloseAll or WELVORO.Core.Models.MarginLiquidationPolicy.CloseLargestLoss)
            || !string.Equals(request.MarginLiquidationPolicy, liquidationPolicy.ToString(), StringComparison.Ordinal))
        {
            // An unaccepted liquidation policy is reported as NotSupportedException rather than as
            // an argument error.
            throw new NotSupportedException(Localization.Messages.mI());
        }

        if (!string.Equals(request.HistoricalAdjustmentMode, Localization.Messages.FY(), StringComparison.Ordinal))
        {
            throw new ArgumentException(Localization.Messages.mi(), Localization.Messages.dF());
        }

        // These four results feed only the comparison below. The account currency must come back
        // from A unchanged, and every other currency must match it.
        var accountCurrency = WELVORO.Api.Models.BacktestRequestNormalizer.A(request.AccountCurrency, Localization.Messages.mJ());
        var portfolioCurrency = WELVORO.Api.Models.BacktestRequestNormalizer.A(request.PortfolioReportingCurrency, Localization.Messages.mj());
        var profitCurrency = WELVORO.Api.Models.BacktestRequestNormalizer.A(request.ProfitCurrency, Localization.Messages.mK());
        var commissionCurrency = WELVORO.Api.Models.BacktestRequestNormalizer.A(request.CommissionCurrency, Localization.Messages.mk());
        if (!string.Equals(accountCurrency, request.AccountCurrency, StringComparison.Ordinal)
            || !string.Equals(accountCurrency, portfolioCurrency, StringComparison.Ordinal)
            || !string.Equals(accountCurrency, profitCurrency, StringComparison.Ordinal)
            || !string.Equals(accountCurrency, commissionCurrency, StringComparison.Ordinal))
        {
            throw new NotSupportedException(Localization.Messages.mL());
        }

        // Exactly two commission setups pass. The first is the ed() model with zero rate and zero
        // minimum. The second is the ml() model with a positive rate, zero minimum and all four
        // currencies equal to the single mM() value. Any other mix is NotSupportedException.
        var noCommission = string.Equals(request.CommissionModel, Localization.Messages.ed(), StringComparison.Ordinal) && request.CommissionRate == decimal.Zero && request.CommissionMinimum == decimal.Zero;
        var supportedCommission = string.Equals(request.CommissionModel, Localization.Messages.ml(), StringComparison.Ordinal) && request.CommissionRate > decimal.Zero && request.CommissionMinimum == decimal.Zero && string.Equals(request.CommissionCurrency, Localization.Messages.mM(), StringComparison.Ordinal) && string.Equals(request.AccountCurrency, Localization.Messages.mM(), StringComparison.Ordinal) && string.Equals(request.PortfolioReportingCurrency, Localization.Messages.mM(), StringComparison.Ordinal) && string.Equals(request.ProfitCurrency, Localization.Messages.mM(), StringComparison.Ordinal);
        if (!noCommission && !supportedCommission)
        {
            throw new NotSupportedException(Localization.Messages.mm());
        }

        // Slippage must use the ed() model with a value of exactly zero.
        if (!string.Equals(request.SlippageModel, Localization.Messages.ed(), StringComparison.Ordinal) || request.SlippageValue != decimal.Zero)
        {
            throw new NotSupportedException(Localization.Messages.mN());
        }

        // A spread of zero is allowed; only negative values are rejected.
        if (request.SpreadValue < decimal.Zero)
        {
            throw new ArgumentOutOfRangeException(Localization.Messages.dF(), Localization.Messages.mn());
        }

        A(request.ContractMultiplier, Localization.Messages.mO());
        A(request.Leverage, Localization.Messages.mo());
        A(request.MinimumPriceVariation, Localization.Messages.mP());
        A(request.PipSize, Localization.Messages.BK());
        A(request.UnitsPerLot, Localization.Messages.mp());
        A(request.QuantityStep, Localization.Messages.mQ());
        A(request.MinimumQuantity, Localization.Messages.mq());
        A(request.MaximumQuantity, Localization.Messages.mR());
        // An equal minimum and maximum pass, which allows a single fixed quantity.
        if (request.MaximumQuantity < request.MinimumQuantity)
        {
            throw new ArgumentException(Localization.Messages.mr(), Localization.Messages.dF());
        }

        // With the step enforced, the range must be a whole number of steps. For example, min
        // 0.01, max 100 and step 0.05 leave 99.99 % 0.05 = 0.04, so the request is rejected.
        if (request.EnforceQuantityStep && (request.MaximumQuantity - request.MinimumQuantity) % request.QuantityStep != decimal.Zero)
        {
            throw new ArgumentException(Localization.Messages.mS(), Localization.Messages.dF());
        }

        if (!string.Equals(request.QuantityUnit, Localization.Messages.Cn(), StringComparison.Ordinal))
        {
            throw new NotSupportedException(Localization.Messages.ms());
        }

        // Extended hours and swaps must both be enabled. A request with either one off is rejected
        // here, not run with the feature disabled.
        if (!request.EnableExtendedHours)
        {
            throw new ArgumentException(Localization.Messages.mT(), Localization.Messages.dF());
        }

        if (!request.EnableSwaps)
        {
            throw new ArgumentException(Localization.Messages.mt(), Localization.Messages.dF());
        }

        // The resolved path is discarded, so this call matters here only for whether it returns or
        // throws.
        global::App.Conversion.PathValidator.ResolveFullPath(request.SwapRatesPath, Localization.Messages.mU());

        if (request.GenerateMissingCTraderEquivalents)
        {
            throw new NotSupportedException(Localization.Messages.mu());
        }

        // dataMode is kept so the mode checks below and the final call share one parsed value.
        var dataMode = d(request.DataMode);
        var dataTimeframe = WELVORO.Core.Models.Timeframe.Parse(request.DataResolution);
        var periodTimeframe = ParseTimeframe(request.Period);
        // Data resolution and period are parsed by different routines but must yield the same
        // timeframe. The error text includes both raw inputs.
        if (dataTimeframe != periodTimeframe)
        {
            throw new ArgumentException($"{Localization.Messages.mV()}{request.DataResolution}{Localization.Messages.mv()}{request.Period}{Localization.Messages.CL()}", Localization.Messages.dF());
        }

        var sourceTimeframe = WELVORO.Core.Models.Timeframe.Parse(request.SourceResolution);
        // The mW() mode requires a Tick source and the cf() mode requires a Minute source. Other
        // modes skip this pairing.
        if (dataMode == Localization.Messages.mW() && sourceTimeframe != WELVORO.Core.Models.Timeframe.Tick)
        {
            throw new ArgumentException(Localization.Messages.mw(), Localization.Messages.dF());
        }

        if (dataMode == Localization.Messages.cf() && sourceTimeframe != WELVORO.Core.Models.Timeframe.Minute)
        {
            throw new ArgumentException(Localization.Messages.mX(), Localization.Messages.dF());
        }

        // Tick callbacks need a Tick source whatever the data mode is.
        if (request.EnableTickCallbacks && sourceTimeframe != WELVORO.Core.Models.Timeframe.Tick)
        {
            throw new ArgumentException(Localization.Messages.mx(), Localization.Messages.dF());
        }

        // Each of the same two modes also fixes the spread model. mW() needs mY() and cf() needs
        // mZ(), compared ordinally.
        if (dataMode == Localization.Messages.mW() && !string.Equals(request.SpreadModel, Localization.Messages.mY(), StringComparison.Ordinal))
        {
            throw new ArgumentException(Localization.Messages.my(), Localization.Messages.dF());
        }

        if (dataMode == Localization.Messages.cf() && !string.Equals(request.SpreadModel, Localization.Messages.mZ(), StringComparison.Ordinal))
        {
            throw new ArgumentException(Localization.Messages.mz(), Localization.Messages.dF());
        }

        // This last step runs only after every earlier rule has passed, and it reuses the already
        // parsed mode.
        A(request, dataMode);
    }
}
