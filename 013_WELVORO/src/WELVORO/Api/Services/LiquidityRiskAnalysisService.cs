/*
 * Checks liquidity-risk research requests before analysis and decides which factor-risk holdings
 * are count-limited. ValidateResearchRequest runs request-level checks, then shared date and
 * settings checks, then per-asset checks, and throws ArgumentException at the first failure.
 * IsCountLimited answers true for crypto or FX holdings, for holdings with a canonical factor-risk
 * historical source, or for holdings whose account key parses to the Interactive Brokers
 * namespace. The class also holds two data services, a liquidity-risk engine and a semaphore.
 */
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Risk;

namespace WELVORO.Api.Services;

/// <summary>
/// Read-only liquidity risk research analysis. Callers supply current holdings and
/// asset-level liquidity inputs; this service resolves liquidity-resilience factor
/// proxies and runs the WELVORO.Core liquidity-risk engine.
/// </summary>
public sealed partial class LiquidityRiskAnalysisService
{
    private LiquidityRiskDataService _liquidityDataService;
    private FactorRiskHoldingsDataService _holdingsDataService;
    private LiquidityRiskEngine _engine = new();
    /// <summary>
    /// Initial and maximum count of one lets only one holder through the gate at a time.
    /// </summary>
    private readonly SemaphoreSlim _initializationGate = new(1, 1);
    internal static void ValidateResearchRequest(LiquidityRiskResearchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Date and lookback are checked before settings, so a bad date is reported ahead of any
        // other error.
        LiquidityRiskDataService.ValidateRequestDate(request.AsOfUtc, request.LookbackSessions);
        ValidateSettings(request.Settings);
        if (string.IsNullOrWhiteSpace(request.ReportingCurrency))
        {
            throw new ArgumentException("Reporting currency must be an ISO-style alphabetic code.");
        }

        // Null and blank values were already rejected, so Length is safe here; "USD" passes, while
        // "US" or "US1" throw.
        if (request.ReportingCurrency.Length is < 3 or > 10 || !request.ReportingCurrency.All(char.IsAsciiLetter))
        {
            throw new ArgumentException("Reporting currency must be an ISO-style alphabetic code.");
        }

        // Zero, negative values and anything above 10^18 all throw with the same message.
        if (request.PortfolioValue is <= 0 or > 1_000_000_000_000_000_000m)
        {
            throw new ArgumentException("Portfolio value must be greater than zero.");
        }

        if (request.Assets is null)
        {
            throw new ArgumentException("At least one liquidity-risk asset is required.");
        }

        var assetCount = request.Assets.Count;
        if (assetCount < 1)
        {
            throw new ArgumentException("At least one liquidity-risk asset is required.");
        }

        if (assetCount > 128)
        {
            throw new ArgumentException("At most 128 liquidity-risk assets are supported per request.");
        }

        // Rejects numeric values cast to the enum that have no named member.
        if (request.Assets.Any(static asset => !Enum.IsDefined(asset.LiquidityClass)))
        {
            throw new ArgumentException("A liquidity-risk asset contains an unsupported liquidity class.");
        }

        // Keys compare ordinally, so "abc" and "ABC" count as distinct; any duplicate makes the
        // distinct count smaller than Count.
        if (request.Assets.Select(static asset => asset.AssetKey).Distinct(StringComparer.Ordinal).Count() != request.Assets.Count)
        {
            throw new ArgumentException("Liquidity-risk asset keys must be unique.");
        }

        foreach (var asset in request.Assets)
        {
            // NaN and infinities throw; negative weights pass if their magnitude is at most one
            // million.
            if (!double.IsFinite(asset.Weight) || Math.Abs(asset.Weight) > 1_000_000)
            {
                throw new ArgumentException("Asset weight is outside the supported finite range.");
            }

            if (asset.Quantity is not null && Math.Abs(asset.Quantity.Value) > 1_000_000_000_000_000m)
            {
                throw new ArgumentException("Asset quantity is outside the supported magnitude range.");
            }

            // Case-insensitive, so "usd" matches a reporting currency of "USD".
            if (!string.Equals(asset.Source.QuoteCurrency, request.ReportingCurrency, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Asset quote currency must match the reporting currency.");
            }

            // A missing multiplier is allowed; a present one must lie in (0, 10^12].
            if (asset.ContractMultiplier is not null &&
                (asset.ContractMultiplier <= 0 || asset.ContractMultiplier > 1_000_000_000_000m))
            {
                throw new ArgumentException("Contract multiplier is outside the supported positive range.");
            }

            // The range is checked only when a spread is supplied; 10,000 bps is the full price.
            if (asset.FullSpreadBps is { } fullSpreadBps &&
                (!double.IsFinite(fullSpreadBps) || fullSpreadBps < 0 || fullSpreadBps > 10_000))
            {
                throw new ArgumentException("Full spread is outside the supported bps range.");
            }

            // For FX and crypto the multiplier may be absent or exactly one; 100 throws.
            if ((string.Equals(asset.Source.AssetClass, DefaultAssetProviders.AssetClassFx, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(asset.Source.AssetClass, DefaultAssetProviders.AssetClassCrypto, StringComparison.OrdinalIgnoreCase))
                && asset.ContractMultiplier is not null
                && asset.ContractMultiplier != 1m)
            {
                throw new ArgumentException("This asset class requires a contract multiplier of one.");
            }

            // All four must hold to throw: a quantity is given, the asset is FX, the feed
            // normalizes to cTrader, and the as-of date is not today's UTC date.
            if (asset.Quantity is not null
                && string.Equals(asset.Source.AssetClass, DefaultAssetProviders.AssetClassFx, StringComparison.OrdinalIgnoreCase)
                && TradingVenueIds.Normalize(asset.Source.DataFeedId) == TradingVenueIds.CTrader
                && request.AsOfUtc.Date != DateTime.UtcNow.Date)
            {
                throw new ArgumentException("Broker quantities from this feed are only supported for the current UTC date.");
            }
        }
    }

    private static bool IsCountLimited(FactorRiskHoldingData holding)
    {
        var assetClass = holding.AssetClass;
        // This uses case-sensitive equality, unlike the case-insensitive checks in
        // ValidateResearchRequest.
        if (assetClass == DefaultAssetProviders.AssetClassCrypto || assetClass == DefaultAssetProviders.AssetClassFx)
        {
            return true;
        }

        if (holding.HistoricalSource is not null
            && LiquidityRiskDataService.IsCanonicalFactorRiskHistoricalSource(holding.HistoricalSource))
        {
            return true;
        }

        // Reached only for non-crypto, non-FX holdings without a canonical source; a blank asset
        // class returns false before the account key is parsed.
        if (string.IsNullOrWhiteSpace(holding.AssetClass))
        {
            return false;
        }

        // Only the parsed namespace is used, and a key that fails to parse gives false.
        return LiveAccountKey.TryParse(holding.AccountKey, out var namespaceKey, out _, out _)
            && namespaceKey == TradingVenueIds.InteractiveBrokers;
    }
}
