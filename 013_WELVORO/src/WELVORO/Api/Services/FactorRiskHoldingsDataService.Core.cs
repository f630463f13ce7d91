using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Risk;

namespace WELVORO.Api.Services;

/// <summary>
/// The holdings service's constructor, the account list the factor-risk
/// routes offer, and the currency-pair helpers its conversion code calls.
/// </summary>
public sealed partial class FactorRiskHoldingsDataService
{
    public FactorRiskHoldingsDataService(
        LiveTradingService liveTradingService,
        FactorRiskDataService factorRiskDataService,
        LiveBrokerAccountCatalogService? brokerAccountCatalogService = null)
    {
        _liveTradingService = liveTradingService;
        _factorRiskDataService = factorRiskDataService;
        _brokerAccountCatalogService = brokerAccountCatalogService;
    }

    /// <summary>The accounts that can be analysed: live sessions', monitored and cTrader catalog accounts.</summary>
    public Task<IReadOnlyList<FactorRiskAccountData>> GetAccountsAsync(CancellationToken cancellationToken) =>
        GetAccountOptionsAsync(cancellationToken);

    /// <summary>The series id of a conversion from one currency to another, e.g. EURUSD=X.</summary>
    internal static string BuildConversionTicker(string fromCurrency, string toCurrency) =>
        fromCurrency + toCurrency + "=X";

    /// <summary>
    /// A series quoted the other way round is turned into the asked direction: its closes become
    /// reciprocals, so a return r becomes 1 / (1 + r) - 1.
    /// </summary>
    internal static FactorRiskDataSeries ApplyConversionDirection(FactorRiskDataSeries series, IReadOnlyDictionary<string, bool> invertByTicker)
    {
        if (!invertByTicker.TryGetValue(series.Id, out var invert) || !invert)
            return series;
        return series with
        {
            LastClose = decimal.One / series.LastClose,
            Returns = series.Returns
                .Select(observation => observation with { Return = 1d / (1d + observation.Return) - 1d })
                .ToArray(),
        };
    }

    /// <summary>One entry per account id (the first met), blank ids dropped, ordered by broker then id.</summary>
    internal static IReadOnlyList<FactorRiskAccountData> NormalizeAccountOptions(IEnumerable<FactorRiskAccountData> accounts) =>
        accounts
            .Where(account => !string.IsNullOrWhiteSpace(account.AccountId))
            .DistinctBy(account => account.AccountId.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderBy(account => account.Broker, StringComparer.Ordinal)
            .ThenBy(account => account.AccountId, StringComparer.Ordinal)
            .ToList();
}

/// <summary>How a fund trade's market value counts toward exposure: long or short net asset value.</summary>
public static class ExposureValueModes
{
    public const string SignedNetAssetValue = "signed_nav";
    public const string SignedShortNetAssetValue = "signed_short_nav";
}

/// <summary>The broker ids that factor-risk accounts are tagged with.</summary>
public static class LiveTradingBrokers
{
    public const string CTrader = TradingVenueIds.CTrader;
}
