/*
 * Builds a continuous futures series for one root from per-contract bar caches. It validates the
 * spec, discovers the contracts and loads their daily and minute bars, then builds a roll schedule
 * from each contract's daily volume and roll date. Stored frozen roll offsets and roll overrides
 * go into one set of pricing inputs that every output resolution shares. An empty error marker
 * file is written before any output and deleted only after the sidecar and symbol properties are
 * saved, so a build that throws partway leaves the marker behind.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;

namespace WELVORO.Data.Futures;

/// <summary>
/// Loads futures contract history, computes a back-adjusted continuous series.
/// </summary>
public sealed partial class FuturesContinuousContractService
{
    private async Task<FuturesContinuousBuildResult> BuildCoreAsync(FuturesContinuousBuildOptions spec,
                                                                    CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(spec.ProviderId, nameof(spec.ProviderId));
        ArgumentException.ThrowIfNullOrWhiteSpace(spec.Root, "spec.Root");
        ValidateTicker(spec.Root);
        // The range is inclusive, so 0 and 365 are both accepted.
        if (spec.DaysBeforeExpiry < 0 || spec.DaysBeforeExpiry > 365)
        {
            throw new ArgumentOutOfRangeException(nameof(spec), "DaysBeforeExpiry must be between 0 and 365.");
        }

        if (spec.Resolutions.Count == 0)
        {
            throw new ArgumentException("At least one output resolution is required.", nameof(spec));
        }

        // The normalized id keys every cache path and store lookup, while the market is parsed
        // from the raw ProviderId.
        string providerId = NormalizeKey(spec.ProviderId);
        Market market = ParseMarket(spec.ProviderId);
        var root = spec.Root.Trim().ToUpperInvariant();
        string? exchange = string.IsNullOrWhiteSpace(spec.Exchange) ? null : spec.Exchange.Trim().ToUpperInvariant();
        FuturesProduct? product = FuturesProductCatalog.Find(root);
        // The product roll rule applies only in Calendar mode, only when the spec opts in, and
        // only when the root is found in the catalog; otherwise rollDaysOverride stays null.
        bool useProductRule = spec.RollMode == FuturesRollMode.Calendar && spec.UseProductRollRule && product is not null;
        // An override in the spec wins over the persisted one, so a spec value of 5 gives 5
        // whatever the stored override says.
        int? rollDaysOverride = useProductRule ? spec.RollDaysOverride ?? FuturesRollRules.ReadDaysOverride(cacheRoot, providerId, root) : null;
        FuturesRollOverrides rollOverrides = FuturesRollOverrides.Load(cacheRoot, providerId);
        string continuousTicker = FuturesSymbology.ContinuousSymbol(root);
        Symbol continuousSymbol = new Symbol(continuousTicker, AssetClass.Future, market);
        List<string> warnings = [];
        List<ContractEntry> contracts = DiscoverContracts(providerId, market, root, exchange, warnings);
        if (contracts.Count == 0)
        {
            throw new FileNotFoundException($"continuous: no contract series for root '{root}' (provider '{providerId}').");
        }

        List<FuturesContractHistory> histories = new List<FuturesContractHistory>();
        Dictionary<string, IReadOnlyList<Bar>> dailyBarsBySymbol = new Dictionary<string, IReadOnlyList<Bar>>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, IReadOnlyList<Bar>> intradayBarsBySymbol = new Dictionary<string, IReadOnlyList<Bar>>(StringComparer.OrdinalIgnoreCase);
        // The outputs are the requested resolutions plus every resolution whose continuous file
        // already exists, so existing caches are rebuilt together. For example, requesting Daily
        // while a minute file exists gives Daily and Minute, and Distinct drops the repeat if
        // Minute was also requested.
        FuturesContinuousResolution[] outputResolutions = spec.Resolutions.Concat(Enum.GetValues<FuturesContinuousResolution>().Where((FuturesContinuousResolution r) => File.Exists(GetBinaryPath(r)))).Distinct().ToArray();

        foreach (ContractEntry contract in contracts)
        {
            ct.ThrowIfCancellationRequested();
            IReadOnlyList<Bar> dailyBars = contract.HasDaily
                ? await LoadBarsAsync(contract.Symbol, BinaryBarReader.GetDailyBinaryPath(cacheRoot, contract.Symbol), Timeframe.Daily, ct)
                : Array.Empty<Bar>();
            // Minute bars are loaded only when the contract has no daily bars or Minute is an
            // output, which skips the larger minute file in the other cases.
            IReadOnlyList<Bar> minuteBars = contract.HasMinute && (dailyBars.Count == 0 || outputResolutions.Contains(FuturesContinuousResolution.Minute))
                ? await LoadBarsAsync(contract.Symbol, BinaryBarReader.GetBinaryPath(cacheRoot, contract.Symbol), Timeframe.Minute, ct)
                : Array.Empty<Bar>();
            if (dailyBars.Count > 0)
            {
                dailyBarsBySymbol[contract.Symbol.Ticker] = dailyBars;
            }

            if (minuteBars.Count > 0)
            {
                intradayBarsBySymbol[contract.Symbol.Ticker] = minuteBars;
            }

            // Roll volume comes from daily bars when they exist and is otherwise aggregated from
            // minute bars.
            IReadOnlyList<Bar> volumeBars = dailyBars.Count > 0 ? dailyBars : minuteBars;
            // Excluded contracts still stay in contracts, so they still count toward the month
            // index, the tick size and the symbol properties.
            if (volumeBars.Count == 0)
            {
                warnings.Add(contract.Symbol.Ticker + " has no loadable .adat data; contract excluded.");
                continue;
            }

            histories.Add(new FuturesContractHistory(
                contract.Symbol.Ticker,
                contract.Parts.ContractMonth,
                contract.ExpirationDate,
                FuturesRollCalculator.AggregateDailyVolume(volumeBars),
                ResolveRollDate(contract, product, spec, rollDaysOverride),
                rollOverrides.FindRollTradingDate(contract.Symbol.Ticker, contract.Parts.ContractMonth)));
        }

        if (histories.Count == 0)
        {
            // This is reached only when every discovered contract was excluded for having no bars.
            throw new InvalidDataException($"continuous: no daily contract data for root '{root}'. Continuous stats require Daily .adat on every contract.");
        }

        FuturesRollPolicy futuresRollPolicy = new FuturesRollPolicy
        {
            Mode = spec.RollMode,
            DaysBeforeExpiry = spec.DaysBeforeExpiry,
            RollsDueAtUtc = spec.RollsDueAtUtc
        };
        // A Calendar build with no explicit due time measures due rolls against the current clock.
        if (!futuresRollPolicy.RollsDueAtUtc.HasValue && spec.RollMode == FuturesRollMode.Calendar)
        {
            futuresRollPolicy.RollsDueAtUtc = clock();
        }

        FuturesRollPolicy policy = futuresRollPolicy;
        FuturesRollSchedule schedule = FuturesRollCalculator.BuildSchedule(histories, policy);
        warnings.AddRange(schedule.Warnings);
        // Only tickers that appear in the schedule feed bars into the continuous series.
        HashSet<string> scheduledSymbols = schedule.Entries.Select((FuturesRollScheduleEntry e) => e.Ticker).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // ToDictionary throws if two contracts share a ticker that differs only in case.
        Dictionary<string, int> indexByFromSymbol = contracts.ToDictionary((ContractEntry c) => c.Symbol.Ticker, (ContractEntry c) => c.Parts.ContractMonth, StringComparer.OrdinalIgnoreCase);
        decimal? tickSize = ResolveTickSize(contracts, product);
        IReadOnlyList<FuturesFrozenRollOffset> storedOffsets = ReadFrozenOffsets(cacheRoot, providerId, root);
        // Reconciliation runs only when minute bars are not written. It receives no stored offsets
        // when RecomputeFrozenOffsets is set.
        if (!outputResolutions.Contains(FuturesContinuousResolution.Minute))
        {
            await ReconcileMinuteSeriesAsync(contracts, schedule, dailyBarsBySymbol, intradayBarsBySymbol, spec.RecomputeFrozenOffsets ? Array.Empty<FuturesFrozenRollOffset>() : storedOffsets, ct).ConfigureAwait(continueOnCapturedContext: false);
        }

        // Reconciliation runs before this call, so the offsets it computes are based on the
        // reconciled bar dictionaries.
        IReadOnlyList<FuturesFrozenRollOffset> frozenOffsets = await ComputeFrozenOffsetsAsync(providerId, root, schedule, dailyBarsBySymbol, intradayBarsBySymbol, storedOffsets, spec.RecomputeFrozenOffsets, warnings, ct).ConfigureAwait(continueOnCapturedContext: false);
        // The lambdas capture rollOverrides and frozenOffsets, so daily and minute builds price
        // each roll with the same offsets.
        ContinuousRollPricingInputs pricingInputs = new ContinuousRollPricingInputs
        {
            DailyBars = dailyBarsBySymbol,
            IntradayBars = intradayBarsBySymbol,
            OffsetOverride = (string ticker) => rollOverrides.FindOffsetOverride(ticker),
            FrozenOffset = (string from, string to, DateTime rollUtc) => FuturesRollOffsetStore.Find(frozenOffsets, from, to, rollUtc)
        };
        Dictionary<string, int> barCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        IReadOnlyList<FuturesRollEvent>? rolls = null;
        // The marker sits beside the sidecar, and its directory is created first so the write
        // cannot fail on a missing folder.
        string errorMarkerPath = GetSidecarPath(providerId, root) + ".error.json";
        Directory.CreateDirectory(Path.GetDirectoryName(errorMarkerPath)!);
        await File.WriteAllTextAsync(errorMarkerPath, string.Empty, ct).ConfigureAwait(continueOnCapturedContext: false);

        foreach (FuturesContinuousResolution resolution in outputResolutions)
        {
            ct.ThrowIfCancellationRequested();
            bool isMinute = resolution == FuturesContinuousResolution.Minute;
            Dictionary<string, IReadOnlyList<Bar>> seriesBars = new Dictionary<string, IReadOnlyList<Bar>>(StringComparer.OrdinalIgnoreCase);
            // For minute output, a ticker with no intraday bars maps to an empty list. Daily
            // output goes through ResolveDailyBars, which is also given the intraday bars and the
            // warnings list.
            foreach (string ticker in scheduledSymbols)
            {
                if (isMinute)
                {
                    intradayBarsBySymbol.TryGetValue(ticker, out IReadOnlyList<Bar>? minuteSeries);
                    seriesBars[ticker] = minuteSeries ?? Array.Empty<Bar>();
                }
                else
                {
                    seriesBars[ticker] = ResolveDailyBars(ticker, dailyBarsBySymbol, intradayBarsBySymbol, warnings);
                }
            }

            // When every ticker is empty, an existing cache is kept by throwing, and the marker
            // stays behind. With no existing cache, a zero count is recorded and the resolution is
            // skipped.
            if (seriesBars.Values.All((IReadOnlyList<Bar> s) => s.Count == 0))
            {
                if (File.Exists(GetBinaryPath(resolution)))
                {
                    throw new InvalidDataException($"continuous: refusing to replace the {continuousTicker} cache for {ResolutionLabel(resolution)} with an empty series.");
                }

                warnings.Add($"continuous: no {resolution.ToString().ToLowerInvariant()} rolled bars, nothing cached for root '{root}'.");
                barCounts[ResolutionLabel(resolution)] = 0;
                continue;
            }

            ContinuousContractSeries series = ContinuousContractBuilder.Build(continuousSymbol, seriesBars, schedule, spec.Adjustment, pricingInputs);
            warnings.AddRange(series.Warnings.Select((string w) => resolution + ": " + w));
            List<Bar> outputBars;
            // Ratio adjustment can leave prices off the tick grid. With a tick of 0.25, a price of
            // 100.13 becomes 100.13 / 0.25 = 400.52, which rounds to 401, and 401 × 0.25 = 100.25.
            if (spec.Adjustment == ContinuousContractAdjustment.Ratio && tickSize.HasValue)
            {
                decimal tick = tickSize.GetValueOrDefault();
                outputBars = series.Bars.Select((Bar bar) => bar with
                {
                    Open = RoundToTickSize(bar.Open, tick),
                    High = RoundToTickSize(bar.High, tick),
                    Low = RoundToTickSize(bar.Low, tick),
                    Close = RoundToTickSize(bar.Close, tick)
                }).ToList();
            }
            else
            {
                outputBars = series.Bars.ToList();
            }

            // This sits inside the loop, so the warning is added once for each written resolution.
            if (spec.Adjustment == ContinuousContractAdjustment.Ratio && !tickSize.HasValue)
            {
                warnings.Add("continuous: ratio adjustment has no known tick size; prices were not rounded.");
            }

            string outputPath = GetBinaryPath(resolution);
            AmmbBarFileTimeframe timeframe = isMinute ? AmmbBarFileTimeframe.Minute : AmmbBarFileTimeframe.Daily;
            await AmmbTradeBarWriter.WriteAsync(outputPath, outputBars, timeframe, null, ct).ConfigureAwait(continueOnCapturedContext: false);
            barCounts[ResolutionLabel(resolution)] = outputBars.Count;
            // Roll events are kept from the first resolution that is written and ignored for later
            // ones.
            rolls ??= series.Rolls;
            logger?.LogInformation("continuous: {Prefix} {Resolution} => {Bars} bars, {Rolls} rolls (cache {Cache})", continuousTicker, resolution, outputBars.Count, series.Rolls.Count, outputPath);
        }

        // Like indexByFromSymbol, this throws on tickers that differ only in case.
        Dictionary<string, ContractEntry> contractsBySymbol = contracts.ToDictionary((ContractEntry c) => c.Symbol.Ticker, StringComparer.OrdinalIgnoreCase);
        // Exchange falls back to the catalog product, and RollRule is described only when the
        // product rule was used. BuiltAtUtc reads the clock again, so it can differ from the roll
        // due time set above.
        FuturesContinuousBuildResult result = new FuturesContinuousBuildResult
        {
            Symbol = continuousTicker,
            ProviderId = providerId,
            Root = root,
            Exchange = exchange ?? product?.Exchange,
            Adjustment = spec.Adjustment,
            RollMode = spec.RollMode,
            RollModeUsed = schedule.ModeUsed,
            DaysBeforeExpiry = spec.DaysBeforeExpiry,
            RollRule = useProductRule ? FuturesRollRules.GetRule(product!, rollDaysOverride).Describe() : null,
            RollOverrides = rollOverrides.Fingerprint(root),
            FrozenOffsets = FuturesRollOffsetStore.Fingerprint(frozenOffsets),
            BuiltAtUtc = clock(),
            Rolls = (rolls ?? Array.Empty<FuturesRollEvent>()).Select(ApplyOverride).ToList(),
            SourceContracts = schedule.Entries.Select(BuildSourceContract).ToList(),
            BarCounts = barCounts,
            Warnings = warnings
        };

        // The marker is deleted only after both the sidecar and the symbol properties succeed, so
        // a failure in either leaves it in place.
        await WriteSidecarAsync(result, ct).ConfigureAwait(continueOnCapturedContext: false);
        SaveSymbolProperties(providerId, continuousTicker, contracts, product);
        File.Delete(errorMarkerPath);
        return result;

        // Minute output uses the intraday path and every other resolution uses the daily path,
        // both keyed by the continuous symbol.
        string GetBinaryPath(FuturesContinuousResolution resolution) =>
            resolution == FuturesContinuousResolution.Minute
                ? BinaryBarReader.GetBinaryPath(cacheRoot, continuousSymbol)
                : BinaryBarReader.GetDailyBinaryPath(cacheRoot, continuousSymbol);

        // A roll is flagged when a roll-date override exists for its From contract's month. Rolls
        // whose From is not a discovered contract pass through unchanged.
        FuturesRollEvent ApplyOverride(FuturesRollEvent roll) =>
            indexByFromSymbol.TryGetValue(roll.From, out int month)
                ? roll with { RollDateOverride = rollOverrides.FindRollTradingDate(roll.From, month).HasValue }
                : roll;

        // BinaryFilePath is null for a scheduled ticker with no discovered contract, and it always
        // points at the daily file, even after a minute build.
        FuturesContinuousSourceContract BuildSourceContract(FuturesRollScheduleEntry entry)
        {
            contractsBySymbol.TryGetValue(entry.Ticker, out ContractEntry? contract);
            return new FuturesContinuousSourceContract
            {
                Ticker = entry.Ticker,
                BinaryFilePath = contract is null ? null : BinaryBarReader.GetDailyBinaryPath(cacheRoot, contract.Symbol)
            };
        }

        // Prices are snapped to the nearest multiple of the tick, with exact halves rounded away
        // from zero. The tick must be nonzero or the division throws.
        static decimal RoundToTickSize(decimal price, decimal tick) =>
            Math.Round(price / tick, MidpointRounding.AwayFromZero) * tick;
    }
}
