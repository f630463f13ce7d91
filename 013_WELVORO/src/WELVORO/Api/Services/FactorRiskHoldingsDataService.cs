/*
 * Loads factor-risk holdings data for a request by normalizing and checking its currency
 * conversions, loading their FX series through the factor-risk data service, running each series
 * through ApplyConversionDirection with that conversion's invert flag, and passing the adjusted
 * data to the live trading service. The static helpers price holdings in another currency: they
 * look up a recent FX close directly or by inverse, compound portfolio returns with FX returns
 * over the same span, compute a signed native fund value, and check a history override against its
 * parent proxy. Account options come from the live trading service plus, when a catalog service is
 * present, its cTrader accounts.
 */
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Risk;
using WELVORO.Data.Loading;

namespace WELVORO.Api.Services;

public sealed partial class FactorRiskHoldingsDataService
{
    private readonly LiveTradingService _liveTradingService;
    private readonly FactorRiskDataService _factorRiskDataService;
    /// <summary>
    /// Optional; when null, account options come only from the live trading service.
    /// </summary>
    private readonly LiveBrokerAccountCatalogService? _brokerAccountCatalogService;

    public async Task<FactorRiskHoldingsDataResult> LoadAsync(FactorRiskHoldingsRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Model is null || request.CurrencyConversions is null || request.CurrencyConversions.Count > 32)
        {
            throw new ArgumentException("Factor risk holdings request requires a model and at most 32 currency conversions.");
        }

        var conversions = request.CurrencyConversions.Select(NormalizeConversion).ToArray();
        // Uniqueness is checked on tickers built from the normalized codes, so inputs differing
        // only in case or spacing count as duplicates.
        if (conversions.Select(conversion => BuildConversionTicker(conversion.FromCurrency, conversion.ToCurrency)).Distinct(StringComparer.Ordinal).Count() != conversions.Length)
        {
            throw new ArgumentException("Factor risk currency conversions must be unique.");
        }

        // With no conversions the series load is skipped and an empty result is used instead.
        var conversionData = conversions.Length != 0
            ? await _factorRiskDataService.LoadSeriesAsync(request.Model, conversions.Select(conversion => conversion.Source), cancellationToken).ConfigureAwait(false)
            : new FactorRiskDataResult();
        // Keys are the Source ids that NormalizeConversion rewrote to the conversion ticker; the
        // uniqueness check above keeps ToDictionary from failing on a repeated key.
        var invertByTicker = conversions.ToDictionary(conversion => conversion.Source.Id, conversion => conversion.Invert, StringComparer.Ordinal);
        // Record copy that replaces only Series and keeps every other field of the loaded result.
        var adjustedData = conversionData with
        {
            Series = conversionData.Series.Select(series => ApplyConversionDirection(series, invertByTicker)).ToArray(),
        };

