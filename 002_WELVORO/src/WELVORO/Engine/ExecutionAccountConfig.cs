using System;
using WELVORO.Core.Models;
using System.Linq;

namespace WELVORO.Engine;

/// <summary>
/// Reusable broker account identity, base currency, starting cash and accounting rules.
/// This model contains no positions, prices, margin state or simulated cash mutations.
/// </summary>
public sealed class ExecutionAccountConfig
{
    /// <summary>
    /// Validate checks Id first because every later error message embeds it.
    /// </summary>
    public required string Id { get; init; }
    public required string BrokerId { get; init; }
    public required string BrokerAccountId { get; init; }
    public required string AccountCurrency { get; init; }
    public required decimal StartingCash { get; init; }
    public required PositionAccountingMode AccountingMode { get; init; }
    public required TotalMarginCalculationMode TotalMarginCalculationMode { get; init; }
    public required bool EnforceMargin { get; init; }
    public decimal? StopOutLevelPct { get; init; }
    public required MarginLiquidationPolicy MarginLiquidationPolicy { get; init; }
    public required bool EnableSwaps { get; init; }
    public string? SwapRatesPath { get; init; }

    /// <summary>
    /// Valuation settings for percentage financing rates; only allowed when swaps are enabled.
    /// </summary>
    public PercentageSwapValuation? PercentageSwapValuation { get; init; }

    internal void Validate()
    {
        ValidateRequired(Id, "Execution account profile requires an ID");
        ValidateRequired(BrokerAccountId, $"Execution account profile '{Id}' requires a broker account ID");
        // The currency rule depends on IsCryptoSpotAccount, so it follows
        // AllowsCryptoAssetCurrency and BrokerId.
        ValidateCurrency(AccountCurrency, $"Execution account profile '{Id}' requires an account currency", IsCryptoSpotAccount);
        // The broker ID must already be in the form TryNormalize produces; an ID it can normalize
        // but that differs from its output is still rejected.
        if (!WELVORO.Core.LiveBroker.TradingVenueIds.TryNormalize(BrokerId, out var normalizedBrokerId) ||
            !string.Equals(BrokerId, normalizedBrokerId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Execution account profile '{Id}' requires a canonical lower-case broker ID, got '{BrokerId}'.");
        }
        // Zero starting cash is rejected as well as negative amounts.
        if (StartingCash <= 0)
        {
            throw new InvalidOperationException($"Execution account profile '{Id}' requires strictly positive starting cash.");
        }
        // Rejects values cast into the enum that match no declared member.
        if (!Enum.IsDefined(AccountingMode))
        {
            throw new InvalidOperationException($"Execution account profile '{Id}' has unsupported accounting mode '{AccountingMode}'.");
        }
        if (!Enum.IsDefined(TotalMarginCalculationMode))
        {
            throw new InvalidOperationException($"Execution account profile '{Id}' has unsupported total margin calculation mode '{TotalMarginCalculationMode}'.");
        }
        if (StopOutLevelPct.HasValue && StopOutLevelPct.Value <= 0)
        {
            throw new InvalidOperationException($"Execution account profile '{Id}' must define a strictly positive stop-out level.");
        }
        // A stop-out level is required exactly when a liquidation policy other than None is
        // set; None with no level passes, None with a level fails.
        if (StopOutLevelPct.HasValue != (MarginLiquidationPolicy != MarginLiquidationPolicy.None))
        {
            throw new InvalidOperationException($"Execution account profile '{Id}' must configure a stop-out level if and only if forced liquidation is enabled.");
        }
        // The unsigned cast turns negative values into large ones, so one comparison rejects those
        // and anything above SmartStopOutLargestMargin; this relies on it being the highest supported
        // member.
        if ((uint)MarginLiquidationPolicy > (uint)MarginLiquidationPolicy.SmartStopOutLargestMargin)
        {
            throw new InvalidOperationException($"Execution account profile '{Id}' has an unsupported stop-out policy '{MarginLiquidationPolicy}'.");
        }
        if (EnableSwaps)
        {
            if (string.IsNullOrWhiteSpace(SwapRatesPath))
            {
                throw new InvalidOperationException($"Execution account profile '{Id}' requires a swap rates path when swaps are enabled.");
            }
            if (!System.IO.Path.IsPathFullyQualified(SwapRatesPath))
            {
                throw new InvalidOperationException($"Execution account profile '{Id}' requires an explicit expert-supplied swap rates path.");
            }
        }
        else if (SwapRatesPath is not null)
        {
            throw new InvalidOperationException($"Execution account profile '{Id}' must not configure a swap rates path when swaps are disabled.");
        }
        // The valuation's own checks run before the swaps-enabled check, so its errors surface
        // first.
        PercentageSwapValuation?.Validate();
        if (PercentageSwapValuation is not null && !EnableSwaps)
        {
            throw new InvalidOperationException($"Execution account profile '{Id}' must not configure a percentage swap valuation when swaps are disabled.");
        }
    }

    private static void ValidateRequired(string value, string message)
    {
        // Both whitespace-only values and values with surrounding whitespace, such as " abc", fail
        // with the same message.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException(message + " that is non-empty and trimmed of surrounding whitespace.");
        }
        if (!string.Equals(value, value.Trim(), StringComparison.Ordinal))
        {
            throw new InvalidOperationException(message + " that is non-empty and trimmed of surrounding whitespace.");
        }
    }

    /// <summary>
    /// Allows the account currency to be a crypto asset currency on a crypto spot venue.
    /// </summary>
    public bool AllowsCryptoAssetCurrency { get; init; }

    /// <summary>
    /// <c>true</c> for a simulated backtest account, <c>false</c> for a real tradable account.
    /// </summary>
    public bool IsSimulatedAccount { get; init; }

    /// <summary>
    /// An account that allows crypto asset currencies and trades at a crypto spot venue.
    /// </summary>
    internal bool IsCryptoSpotAccount
    {
        get
        {
            var brokerId = BrokerId;
            // The flag alone is not enough; the broker ID must also match one of these two IDs
            // exactly.
            return AllowsCryptoAssetCurrency &&
                (brokerId == WELVORO.Core.ExecutionAccountProfileValidator.MEXCBrokerId ||
                 brokerId == WELVORO.Core.ExecutionAccountProfileValidator.AlpacaBrokerId);
        }
    }

    private static void ValidateCurrency(string currency, string message, bool isCryptoSpotAccount)
    {
        if (isCryptoSpotAccount)
        {
            // Crypto spot accounts accept asset currencies of uppercase letters and digits.
            if (currency is null || currency.Length is < 2 or > 12 ||
                currency.Any(c => c is not (>= 'A' and <= 'Z' or >= '0' and <= '9')))
            {
                throw new InvalidOperationException(message + " of two to twelve uppercase ASCII letters and digits.");
            }
            return;
        }

        // Outside crypto spot accounts, only three uppercase letters such as "USD" pass.
        if (currency is null || currency.Length != 3 || currency.Any(c => c is < 'A' or > 'Z'))
        {
            throw new InvalidOperationException(message + " of three uppercase ASCII letters.");
        }
    }
}
