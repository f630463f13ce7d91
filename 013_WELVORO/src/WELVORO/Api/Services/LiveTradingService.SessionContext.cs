using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.CTrader.Services;
using WELVORO.Data.Loading;
using WELVORO.Alpaca;
using WELVORO.Massive;
using WELVORO.InteractiveBrokers;
using Backtesting;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services
{
    public sealed partial class LiveTradingService : AccountFigures.IAccountFiguresTargetSource, IDisposable, Notifications.INotificationActionExecutor
    {
        /// <summary>
        /// The repair provider id fills the broker, data-feed and historical provider roles at
        /// once. A feed equal to the automatic value is stored as null, and a missing adjustment
        /// mode falls back to the catalog default.
        /// </summary>
        private LiveSessionEntry CreateSessionContext(MarketDataRepairRequest repairRequest)
        {
            var request = new LiveSessionStartRequest
            {
                SessionKind = Resources.ProviderCatalog.RepairSessionKind(),
                Symbol = repairRequest.Symbol,
                BrokerId = repairRequest.ProviderId,
                DataFeedId = repairRequest.ProviderId,
                HistoricalDataProviderId = repairRequest.ProviderId,
                AccountId = repairRequest.AccountId,
                AccountCode = repairRequest.AccountCode,
                IsDemo = repairRequest.IsDemo,
                DataResolution = repairRequest.Resolution,
                MarketDataFeed = repairRequest.Feed == Resources.ProviderCatalog.AutomaticFeed() ? null : repairRequest.Feed,
                EnableExtendedHours = repairRequest.EnableExtendedHours,
                HistoricalAdjustmentMode = repairRequest.HistoricalAdjustmentMode ?? Resources.ProviderCatalog.DefaultAdjustmentMode(),
                HistoricalDataVenueOptions = new LiveVenueConnectionOptions
                {
                    ProviderId = repairRequest.ProviderId,
                    ProfileId = repairRequest.ProfileId,
                    CredentialCacheAccountId = repairRequest.CredentialCacheAccountId
                }
            };
            // Options cached under the account key win over a fresh resolve. Either way, the
            // endpoint identity built from them must equal the request's, or an
            // InvalidOperationException is thrown before any entry or token source exists.
            var options = venueConnectionOptions.TryGetValue(repairRequest.AccountKey, out var cachedOptions)
                ? cachedOptions
                : ResolveProviderVenueOptions(request, repairRequest.ProviderId, null);
            if (GetEndpointIdentity(BuildConnectionKey(options)) != repairRequest.EndpointIdentity)
                throw new InvalidOperationException(Resources.ProviderCatalog.EndpointMismatchMessage());
            // Both Symbol and HistoricalSymbol on the entry come from the parsed historical
            // symbol, while the repair request's plain Symbol only reaches the start request.
            var historicalSymbol = Symbol.Parse(repairRequest.HistoricalSymbol);
            // The three venue option slots share the same options object. The entry gets its own
            // new CancellationTokenSource.
            return new LiveSessionEntry
            {
                Id = Resources.ProviderCatalog.RepairSessionId(),
                Request = request,
                Symbol = historicalSymbol,
                HistoricalSymbol = historicalSymbol,
                Resolution = Timeframe.Parse(repairRequest.Resolution),
                Cts = new CancellationTokenSource(),
                HistoricalDataVenueOptions = options,
                DataFeedVenueOptions = options,
                BrokerVenueOptions = options
            };
        }

        /// <summary>
        /// Returns the gaps between the stored local file and the requested window, aligned to the
        /// collapsed timeframe. For intraday data, gaps are trimmed to trading-session time when a
        /// weekly schedule calendar is available.
        /// </summary>
        private IReadOnlyList<MarketDataCoverageRange> GetUncoveredRanges(
            LiveSessionEntry session,
            DateTime fromUtc,
            DateTime toUtc,
            Timeframe? timeframeOverride = null)
        {
            var filter = new CoverageFilter();
            var options = GetHistoricalVenueOptions(session).Normalize();
            var requestedTimeframe = timeframeOverride ?? session.Resolution;
            // Seconds and ticks read the tick file, daily reads the daily file, and every other
            // resolution reads the minute file. For example, a 15-minute session checks minute
            // coverage.
            var timeframe = requestedTimeframe.IsSecond || requestedTimeframe.IsTick
                ? Timeframe.Tick
                : requestedTimeframe == Timeframe.Daily ? Timeframe.Daily : Timeframe.Minute;
            fromUtc = fromUtc.ToUniversalTime();
            toUtc = toUtc.ToUniversalTime();
            // A reversed window yields an empty list, which callers read as nothing missing.
            if (toUtc < fromUtc)
                return Array.Empty<MarketDataCoverageRange>();

            var marketIdentifier = ResolveMarketProfile(options).GetMarketIdentifier();
            string filePath;
            if (timeframe.IsTick)
                filePath = BinaryBarReader.GetTickBinaryPath(TradingConfiguration.DataFolder, session.HistoricalSymbol, marketIdentifier);
            else if (timeframe == Timeframe.Daily)
                filePath = BinaryBarReader.GetDailyBinaryPath(TradingConfiguration.DataFolder, session.HistoricalSymbol, marketIdentifier);
            else
                filePath = BinaryBarReader.GetBinaryPath(TradingConfiguration.DataFolder, session.HistoricalSymbol, marketIdentifier);

            var resolution = timeframe.IsTick
                ? DownloadResolution.Tick
                : timeframe == Timeframe.Daily ? DownloadResolution.Daily : DownloadResolution.Minute;
            // The stored range identity and the download resolution must match the file chosen
            // above, since the three branches are kept in step.
            var storedRange = CTraderDataService.GetCoverageIdentity(filePath, resolution);
            var uncoveredRanges = AlignCoverageRanges(MarketDataCoverage.GetUncoveredRanges(filePath, storedRange, fromUtc, toUtc), timeframe);
            if (uncoveredRanges.Count == 0)
                return uncoveredRanges;
            // Daily gaps skip session filtering and are returned as aligned.
            if (timeframe == Timeframe.Daily)
                return uncoveredRanges;

            // If ScheduleStore is null, or it returns a calendar of another type, the unfiltered
            // ranges are returned. Otherwise only ranges the filter counts as within session
            // remain.
            var calendar = ScheduleStore?.TryGetSessionCalendar(marketIdentifier, session.HistoricalSymbol.Ticker);
            filter.Calendar = calendar as WeeklyTradingScheduleChartSessionCalendar;
            if (filter.Calendar == null)
                return uncoveredRanges;
            return uncoveredRanges.Where(filter.IsWithinSession).ToArray();
        }

        /// <summary>
        /// Returns true when covered or when there is nothing to check, and false when known not to
        /// be covered. It returns null when the provider is neither a supported one nor
        /// account-scoped, or when the symbol is synthetic.
        /// </summary>
        private bool? HasVerifiedCoverage(
            LiveSessionEntry session,
            DateTime fromUtc,
            DateTime toUtc,
            Timeframe? timeframeOverride = null)
        {
            var historicalOptions = GetHistoricalVenueOptions(session).Normalize();
            var timeframe = timeframeOverride ?? session.Resolution;
            fromUtc = fromUtc.ToUniversalTime();
            toUtc = toUtc.ToUniversalTime();
            // A reversed window counts as covered, unlike GetUncoveredRanges, which signals the
            // same case with an empty list.
            if (toUtc < fromUtc)
                return true;

            if (historicalOptions.ProviderId == Resources.ProviderCatalog.MassiveProviderId())
            {
                var massiveSymbol = ResolveProviderSymbol(
                    ResolveRoleSymbol(session.Request, Resources.ProviderCatalog.HistoricalSymbolRole()),
                    historicalOptions,
                    session.HistoricalSymbol.Ticker);
                using var massiveDataService = new MassiveDataService(BuildMassiveConfiguration(historicalOptions), TradingConfiguration.DataFolder, LoggerFactory, null, null);
                // Massive keeps second resolution distinct, whereas the other providers below fold
                // seconds into tick coverage.
                var massiveTimeframe = timeframe.IsTick
                    ? Timeframe.Tick
                    : timeframe.IsSecond
                        ? Timeframe.Second
                        : timeframe == Timeframe.Daily ? Timeframe.Daily : Timeframe.Minute;
                if (massiveTimeframe == Timeframe.Daily)
                {
                    // Daily history after the settled cutoff cannot yet be verified, so the end is
                    // clamped. If the clamp moves it before the start, nothing is left to check
                    // and the result is true.
                    var settledDailyCoverageThroughUtc = MassiveDataService.GetSettledDailyCoverageThroughUtc(DateTime.UtcNow);
                    if (toUtc > settledDailyCoverageThroughUtc)
                    {
                        toUtc = settledDailyCoverageThroughUtc;
                        if (toUtc < fromUtc)
                            return true;
                    }
                }
                return massiveDataService.HasVerifiedHistoryCoverage(massiveSymbol, massiveTimeframe, fromUtc, toUtc);
            }

            var coverageTimeframe = timeframe.IsSecond || timeframe.IsTick
                ? Timeframe.Tick
                : timeframe == Timeframe.Daily ? Timeframe.Daily : Timeframe.Minute;
            var historicalSymbol = ResolveProviderSymbol(
                ResolveRoleSymbol(session.Request, Resources.ProviderCatalog.HistoricalSymbolRole()),
                historicalOptions,
                session.HistoricalSymbol.Ticker);
            if (TradingVenueIds.IsAlpaca(historicalOptions.ProviderId))
            {
                using var alpacaDataService = new AlpacaDataService(BuildAlpacaConfiguration(historicalOptions), TradingConfiguration.DataFolder, LoggerFactory, null);
                return alpacaDataService.HasVerifiedHistoryCoverage(historicalSymbol, coverageTimeframe, fromUtc, toUtc);
            }
            if (TradingVenueIds.IsInteractiveBrokers(historicalOptions.ProviderId))
            {
                // Tick coverage is reported as unverified for Interactive Brokers without creating
                // a data service.
                if (coverageTimeframe.IsTick)
                    return false;
                using var interactiveBrokersDataService = CreateInteractiveBrokersDataService(BuildInteractiveBrokersConfiguration(historicalOptions));
                return interactiveBrokersDataService.HasVerifiedHistoryCoverage(historicalSymbol, coverageTimeframe, fromUtc, toUtc);
            }

            if (historicalOptions.ProviderId == Resources.ProviderCatalog.CTraderProviderId())
            {
                if (coverageTimeframe == Timeframe.Daily)
                {
                    // cTrader daily checks stop at the last closed day, with the same empty-window
                    // rule as the Massive branch.
                    toUtc = CTraderDataService.ClampToLastClosedDay(toUtc, DateTime.UtcNow);
                    if (toUtc < fromUtc)
                        return true;
                }
                // cTrader coverage comes from the local file gaps. It is verified only when the
                // list exists and is empty.
                var uncoveredRanges = GetUncoveredRanges(session, fromUtc, toUtc, coverageTimeframe);
                return uncoveredRanges != null && uncoveredRanges.Count == 0;
            }

            var providerId = historicalOptions.ProviderId;
            var isAccountScopedProvider = providerId == Resources.ProviderCatalog.AccountScopedProviderId()
                || providerId == Resources.ProviderCatalog.SecondAccountScopedProviderId();
            if (!isAccountScopedProvider)
                return null;
            if (IsSyntheticSymbol(session.HistoricalSymbol))
                return null;

            // An account code stored under the endpoint identity takes precedence over the one in
            // the options. With neither present, coverage cannot be attributed and false is
            // returned.
            var accountCode = (accountCodes.TryGetValue(GetEndpointIdentity(BuildConnectionKey(historicalOptions)), out var storedAccountCode)
                ? storedAccountCode
                : null) ?? historicalOptions.AccountCode;
            if (string.IsNullOrWhiteSpace(accountCode))
                return false;

            // The path is built with no market identifier. Every non-daily timeframe, tick
            // included, checks the minute-bar path here.
            var filePath = coverageTimeframe == Timeframe.Daily
                ? BinaryBarReader.GetDailyBinaryPath(TradingConfiguration.DataFolder, session.HistoricalSymbol, null)
                : BinaryBarReader.GetBinaryPath(TradingConfiguration.DataFolder, session.HistoricalSymbol, null);
            return MarketDataCoverage.Covers(
                filePath,
                SessionCoverage.ResolveStoredRange(historicalOptions.ProviderId, session.HistoricalSymbol.Ticker, coverageTimeframe, accountCode),
                fromUtc,
                toUtc);
        }

        /// <summary>
        /// Converts rows in input order. Excluded ids and, when not throwing, failed conversions
        /// are passed to the recorder with the isFlagged marker instead of being returned.
        /// </summary>
        private List<TDto> MapRowsToDtos<TRow, TDto>(
            LiveSessionEntry session,
            IEnumerable<TRow> rows,
            Func<TRow, long> idSelector,
            Func<TRow, TDto> converter,
            bool throwOnFailure,
            ResultRecorder recorder,
            bool isFlagged)
        {
            var dtos = new List<TDto>();
            foreach (var row in rows)
            {
                var id = idSelector(row);
                // An excluded id is recorded with an empty message and never reaches the
                // converter.
                if (recorder.IsExcluded(id))
                {
                    recorder.Record(id, ResolveRowLabel(session, id), string.Empty, isFlagged);
                    continue;
                }
                // With throwOnFailure set, the first converter exception leaves the method and
                // discards the DTOs built so far.
                if (throwOnFailure)
                {
                    dtos.Add(converter(row));
                    continue;
                }
                // Cancellation and disposal exceptions still propagate. Any other failure is
                // logged, recorded with its message, and the row is dropped while the loop
                // continues.
                try
                {
                    dtos.Add(converter(row));
                }
                catch (Exception ex) when (ex is not OperationCanceledException and not ObjectDisposedException)
                {
                    Logger.LogWarning(
                        Resources.ProviderCatalog.RowConversionFailedLog(),
                        session.Id,
                        isFlagged ? Resources.ProviderCatalog.FlaggedRowKind() : Resources.ProviderCatalog.UnflaggedRowKind(),
                        id,
                        ex.Message);
                    recorder.Record(id, ResolveRowLabel(session, id), ex.Message, isFlagged);
                }
            }
            return dtos;
        }

        /// <summary>
        /// Validates the declaration and returns a DTO with trimmed or normalized symbols and
        /// canonical resolution strings, throwing on an invalid id or symbol.
        /// </summary>
        private static LiveSessionInstrumentDto BuildInstrumentDto(LiveSessionStartRequest request, InstrumentDeclaration declaration, InstrumentSource source, DateTime? addedAtUtc)
        {
            // The id must be non-blank, at most 64 characters, and use only letters, digits, '.',
            // '_' or '-'. For example, "eur-usd_1" passes and "eur usd" fails on the space.
            if (string.IsNullOrWhiteSpace(declaration.Id) || declaration.Id.Any(static value => !char.IsLetterOrDigit(value) && value is not ('.' or '_' or '-')) || declaration.Id.Length > 64)
                throw new ArgumentException(Resources.ProviderCatalog.InvalidInstrumentIdPrefix() + declaration.Id + Resources.ProviderCatalog.InvalidInstrumentIdSuffix());
            ValidateSymbol(declaration.Symbol);
            // The declaration's own resolution falls back to the request's, and the source
            // resolution falls back to the catalog default. Parsing then ToString stores them in
            // their canonical form.
            var liveResolution = ParseResolution(declaration.DataResolution ?? request.DataResolution);
            var sourceResolution = ParseResolution(declaration.SourceResolution ?? Resources.ProviderCatalog.DefaultSourceResolution());
            // Source is stored as the enum name, and the conversion routes are passed through
            // without checks.
            return new LiveSessionInstrumentDto
            {
                Id = declaration.Id,
                Symbol = declaration.Symbol.Trim(),
                BrokerSymbol = NormalizeOptionalSymbol(declaration.BrokerSymbol),
                LiveDataSymbol = NormalizeOptionalSymbol(declaration.LiveDataSymbol),
                HistoricalDataSymbol = NormalizeOptionalSymbol(declaration.HistoricalDataSymbol),
                DataFeedId = TradingVenueIds.Normalize(declaration.DataFeedId),
                DataFeedAccountId = declaration.DataFeedAccountId,
                ExecutionAccountId = declaration.ExecutionAccountId,
                DataResolution = liveResolution.ToString(),
                SourceResolution = sourceResolution.ToString(),
                Source = source.ToString(),
                AddedAtUtc = addedAtUtc,
                CurrencyConversionRoutes = declaration.CurrencyConversionRoutes
            };
        }
    }
}