        return await _liveTradingService.LoadFactorRiskHoldingsAsync(request, adjustedData, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the rate and its close date, or both null when neither direction has a fresh close.
    /// The same currency gives a rate of one with no date. A close counts only if it lies 0 to 3
    /// days before the valuation date: valuing on day 10 accepts closes from days 7 to 10 and
    /// rejects day 6 or day 11.
    /// </summary>
    internal static (decimal? Rate, DateOnly? Date) LookupLastClose(
        IReadOnlyDictionary<string, FactorRiskDataSeries> seriesByTicker,
        string evaluationCurrency,
        string holdingCurrency,
        DateOnly valuationDate)
    {
        if (evaluationCurrency == holdingCurrency)
        {
            return (decimal.One, null);
        }

        // The evaluation-to-holding ticker is tried first, and its close is used as is.
        if (seriesByTicker.TryGetValue(BuildConversionTicker(evaluationCurrency, holdingCurrency), out var direct))
        {
            var directAge = valuationDate.DayNumber - direct.LastCloseDate.DayNumber;
            if (directAge >= 0 && directAge <= 3)
            {
                return (direct.LastClose, direct.LastCloseDate);
            }
        }

        // Fallback to the opposite pair, whose close is inverted, so a close of 1.25 yields a rate
        // of 0.8.
        if (seriesByTicker.TryGetValue(BuildConversionTicker(holdingCurrency, evaluationCurrency), out var inverse))
        {
            var inverseAge = valuationDate.DayNumber - inverse.LastCloseDate.DayNumber;
            if (inverseAge >= 0 && inverseAge <= 3)
            {
                return (decimal.One / inverse.LastClose, inverse.LastCloseDate);
            }
        }

        return (null, null);
    }

    /// <summary>
    /// Trims and upper-cases both codes, which must be three distinct ASCII letters, and rewrites
    /// the source id to the conversion ticker before normalizing it. The source must be forex, and
    /// its ticker with "=X" removed must match the pair: for EUR to USD, a non-inverted source must
    /// be EURUSD quoted in USD, while an inverted one must be USDEUR quoted in EUR.
    /// </summary>
    internal static FactorRiskCurrencyConversion NormalizeConversion(FactorRiskCurrencyConversion conversion)
    {
        ArgumentNullException.ThrowIfNull(conversion);
        ArgumentNullException.ThrowIfNull(conversion.Source);

        var fromCurrency = conversion.FromCurrency?.Trim().ToUpperInvariant() ?? string.Empty;
        var toCurrency = conversion.ToCurrency?.Trim().ToUpperInvariant() ?? string.Empty;
        if (fromCurrency.Length != 3 || toCurrency.Length != 3 || !fromCurrency.All(char.IsAsciiLetter) || !toCurrency.All(char.IsAsciiLetter)
            || fromCurrency == toCurrency)
        {
            throw new ArgumentException("Factor risk conversion currencies must be two different three-letter ISO currency codes.");
        }

        var source = FactorRiskDataService.NormalizeCustomProxy(conversion.Source with { Id = BuildConversionTicker(fromCurrency, toCurrency) }, requireId: false);
        var sourceTicker = FactorRiskDataService.ResolveSymbol(source).Ticker.Replace("=X", string.Empty, StringComparison.Ordinal);
        if (source.AssetClass != FactorRiskAssetClasses.Forex
            || source.QuoteCurrency != (conversion.Invert ? fromCurrency : toCurrency)
            || !string.Equals(sourceTicker, conversion.Invert ? toCurrency + fromCurrency : fromCurrency + toCurrency, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Factor risk conversion source must quote forex from the evaluation currency to the holding currency.");
        }

        return conversion with
        {
            FromCurrency = fromCurrency,
            ToCurrency = toCurrency,
            Source = source,
        };
    }

    /// <summary>
    /// For each portfolio return spanning PreviousDate to Date, walks backward through FX returns
    /// keyed by their end date and multiplies their growth factors until PreviousDate is reached.
    /// Example: a 2% return from Monday to Wednesday, with FX returns of 1% (Monday to Tuesday) and
    /// -0.5% (Tuesday to Wednesday), gives a weight of 1.00495 and a result of 1.02 × 1.00495 − 1 ≈
    /// 2.505%.
    /// </summary>
    internal static IReadOnlyList<FactorRiskObservation> ChainReturns(
        IReadOnlyList<FactorRiskObservation> returns,
        IReadOnlyList<FactorRiskObservation> conversionReturns)
    {
        // ToDictionary throws if two FX rows share a date.
        var conversionsByDate = conversionReturns.ToDictionary(row => row.Date);
        var results = new List<FactorRiskObservation>();
        foreach (var item in returns)
        {
            if (item.PreviousDate is null)
            {
                throw new FactorRiskException("Invalid FX implementation lag", "FX implementation lag is negative.");
            }

            var previousDate = item.PreviousDate.Value;
            double weight = 1;
            var date = item.Date;
            while (date > previousDate)
            {
                // The walk stops at a missing FX date, an FX row without a previous date, one that
                // does not move backward, or one that would step past the portfolio's previous
                // date.
                if (!conversionsByDate.TryGetValue(date, out var conversion)
                    || conversion.PreviousDate is not { } conversionPreviousDate
                    || conversionPreviousDate >= date
                    || conversionPreviousDate < previousDate)
                {
                    break;
                }

                weight *= 1d + conversion.Return;
                date = conversionPreviousDate;
            }

            // Portfolio rows whose span the FX rows do not cover exactly are dropped, not partly
            // converted.
            if (date != previousDate)
            {
                continue;
            }

            results.Add(new FactorRiskObservation(item.Date, (1d + item.Return) * weight - 1d, item.PreviousDate));
        }
        // Also reached when the portfolio input is empty.
        if (results.Count == 0)
        {
            throw new FactorRiskException("Missing FX returns", "No FX return dates matched the portfolio returns.");
        }
        return results;
    }

    /// <summary>
    /// Market value, mark price and cross rate must all be positive; the value mode supplies the
    /// sign. Example: if ConvertTransportToNative yields 10, with a multiplier of 1, price 2.5 and
    /// rate 1.1, the short mode returns −27.5.
    /// </summary>
    internal static decimal ComputeNativeValue(string valueMode, long marketValue, LiveBrokerQuantityContract contract, decimal quoteCcMarkPriceQuantity, decimal quoteCrossRate)
    {
        if (quoteCcMarkPriceQuantity <= 0 || marketValue <= 0 || quoteCrossRate <= 0)
        {
            throw new InvalidDataException("Fund market value must be positive.");
        }
        decimal sign = valueMode == ExposureValueModes.SignedNetAssetValue ? decimal.One
            : valueMode == ExposureValueModes.SignedShortNetAssetValue ? decimal.MinusOne
            : throw new InvalidDataException("Fund trade value_mode is unsupported.");
        contract.EnsureValid("Fund trade position");
        return sign * (contract.ConvertTransportToNative(marketValue) * contract.ContractMultiplier * quoteCcMarkPriceQuantity * quoteCrossRate);
    }

    /// <summary>
    /// The override source is normalized as a liquidity provider only when a data feed is required
    /// and the parent is a liquidity candidate; otherwise it is normalized as a custom proxy. The
    /// ticker, asset class and quote currency must match the parent, ignoring case.
    /// </summary>
    internal static FactorRiskProxyDefinition ResolveProxy(
        FactorRiskProxyDefinition parentProxy,
        FactorRiskHoldingHistoryOverride historyOverride,
        bool requireDataFeed = false)
    {
        var isLiquidityProxy = requireDataFeed && LiquidityRiskDataService.GetLiquidityCandidate(parentProxy);
        var resolvedProxy = isLiquidityProxy
            ? LiquidityRiskDataService.NormalizeLiquidityProvider(historyOverride.Source)
            : FactorRiskDataService.NormalizeCustomProxy(historyOverride.Source, requireId: false);
        if (!string.Equals(FactorRiskDataService.ResolveSymbol(parentProxy).Ticker, FactorRiskDataService.ResolveSymbol(resolvedProxy).Ticker, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(parentProxy.AssetClass, resolvedProxy.AssetClass, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(parentProxy.QuoteCurrency, resolvedProxy.QuoteCurrency, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Factor risk history override must use the same exposure ticker, asset class and quote currency.");
        }
        // A crypto parent is exempt, so its override may switch data feeds.
        if (!string.Equals(parentProxy.DataFeedId, resolvedProxy.DataFeedId, StringComparison.Ordinal)
            && !string.Equals(parentProxy.AssetClass, FactorRiskAssetClasses.Crypto, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Factor risk history override must use the same data feed.");
        }
        // The stricter checks apply only when the caller requires a data feed.
        if (requireDataFeed)
        {
            if (parentProxy.DataFeedId == LiveTradingBrokers.CTrader
                && (resolvedProxy.DataFeedId != parentProxy.DataFeedId || resolvedProxy.DataFeedAccountId != parentProxy.DataFeedAccountId))
            {
                throw new InvalidDataException("Factor risk history override for broker-backed holdings must use the same data feed and account.");
            }
            if (parentProxy.DataFeedId == FactorRiskDataService.BinanceFeedId
                && CryptoDataPaths.GetBinanceProvider(parentProxy.DataFeedAccountId) != CryptoDataPaths.GetBinanceProvider(resolvedProxy.DataFeedAccountId))
            {
                throw new InvalidDataException("Factor risk history override must keep Binance-backed holdings on the same exchange family.");
            }
            // Equity overrides that are not liquidity proxies must yield the same data set name
            // when it is built without a date.
            if (!isLiquidityProxy
                && parentProxy.AssetClass == FactorRiskAssetClasses.Equity
                && LiquidityRiskDataService.BuildDataSetName(parentProxy, default(DateTime?)) != LiquidityRiskDataService.BuildDataSetName(resolvedProxy, default(DateTime?)))
            {
                throw new InvalidDataException("Factor risk history override for broker-backed holdings must use the same provider symbol.");
            }
        }

        // The resolved proxy keeps the parent's Id, Name and Group, so it stands in under the
        // parent's identity.
        return resolvedProxy with
        {
            Id = parentProxy.Id,
            Name = parentProxy.Name,
            Group = parentProxy.Group,
        };
    }

    /// <summary>
    /// The cancellation check runs before the synchronous account reads; catalog accounts with a
    /// blank key or name are skipped, and the rest are trimmed and tagged with the cTrader broker
    /// id before everything is normalized together.
    /// </summary>
    private async Task<IReadOnlyList<FactorRiskAccountData>> GetAccountOptionsAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var accounts = _liveTradingService.GetAccounts().ToList();
        accounts.AddRange(_liveTradingService.GetAdditionalAccounts());
        if (_brokerAccountCatalogService is not null)
        {
            var brokerAccounts = await _brokerAccountCatalogService.GetCTraderAccountsAsync(cancellationToken).ConfigureAwait(false);
            accounts.AddRange(brokerAccounts.Accounts
                .Where(account => !string.IsNullOrWhiteSpace(account.AccountKey) && !string.IsNullOrWhiteSpace(account.Name))
                .Select(account => new FactorRiskAccountData(account.AccountKey.Trim(), account.Name.Trim(), true, [], LiveTradingBrokers.CTrader)));
        }
        return FactorRiskHoldingsDataService.NormalizeAccountOptions(accounts);
    }
}
