/*
 * Computes commission and available-funds figures for live trading sessions from broker symbol,
 * balance and position data. CalculateCommission reports failures through its result: an amount
 * with a null reason, or a null amount with a reason string. GetAvailableFunds collects the
 * session's cached balance, reconcile snapshot and live positions, and returns a reason instead of
 * a number while any of them is incomplete. Once all are present it passes them to ComputeEquity.
 * CompareSessionStartRequests throws unless two session start requests match after per-request
 * fields and session-filter keys are dropped.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// The raw commission rate is scaled, converted to account currency according to the commission
    /// type, then raised to the symbol's minimum commission if one is set. Conversion rates come
    /// from ResolveCommissionConversionRate, and a null rate from it ends the calculation with a
    /// reason.
    /// </summary>
    internal static (decimal? preciseCommission, string? reason) CalculateCommission(
        ProtoOASymbol symbol,
        decimal lots,
        decimal units,
        decimal? ask,
        decimal? bid,
        string quoteCurrency,
        string accountCurrency,
        decimal? accountToUsd,
        string valuationCurrency)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        // A missing or zero rate returns zero commission before the commission type is checked, so
        // such symbols need no price or currency data.
        if (!symbol.HasPreciseTradingCommissionRate || symbol.PreciseTradingCommissionRate == 0L)
        {
            return (0m, null);
        }

        if (!symbol.HasCommissionType)
        {
            return (null, "Commission type is required to calculate commission");
        }

        // A blank quote currency stays null here, which the USD check below rejects and the
        // quote-currency branches report as missing input.
        string? normalizedQuoteCurrency = null;
        if (!string.IsNullOrWhiteSpace(quoteCurrency))
        {
            normalizedQuoteCurrency = quoteCurrency.Trim().ToUpperInvariant();
        }

        // Upper-casing lets the ordinal comparison with "USD" below match input such as " usd ".
        string normalizedAccountCurrency = accountCurrency.Trim().ToUpperInvariant();

        string? normalizedValuationCurrency = null;
        if (valuationCurrency != null)
        {
            normalizedValuationCurrency = valuationCurrency.Trim().ToUpperInvariant();
        }

        // Percentage rates are divided by ten million and all other types by one hundred million.
        // For example, a raw 1_000 becomes 0.0001 as a percentage, and a raw 3_000_000 becomes
        // 0.03 per lot.
        decimal commissionRate = symbol.CommissionType == ProtoOACommissionType.PercentageOfValue
            ? symbol.PreciseTradingCommissionRate / 10_000_000m
            : symbol.PreciseTradingCommissionRate / 100_000_000m;

        decimal commissionPerSideAccountCurrency;
        switch (symbol.CommissionType)
        {
            case ProtoOACommissionType.UsdPerMillionUsd:
            {
                if (!ask.HasValue || !bid.HasValue)
                {
                    return (null, "Unable to get cached price to calculate commission");
                }

                if (!string.Equals(normalizedQuoteCurrency, "USD", StringComparison.Ordinal))
                {
                    return (null, "USD per million commission requires a USD quote currency");
                }

                decimal? usdToAccount = ResolveCommissionConversionRate("USD", normalizedAccountCurrency, normalizedValuationCurrency, accountToUsd);
                if (!usdToAccount.HasValue)
                {
                    return (null, "Unable to get cached price to convert commission fee to account currency");
                }

                // The larger of the two notionals is used. For example, 100_000 units at ask
                // 1.1002 and bid 1.1000 give 110_020; at a scaled rate of 3 that is 110_020 /
                // 1_000_000 * 3 = 0.33006 USD before conversion.
                decimal notional = Math.Max(units * ask.Value, units * bid.Value);
                commissionPerSideAccountCurrency = notional / 1_000_000m * commissionRate * usdToAccount.Value;
                break;
            }
            case ProtoOACommissionType.UsdPerLot:
            {
                decimal? usdToAccount = ResolveCommissionConversionRate("USD", normalizedAccountCurrency, normalizedValuationCurrency, accountToUsd);
                if (!usdToAccount.HasValue)
                {
                    return (null, "Unable to get cached price to convert commission fee to account currency");
                }

                // Per-lot commission ignores prices, so this branch needs no ask or bid. For
                // example, 2 lots at 0.03 give 0.06 USD before conversion.
                commissionPerSideAccountCurrency = lots * commissionRate * usdToAccount.Value;
                break;
            }
            case ProtoOACommissionType.PercentageOfValue:
            {
                if (string.IsNullOrWhiteSpace(normalizedQuoteCurrency))
                {
                    return (null, "Instrument commission input is required for given commission type");
                }

                if (!ask.HasValue || !bid.HasValue)
                {
                    return (null, "Unable to get cached price to calculate commission");
                }

                decimal? quoteToAccount = ResolveCommissionConversionRate(normalizedQuoteCurrency, normalizedAccountCurrency, normalizedValuationCurrency, accountToUsd);
                if (!quoteToAccount.HasValue)
                {
                    return (null, "Unable to get cached price to convert commission fee to account currency");
                }

                // For example, 10_000 units at ask 50 give 500_000 in quote currency, and 500_000
                // * 0.0001 = 50 before conversion.
                commissionPerSideAccountCurrency = Math.Max(units * ask.Value, units * bid.Value) * commissionRate * quoteToAccount.Value;
                break;
            }
            case ProtoOACommissionType.QuoteCcyPerLot:
            {
                if (string.IsNullOrWhiteSpace(normalizedQuoteCurrency))
                {
                    return (null, "Instrument commission input is required for given commission type");
                }

                decimal? quoteToAccount = ResolveCommissionConversionRate(normalizedQuoteCurrency, normalizedAccountCurrency, normalizedValuationCurrency, accountToUsd);
                if (!quoteToAccount.HasValue)
                {
                    return (null, "Unable to get cached price to convert commission fee to account currency");
                }

                commissionPerSideAccountCurrency = lots * commissionRate * quoteToAccount.Value;
                break;
            }
            default:
                return (null, $"Unsupported symbol commission type {symbol.CommissionType}.");
        }

        // With no positive minimum, the computed amount is returned as is.
        if (!symbol.HasPreciseMinCommission || symbol.PreciseMinCommission <= 0L)
        {
            return (commissionPerSideAccountCurrency, null);
        }

        if (!symbol.HasMinCommissionType)
        {
            return (null, "Unsupported minimum commission type");
        }

        // A QuoteCurrency minimum is denominated in the instrument's quote currency, and any other
        // minimum type uses the symbol's own asset field.
        string? normalizedMinCommissionAsset = symbol.MinCommissionType == ProtoOAMinCommissionType.QuoteCurrency
            ? normalizedQuoteCurrency
            : symbol.MinCommissionAsset?.Trim().ToUpperInvariant();

        if (string.IsNullOrWhiteSpace(normalizedMinCommissionAsset))
        {
            return (null, "Missing minCommissionAsset for minimum commission");
        }

        decimal? minCommissionToAccount = ResolveCommissionConversionRate(normalizedMinCommissionAsset, normalizedAccountCurrency, normalizedValuationCurrency, accountToUsd);
        if (!minCommissionToAccount.HasValue)
        {
            return (null, "Unable to convert minimum commission asset " + normalizedMinCommissionAsset + " to account currency");
        }

        // Minimums use the same hundred-million scaling. A raw 50_000_000 at rate 1 gives 0.5, so
        // a computed 0.33 is raised to 0.5.
        decimal minCommission = symbol.PreciseMinCommission / 100_000_000m * minCommissionToAccount.Value;
        return (Math.Max(commissionPerSideAccountCurrency, minCommission), null);
    }

    /// <summary>
    /// Each missing input sets unavailableReason and returns null, in this order: balance,
    /// reconcile snapshot, per-position margin data, then unrealized PnL.
    /// </summary>
    private decimal? GetAvailableFunds(LiveSessionEntry session, out string? unavailableReason)
    {
        unavailableReason = null;
        decimal? cashBalance = session.BrokerAccountBalance;
        if (!cashBalance.HasValue)
        {
            unavailableReason = "cTrader account balance is not available yet.";
            return null;
        }

        if (!TryGetReconcileTarget(session, out ProtoOAReconcileRes reconcile, out _))
        {
            unavailableReason = "Broker position snapshot is not available yet.";
            return null;
        }

        // These are the same checks ComputeEquity enforces by throwing, so an incomplete snapshot
        // yields a reason here instead of an exception.
        foreach (var position in reconcile.Position)
        {
            if (!position.HasUsedMargin || !position.HasMoneyDigits)
            {
                unavailableReason = "Broker position margin data is not available yet.";
                return null;
            }
        }

        var positions = GetSessionLivePositions(session).ToList();
        // A single position without unrealized PnL withholds the whole figure, because a partial
        // sum would misstate funds.
        if (positions.Any(position => position.UnrealizedPnl is null))
        {
            unavailableReason = "Unrealized PnL is not available for every open position.";
            return null;
        }

        var unrealizedNetPnl = positions.Sum(position => position.UnrealizedPnl ?? 0m);
        return ComputeEquity(session.BrokerAccountBalance.Value, unrealizedNetPnl, reconcile.Position);
    }

    /// <summary>
    /// Throws InvalidDataException if any position lacks used margin or money digits. Swap,
    /// commission and mirroring commission count as zero when absent.
    /// </summary>
    internal static decimal ComputeEquity(
        decimal cashBalance,
        decimal unrealizedNetPnl,
        IEnumerable<ProtoOAPosition> positions)
    {
        decimal usedMargin = 0m;
        decimal realizedAndOpeningPnl = 0m;
        foreach (var position in positions)
        {
            if (!position.HasUsedMargin || !position.HasMoneyDigits)
            {
                throw new InvalidDataException("Broker-backed account equity requires used margin and money digits on every position.");
            }

            // The checked cast throws OverflowException instead of wrapping if MoneyDigits does
            // not fit in an int. The scale from GetMoneyDigitsScale converts each raw money field
            // to a decimal amount.
            var divisor = GetMoneyDigitsScale(checked((int)position.MoneyDigits));
            usedMargin += position.UsedMargin * divisor;

            realizedAndOpeningPnl += position.HasSwap ? position.Swap * divisor : 0;
            realizedAndOpeningPnl += position.HasCommission ? position.Commission * divisor : 0;
            realizedAndOpeningPnl += position.HasMirroringCommission ? position.MirroringCommission * divisor : 0;
        }

        // For example, a cash balance of 1000, unrealized PnL of 50, swap -2, commission -3 and
        // used margin 200 give 1000 + 50 - 5 - 200 = 845.
        return cashBalance + unrealizedNetPnl + realizedAndOpeningPnl - usedMargin;
    }

    /// <summary>
    /// The market-hours mode parsed from each request's Parameters is compared first. The remaining
    /// fields are compared as JSON trees, so any serialized property that differs causes a throw.
    /// </summary>
    private static void CompareSessionStartRequests(LiveSessionStartRequest request, LiveSessionStartRequest sessionRequest)
    {
        if (ChartMarketHours.ParseMode(request.Parameters) != ChartMarketHours.ParseMode(sessionRequest.Parameters))
        {
            throw new InvalidOperationException("Parameters are not that different from UI to backend.");
        }

        var options = WelvoroJsonOptions.Create(writeIndented: true);
        JsonObject requestNode = JsonSerializer.SerializeToNode(request, options)?.AsObject()
                                 ?? throw new InvalidDataException("Session parameters serialized to null.");
        JsonObject sessionNode = JsonSerializer.SerializeToNode(sessionRequest, options)?.AsObject()
                                 ?? throw new InvalidDataException("Session parameters serialized to null.");

        // These names must match the casing produced by WelvoroJsonOptions. Otherwise they stay
        // in both trees and the requests never compare equal.
        requestNode.Remove("requestId");
        sessionNode.Remove("requestId");
        requestNode.Remove("requestedAt");
        sessionNode.Remove("requestedAt");

        // The session-filter keys are removed from the top level of each tree, because the mode
        // they carry was already compared by the ParseMode check above.
        foreach (var key in new[] { ChartMarketHours.SessionFilterEnabledParameterName, ChartMarketHours.SessionFilterModeParameterName })
        {
            requestNode.Remove(key);
            sessionNode.Remove(key);
        }

        // JsonNode.DeepEquals compares the trees structurally, so the order of properties in
        // either object does not matter.
        if (!JsonNode.DeepEquals(requestNode, sessionNode))
        {
            throw new InvalidOperationException("Failed to serialize session parameters to JSON.");
        }
    }
}
