/*
 * Turns a backtest request's per-instrument settings into engine symbol configurations and records
 * each added instrument in the run's optimization request and manifest. BuildSymbolConfig is
 * static and maps the request's text fields, flags and schedules onto a SymbolConfig, resolving a
 * venue symbol once and reusing it for the futures contract and roll data. RunContext gathers the
 * per-run objects. Its RegisterInstrument takes an instrument with its built SymbolConfig and
 * bound data sets, fingerprints the market schedule and data, notifies the callback, then appends
 * to the shared request and manifest lists.
 */
using System.Collections.Concurrent;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.Services;
using WELVORO.Data.Loading;
using WELVORO.Engine;
using WELVORO.Massive;
using App.Conversion;
using Localization;
using Microsoft.Extensions.Logging;

namespace Backtesting;

internal sealed partial class BacktestInstrumentResolver : WELVORO.Engine.IRunInstrumentResolver
{
    private WELVORO.Api.Models.BacktestRequest _request;
    private string _workspaceRoot;
    private SymbolPropertiesDatabase _symbolDatabase;
    private bool _useSymbolDatabase;
    /// <summary>
    /// Factory that receives the request, one instrument and that instrument's bound data sets, and
    /// returns the loader for that instrument.
    /// </summary>
    private Func<BacktestRequest, BacktestInstrumentRequest, IReadOnlyList<BacktestDataSet>, IDataLoader> _createLoader;
    private Action<BacktestInstrumentRequest, SymbolConfig, IReadOnlyList<BacktestDataSet>> _onInstrumentRegistered;
    private bool _isActive;
    private ConcurrentDictionary<string, MassiveCorporateActionsStore.PinnedSnapshot> _pinnedCorporateActions;
    private ConcurrentDictionary<string, PinnedArchive> _pinnedArchives;
    private readonly BacktestRequest _originalRequest;
    private readonly List<BacktestInstrumentRequest> _addedInstruments;
    private readonly List<BacktestDataSet> _dataSets;

    /// <summary>
    /// Enum.Parse and Timeframe.Parse are applied to the instrument's text fields, so SpreadModel
    /// and QuantityUnit must name defined members; only Source falls back, to Custom, when null.
    /// Slippage and spread are kept only for their matching model: with SlippageModel "Percent" and
    /// SlippageValue 5, SlippageBps is 5, while any other model gives 0m; Spread likewise equals
    /// SpreadValue only for "Absolute". Extended hours need both the instrument flag and
    /// useExecutionMargin, and useCorporateActions false leaves CorporateActionPolicy null.
    /// </summary>
    internal static SymbolConfig BuildSymbolConfig(
        WELVORO.Api.Models.BacktestRequest request,
        WELVORO.Api.Models.BacktestInstrumentRequest instrument,
        string workspaceRoot,
        bool useExecutionMargin,
        bool useCorporateActions = true)
    {
        // Execution accounts are indexed by AccountId with ordinal comparison; ToDictionary throws
        // if two accounts share an id.
        var symbol = WELVORO.Api.Models.BacktestRequestNormalizer.CreateEngineSymbol(
            instrument,
            request.ExecutionAccounts.ToDictionary(candidate => candidate.AccountId, StringComparer.Ordinal));
        // The venue symbol is resolved once from the symbol and data feed, and feeds both the roll
        // lookup and the futures contract below.
        var venueSymbol = WELVORO.Core.LiveBroker.TradingVenueSymbolResolver.ResolveForDataFeed(
            instrument.Symbol,
            instrument.DataFeedId);
        var futuresRolls = FuturesInstrumentMapper.FromRequest(
            workspaceRoot,
            instrument,
            venueSymbol);
        // futuresRolls is a pair: Item1 supplies the roll list and Item2 the roll adjustment.
        return new SymbolConfig
        {
            Symbol = symbol,
            InstrumentId = instrument.Id,
            Source = instrument.Source == null ? WELVORO.Core.Models.InstrumentSource.Custom : Enum.Parse<WELVORO.Core.Models.InstrumentSource>(instrument.Source),
            AddedAtUtc = instrument.AddedAtUtc,
            Declaration = instrument.Declaration,
            FillStyle = WalkForwardAudit.FillStyleConverter.ParseOrDefault(instrument.FillStyle),
            FillStyleSource = WalkForwardAudit.FillStyleConverter.ParseOrNull(instrument.FillStyleSource),
            DayStartFromDataFeed = WalkForwardAudit.FillStyleConverter.IsDayStartFromDataFeed(request.FillStyleDefaults),
            ExecutionAccountId = instrument.ExecutionAccountId,
            MarginScheduleId = instrument.MarginScheduleId,
            ProfitCurrency = instrument.ProfitCurrency,
            CommissionCurrency = instrument.CommissionSchedule.Currency,
            DataResolution = WELVORO.Core.Models.Timeframe.Parse(instrument.DataResolution),
            SourceResolution = WELVORO.Core.Models.Timeframe.Parse(instrument.SourceResolution),
            UseRecordedCoarseBars = instrument.UseRecordedCoarseBars ?? false,
            CommissionSchedule = Analytics.Series.BacktestSession.ToCommissionSchedule(instrument),
            SlippageBps = instrument.SlippageModel == SlippageModel.Percent.ToString() ? instrument.SlippageValue : 0m,
            SpreadModel = Enum.Parse<ExecutionSpreadModel>(instrument.SpreadModel),
            Spread = instrument.SpreadModel == ExecutionSpreadModel.Absolute.ToString() ? instrument.SpreadValue : 0m,
            ContractSize = instrument.ContractMultiplier,
            Leverage = instrument.Leverage,
            InitialMarginPerContract = instrument.InitialMarginPerContract,
            FuturesContract = FuturesInstrumentMapper.ToFuturesContract(instrument, venueSymbol, request.EndDate),
            FuturesRolls = futuresRolls.Item1,
            FuturesRollAdjustment = futuresRolls.Item2,
            PipSize = instrument.PipSize,
            MinimumPriceVariation = instrument.MinimumPriceVariation,
            PriceIncrementRules = instrument.PriceIncrementRules,
            UnitsPerLot = instrument.UnitsPerLot,
            QuantityUnit = Enum.Parse<WELVORO.Core.Models.OrderQuantityUnit>(instrument.QuantityUnit),
            QuantityStep = instrument.QuantityStep,
            MinimumQuantity = instrument.MinimumQuantity,
            MaximumQuantity = instrument.MaximumQuantity,
            EnforceQuantityStep = instrument.EnforceQuantityStep,
            RoundPricesToTick = instrument.RoundPricesToTick,
            EnableTickCallbacks = instrument.EnableTickCallbacks,
            EnableExtendedHours = instrument.EnableExtendedHours && useExecutionMargin,
            CorporateActionPolicy = useCorporateActions
                ? Analytics.Series.BacktestSession.ToCorporateActionPolicy(instrument)
                : null,
            ExecutionSession = Analytics.Series.BacktestSession.ToExecutionSession(instrument),
            MarketSchedulePath = WELVORO.Core.LiveBroker.TradingVenueDataPaths.ResolveMarketSchedulePath(
                workspaceRoot,
                instrument.DataFeedId,
                instrument.DataFeedAccountId)
        };
    }

