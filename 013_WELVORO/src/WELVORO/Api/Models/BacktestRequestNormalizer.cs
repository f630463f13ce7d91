using WELVORO.Core.Models;

namespace WELVORO.Api.Models;

/// <summary>
/// Checks a backtest request before it runs and fills what it leaves to defaults; builds the
/// engine symbol of each instrument, scoped to its execution account and data feed.
/// </summary>
public static partial class BacktestRequestNormalizer
{
    /// <summary>
    /// Every problem is reported, one a line, in one ArgumentException: no instruments, a start
    /// not before the end, no or repeated execution accounts, an instrument without a symbol or id,
    /// a repeated instrument id, or an instrument on an account the request does not hold. The
    /// primary instrument defaults to the first, the reporting currency to the first account's.
    /// </summary>
    public static BacktestRequest ValidateAndNormalize(BacktestRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var errors = new List<string>();
        var accounts = request.ExecutionAccounts ?? [];
        if (request.Instruments.Count == 0)
            errors.Add("A backtest needs at least one instrument.");
        if (request.StartDate >= request.EndDate)
            errors.Add("The backtest start must be before its end.");
        if (accounts.Count == 0)
            errors.Add("A backtest needs at least one execution account.");
        foreach (var repeated in accounts.GroupBy(account => account.Id, StringComparer.Ordinal).Where(group => group.Count() > 1))
            errors.Add($"Execution account '{repeated.Key}' is given more than once.");
        var accountIds = accounts.Select(account => account.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var instrument in request.Instruments)
        {
            if (string.IsNullOrWhiteSpace(instrument.Id))
                errors.Add("An instrument has no id.");
            if (string.IsNullOrWhiteSpace(instrument.Symbol))
                errors.Add($"Instrument '{instrument.Id}' has no symbol.");
            if (!accountIds.Contains(instrument.ExecutionAccountId))
                errors.Add($"Instrument '{instrument.Id}' trades on execution account '{instrument.ExecutionAccountId}', which the request does not hold.");
        }

        foreach (var repeated in request.Instruments.GroupBy(instrument => instrument.Id, StringComparer.Ordinal).Where(group => group.Count() > 1))
            errors.Add($"Instrument id '{repeated.Key}' is given more than once.");
        if (request.PrimaryInstrumentId is { } primary && request.Instruments.All(instrument => instrument.Id != primary))
            errors.Add($"Primary instrument '{primary}' is not one of the request's instruments.");
        if (errors.Count > 0)
            throw new ArgumentException(string.Join(Environment.NewLine, errors));

        return request with
        {
            PrimaryInstrumentId = request.PrimaryInstrumentId ?? request.Instruments[0].Id,
            PortfolioReportingCurrency = string.IsNullOrWhiteSpace(request.PortfolioReportingCurrency)
                ? accounts[0].AccountCurrency
                : request.PortfolioReportingCurrency
        };
    }

    /// <summary>
    /// The engine symbol: the ticker on the market its data feed names (Custom for other feeds),
    /// identified by the instrument, its execution account and broker, and its data feed.
    /// </summary>
    public static Symbol CreateEngineSymbol(
        BacktestInstrumentRequest instrument,
        IReadOnlyDictionary<string, BacktestExecutionAccountRequest> executionAccounts)
    {
        var account = executionAccounts[instrument.ExecutionAccountId];
        var assetClass = Enum.TryParse<AssetClass>(instrument.AssetClass, true, out var parsedClass) ? parsedClass : AssetClass.Equity;
        var market = Enum.TryParse<Market>(instrument.DataFeedId, true, out var parsedMarket) ? parsedMarket : Market.Custom;
        var identity = EngineInstrumentIdentity.Create(
            instrument.Id,
            account.Id,
            account.BrokerId,
            account.BrokerAccountId,
            instrument.DataFeedId ?? string.Empty,
            instrument.DataFeedAccountId ?? string.Empty);
        return new Symbol(instrument.Symbol!, assetClass, market, identity);
    }

    /// <summary>Each instrument under its engine symbol, as the engine's orders and trades name it.</summary>
    public static IReadOnlyDictionary<Symbol, BacktestInstrumentRequest> BuildEngineInstrumentMap(
        IReadOnlyList<BacktestInstrumentRequest> instruments,
        IReadOnlyList<BacktestExecutionAccountRequest> executionAccounts)
    {
        var accounts = executionAccounts.ToDictionary(account => account.Id, StringComparer.Ordinal);
        return instruments.ToDictionary(instrument => CreateEngineSymbol(instrument, accounts));
    }

    /// <summary>
    /// The fill style each instrument runs with: its own, else the request's table for its asset
    /// class (the built-in table when the request has none).
    /// </summary>
    public static List<InstrumentFillStylePreview> BuildFillStylePreviews(BacktestRequest request)
    {
        var table = request.FillStyleDefaults ?? new Dictionary<string, string>(FillStyleDefaults.BuiltInTable);
        return request.Instruments.Select(instrument =>
        {
            var assetClass = Enum.TryParse<AssetClass>(instrument.AssetClass, true, out var parsed) ? parsed : AssetClass.Equity;
            return new InstrumentFillStylePreview
            {
                InstrumentId = instrument.Id,
                FillStyle = instrument.FillStyle ?? FillStyleDefaults.Resolve(table, assetClass).ToString(),
                FillStyleSource = instrument.FillStyle is null
                    ? (request.FillStyleDefaults is null ? nameof(FillStyleSource.Default) : nameof(FillStyleSource.Request))
                    : instrument.FillStyleSource ?? nameof(FillStyleSource.Request)
            };
        }).ToList();
    }

    /// <summary>The request's primary instrument: the one PrimaryInstrumentId names, else the first.</summary>
    public static BacktestInstrumentRequest GetPrimaryInstrument(BacktestRequest request) =>
        request.Instruments.FirstOrDefault(instrument => instrument.Id == request.PrimaryInstrumentId) ?? request.Instruments[0];
}
