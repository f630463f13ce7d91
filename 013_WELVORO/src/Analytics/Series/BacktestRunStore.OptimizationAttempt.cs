/*
 * Assembles a backtest session from an optimization request. Create resolves every requested
 * instrument, picks the single primary one, and binds the market data and market depth sources.
 * BuildEngineConfig then combines the session's instruments with one parameter set into an engine
 * configuration. VerifyProvenance re-checks a run manifest's pinned fingerprints against files
 * under the session's data folder. Create must run first, because the other methods read
 * Instruments and DataFolder, and only Create sets them. The same snapshot and trade-selection
 * dictionary instances are handed to the binding step and stored on the session.
 */
using System.Collections.Concurrent;
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Core;
using WELVORO.Core.Config;
using WELVORO.Core.Models;
using WELVORO.Engine;
using WELVORO.Engine.Portfolio;
using WELVORO.Massive;
using WELVORO.Api.Config;
using WELVORO.Api.Services;
using WELVORO.Data;
using WELVORO.Engine.Execution;
using App.Conversion;
using Backtesting;
using WalkForwardAudit;

namespace Analytics.Series;

internal sealed partial class BacktestSession
{
private int _runCount;
private IReadOnlyDictionary<Symbol, (Timeframe Timeframe, bool IsPrimary)>? _symbolResolutions;
private IReadOnlyList<BarDto>? _primaryBars;

public IReadOnlyList<InstrumentBinding> Instruments { get; private init; }
public InstrumentBinding PrimaryInstrument { get; private init; }
public IReadOnlyList<BacktestDataSet> MarketDataBindings { get; private init; }
public ConcurrentDictionary<string, WELVORO.Massive.MassiveCorporateActionsStore.PinnedSnapshot> MassiveSnapshots { get; private init; }
public ConcurrentDictionary<string, PinnedArchive> MassiveTradeSelections { get; private init; }
public string DataFolder { get; private init; }
public IReadOnlyDictionary<string, TerminalMarketDepthBindingSource> MarketDepthSources { get; private init; }

/// <summary>
/// A caller that already holds captured bindings can pass them in, and then the market data
/// bindings are not rebuilt. Market depth sources are rebuilt from the data folder on every call.
/// </summary>
public static BacktestSession Create(
OptimizationRequest request,
string dataFolder,
ConcurrentDictionary<string, WELVORO.Massive.MassiveCorporateActionsStore.PinnedSnapshot>? massiveSnapshots = null,
IReadOnlyList<BacktestDataSet>? capturedBindings = null,
ConcurrentDictionary<string, PinnedArchive>? massiveTradeSelections = null)
{
	// Accounts are keyed by id with ordinal comparison. ToDictionary throws on duplicate ids, so a
	// request with two accounts sharing an id fails here, before any instrument is built.
	var executionAccounts = request.ExecutionAccounts.ToDictionary(account => account.Id, StringComparer.Ordinal);
	var instruments = request.Instruments
		.Select(instrument => CreateInstrument(request, instrument, dataFolder, executionAccounts))
		.ToList();
	// Single throws unless exactly one instrument's SourceKey equals PrimaryInstrumentId, so a
	// missing or duplicated primary stops session creation.
	var primaryInstrument = instruments.Single(instrument => string.Equals(
		instrument.Request.SourceKey,
		request.PrimaryInstrumentId,
		StringComparison.Ordinal));
	// When no caches are supplied, empty ordinal-keyed dictionaries take their place, so the
	// session's cache properties are never null.
	massiveSnapshots ??= new ConcurrentDictionary<string, WELVORO.Massive.MassiveCorporateActionsStore.PinnedSnapshot>(StringComparer.Ordinal);
	massiveTradeSelections ??= new ConcurrentDictionary<string, PinnedArchive>(StringComparer.Ordinal);
	// The conversion warmup in the series key is the largest route warmup. Routes with 5 and 20
	// warmup days give 20, and with no routes DefaultIfEmpty supplies the element type's default.
	var marketDataBindings = capturedBindings ?? BacktestDataPaths.BuildMarketDataBindings(
		dataFolder,
		instruments.Select(instrument => new MarketDataRequest(instrument.Request, instrument.EngineSymbol)).ToList(),
		new ContinuousSeriesKey(
			request.StartDate,
			request.WarmupDays,
			request.EndDate,
			ContinuousRollPolicy.ResolveMode(request.ContinuousPriceMode),
			request.CurrencyConversionRoutes.Select(route => route.WarmupDays).DefaultIfEmpty().Max()),
		massiveSnapshots,
		enforceInitialDataCaptureCoverage: true,
		massiveTradeSelections);
	return new BacktestSession
	{
		Instruments = instruments,
		PrimaryInstrument = primaryInstrument,
		MarketDataBindings = marketDataBindings,
		MassiveSnapshots = massiveSnapshots,
		MassiveTradeSelections = massiveTradeSelections,
		DataFolder = dataFolder,
		MarketDepthSources = BacktestInstrumentResolver.BuildMarketDepthSources(
			dataFolder,
			instruments.Select(instrument => (instrument.Request, instrument.EngineSymbol)),
			request.StartDate,
			request.EndDate)
	};
}

/// <summary>
/// Of the run-specific values, only the price feed comes from the parameter set. Everything else
/// comes from the request, the scheduling arguments and the session's instruments.
/// </summary>
public WELVORO.Engine.BacktestConfig BuildEngineConfig(
OptimizationRequest request,
AlgorithmBase algorithm,
IReadOnlyDictionary<string, object> parameters,
TimeSpan swapTimeUtc,
Func<Symbol, DateTime, bool>? tradingHoursOpenFunction = null,
Func<Symbol, bool>? shouldEnforceTradingHours = null)
{
	// Enum.Parse is case-sensitive and throws for a name that matches no AlgorithmDispatchMode
	// member.
	var dispatchMode = Enum.Parse<AlgorithmDispatchMode>(request.AlgorithmDispatchMode);
	var fillStyleDefaults = FillStyleConverter.ResolveDefaults(
		request.FillStyleDefaults,
		Instruments.Select(instrument => (instrument.Request, instrument.EngineSymbol)));
	var executionAccounts = request.ExecutionAccounts.Select(account => new ExecutionAccountConfig(
		account.Id,
		account.Currency,
		account.ExecutionFeed,
		(decimal)account.LocalCurrencyToExecutionFeedRate,
		(decimal)account.Balance,
		metadata: ExecutionAccountMetadata.Normalize(account.Metadata),
		commissionSchedules: AccountCommissionScheduleFactory.Create(account.CommissionSchedule))).ToList();
	// The price feed is derived from the parameter values, so different parameter sets can yield
	// different price-pane settings.
	var priceFeed = PriceChartProjector.FromParameters(parameters).ToPriceFeed();

	// Equity curve points are stored and all of them are retained. FuturesAutoRoll merges the
	// request flag with the continuous-roll handling, while the platform default and the execution
	// times come from the current roll settings.
	return new WELVORO.Engine.BacktestConfig(dispatchMode)
	{
		TerminalPositionHandling = request.TerminalPositionHandling?.ToCore(),
		PrimaryInstrumentId = request.PrimaryInstrumentId,
		StartDate = request.StartDate,
		EndDate = request.EndDate,
		ExecutionAccounts = executionAccounts,
		MarginSchedules = request.MarginSchedules
			.Select(schedule => new MarginScheduleConfig(schedule.Id, schedule.PerUnitMargins))
			.ToList(),
		PortfolioReportingCurrency = request.PortfolioReportingCurrency,
		CurrencyConversionRoutes = request.CurrencyConversionRoutes
			.Select(route => new CurrencyConversionRouteConfig(
				route.RouteId,
				route.BaseCurrency,
				route.QuoteCurrency,
				route.OriginalCurrency,
				route.ReversedForRequiredDirection,
				route.ConversionFeed,
				route.ReferenceToConversionRate))
			.ToList(),
		SwapTimeUtc = swapTimeUtc,
		IndicatorHistoryDepth = request.IndicatorHistoryDepth,
		WarmupDays = request.WarmupDays,
		FuturesAutoRoll = ContinuousRollPolicy.ResolveAutoRoll(
			request.FuturesAutoRoll,
			request.ContinuousRollHandling),
		FuturesAutoRollPlatformDefault = FuturesRollSettingsFactory.Current.AutoRollDefault,
		FuturesAutoRollExecutionTimes = FuturesRollSettingsFactory.Current.ExecutionTimes,
		ContinuousPriceMode = ContinuousRollPolicy.ResolveMode(request.ContinuousPriceMode),
		MaxDrawdownStopPct = request.MaxDrawdownStopPct,
		MaxDrawdownFromStartPct = request.MaxDrawdownFromStartPct,
		StoreEquityCurvePoints = true,
		EquityCurveRetention = EquityCurveRetentionMode.RetainAllPoints,
		// Carry the chart-selected price-feed settings onto the backtest market
		// context so TelemetryContext.PlotLine/PlotBar can drive the price pane.
		PriceFeed = priceFeed,
		TradingHoursOpenFunction = tradingHoursOpenFunction,
		ShouldEnforceTradingHours = shouldEnforceTradingHours,
		Symbols = Instruments.Select(instrument => CreateSymbolConfig(instrument, fillStyleDefaults)).ToList()
	};
}

/// <summary>
/// Verifies pinned execution-account swap rates and captured market-schedule
/// content against the manifest's fingerprints. Missing entries fail closed.
/// </summary>
public void VerifyProvenance(BacktestRunManifest manifest)
{
	// Request accounts are looked up by id, and duplicate ids in the request throw here.
	var accountsById = manifest.Request.ExecutionAccounts.ToDictionary(
		account => account.Id,
		StringComparer.Ordinal);
	foreach (var effective in manifest.EffectiveExecutionAccounts)
	{
		// An effective account with no matching request account means the manifest and the request
		// disagree, so verification stops with InvalidDataException.
		if (!accountsById.TryGetValue(effective.Id, out var account))
			throw new InvalidDataException(
				$"Pinned execution account '{effective.Id}' is missing from the run request. The pinned data folder is corrupt.");

		// Accounts without a swap-rate fingerprint are skipped. Those with one must still match
		// their content at the freshly resolved swap-rates path.
		if (effective.SwapRatesFingerprint is not null)
		{
			var freshSwapRatesPath = PathValidator.ResolveFullPath(account.SwapRatesPath, account.Id);
			BacktestContentProvenance.EnsureUnchanged(effective.SwapRatesFingerprint, freshSwapRatesPath);
		}
	}

	// Instruments whose schedule path resolves to null drop out, and the rest are keyed by binding
	// label. Two instruments with the same label make ToDictionary throw.
	var pathsByInstrumentId = manifest.Request.Instruments
		.Select(instrument => (Instrument: instrument, Path: WELVORO.Core.LiveBroker.TradingVenueDataPaths.ResolveMarketSchedulePath(
			DataFolder,
			instrument.DataFeedId,
			instrument.DataFeedAccountId)))
		.Where(entry => entry.Path is not null)
		.ToDictionary(
			entry => entry.Instrument.MarketDataBindingLabel,
			entry => entry.Path,
			StringComparer.Ordinal);
	// Every recorded fingerprint must match an instrument that still has a schedule path. A label
	// with no entry fails closed instead of being skipped.
	foreach (var fingerprint in manifest.MarketScheduleFingerprints)
	{
		if (!pathsByInstrumentId.TryGetValue(fingerprint.SourceLabel, out var path))
			throw new InvalidDataException($"Manifest market schedule references unknown instrument '{fingerprint.SourceLabel}'.");
		BacktestContentProvenance.EnsureUnchanged(fingerprint, path);
	}
}

/// <summary>
/// Maps an instrument binding to its effective settings record. Both dictionaries start as null!
/// and must be assigned before CreateEffectiveInstrument is called, or the first SymbolConfigs
/// lookup throws NullReferenceException.
/// </summary>
private sealed class InstrumentSettingsBuilder
{
	public Dictionary<string, ExecutionAccountConfig> ExecutionAccountsById = null!;
	public Dictionary<Symbol, SymbolConfig> SymbolConfigs = null!;