    private sealed class RunContext
    {
        public OptimizationRequest Optimization;
        public string OutputFolder;
        public Analytics.Series.BacktestSession Session;
        public WelvoroConfiguration Configuration;
        public ILoggerFactory LoggerFactory;
        public ILogger Logger;
        public bool IsEnabled;
        public Action<BacktestInstrumentRequest, SymbolConfig> OnInstrumentAdded;
        public BacktestRunManifest Manifest;

        /// <summary>
        /// Derived data is computed first and the callback runs before any list is appended, so a
        /// throw from fingerprinting, settings or the callback leaves the optimization request and
        /// manifest unchanged.
        /// </summary>
        internal void RegisterInstrument(
            BacktestInstrumentRequest added,
            SymbolConfig symbolConfig,
            IReadOnlyList<BacktestDataSet> bindings)
        {
            var marketSchedulePath = symbolConfig.MarketSchedulePath;
            // A schedule fingerprint is captured only when the config has a market schedule path;
            // its label joins the data feed id and instrument id with a localized prefix and
            // separator.
            BacktestContentFingerprint? scheduleFingerprint = marketSchedulePath == null
                ? null
                : BacktestContentProvenance.CaptureFile(
                    marketSchedulePath,
                    Messages.MarketScheduleSourcePrefix() + added.DataFeedId + Messages.MarketScheduleSourceSeparator() + added.Id);
            var effectiveSettings = BuildEffectiveSettings(added, symbolConfig);
            var dependencies = BacktestDataPaths.BuildDependencyFingerprints(bindings);
            OnInstrumentAdded(added, symbolConfig);
            Optimization.Instruments.Add(added);
            // The instrument goes into both the optimization request and the manifest's copy of
            // the request.
            Manifest.Request.Instruments.Add(added);

            Manifest.EffectiveInstruments.Add(effectiveSettings);
            // One market-data fingerprint is appended per bound data set.
            Manifest.MarketDataFingerprints.AddRange(bindings.Select(binding => ToMarketDataFingerprint(binding)));
            if (scheduleFingerprint != null)
            {
                Manifest.MarketScheduleFingerprints.Add(scheduleFingerprint);
            }

            // The dependency list is created even when no dependencies are found, so the manifest
            // holds a non-null list after any registration.
            Manifest.MarketDataDependencies ??= new List<BacktestMarketDataDependencyFingerprint>();
            if (dependencies != null)
            {
                Manifest.MarketDataDependencies.AddRange(dependencies);
            }
        }
    }
}