	internal BacktestEffectiveInstrumentSettings CreateEffectiveInstrument(InstrumentBinding instrument)
	{
		// Leverage, pip size, minimum price variation, increment rules, tick rounding and extended
		// hours come from the resolved symbol config, and the rest comes straight from the
		// request. A symbol missing from SymbolConfigs throws KeyNotFoundException.
		// PriceIncrementRules is copied into a new list.
		return new BacktestEffectiveInstrumentSettings
		{
			InstrumentId = instrument.Request.Id,
			Source = instrument.Request.Source,
			FillStyle = instrument.Request.FillStyle,
			FillStyleSource = instrument.Request.FillStyleSource,
			AddedAtUtc = instrument.Request.AddedAtUtc,
			EngineInstrumentIdentity = instrument.EngineSymbol.EngineIdentity.Value.Value,
			ProviderSymbol = instrument.ProviderSymbol.ToString(),
			ExecutionAccountId = instrument.Request.ExecutionAccountId,
			MarginScheduleId = instrument.Request.MarginScheduleId,
			ContractMultiplier = instrument.Request.ContractMultiplier,
			Leverage = SymbolConfigs[instrument.Symbol].Leverage,
			InitialMarginPerContract = instrument.Request.InitialMarginPerContract,
			ReplayMarketDepth = instrument.Request.ReplayMarketDepth,
			MarketDepthLevels = instrument.Request.MarketDepthLevels,
			PipSize = SymbolConfigs[instrument.Symbol].PipSize,
			MinimumPriceVariation = SymbolConfigs[instrument.Symbol].MinimumPriceVariation,
			PriceIncrementRules = SymbolConfigs[instrument.Symbol].PriceIncrementRules.ToList(),
			RoundPricesToTick = SymbolConfigs[instrument.Symbol].RoundPricesToTick,
			UnitsPerLot = instrument.Request.UnitsPerLot,
			QuantityUnit = instrument.Request.QuantityUnit,
			QuantityStep = instrument.Request.QuantityStep,
			MinimumQuantity = instrument.Request.MinimumQuantity,
			MaximumQuantity = instrument.Request.MaximumQuantity,
			EnforceQuantityStep = instrument.Request.EnforceQuantityStep,
			ProfitCurrency = instrument.Request.ProfitCurrency,
			CommissionSchedule = ToCommissionScheduleSettings(instrument.Request.CommissionSchedule),
			SlippageModel = instrument.Request.SlippageModel,
			SlippageValue = instrument.Request.SlippageValue,
			SpreadModel = instrument.Request.SpreadModel,
			InvalidTickQuotePolicy = instrument.Request.InvalidTickQuotePolicy,
			RecordedQuoteScenario = instrument.Request.RecordedQuoteScenario,
			SpreadValue = instrument.Request.SpreadValue,
			EnableExtendedHours = SymbolConfigs[instrument.Symbol].EnableExtendedHours
		};
	}
}
}
