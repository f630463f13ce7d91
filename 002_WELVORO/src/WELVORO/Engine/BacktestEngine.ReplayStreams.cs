/*
 * Feeds historical bars to ProcessBar and manages replay streams for symbols whose signal bars are
 * built from finer source bars. StreamProcessBars either passes source bars straight through or
 * runs them through a BarConsolidator. RegisterReplaySymbols records the symbol and resolution
 * pairs that need synthetic ticks. SeparateReplayBars then diverts those bars into a
 * SymbolReplayStream in currentBarsBySymbol, and AdvanceReplayStreams moves the streams forward to
 * a given time. Registration must run before separation, or no bars are diverted.
 */
using WELVORO.Core.Models;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Portfolio;
using WELVORO.Data.Loading;
using WELVORO.Data.Consolidation;
using System.Collections.Concurrent;
using System.Text.Json;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    private static string BuildPriceIncrementKey(SymbolConfig symbolConfig)
    {
        // With no configured rules, one rule starting at zero with the minimum price variation is
        // used instead, so such a symbol gets the same key as one configured with exactly that
        // rule.
        IReadOnlyList<PriceIncrementRule> rules = symbolConfig.PriceIncrementRules.Count == 0
            ? [new PriceIncrementRule(decimal.Zero, symbolConfig.MinimumPriceVariation)]
            : symbolConfig.PriceIncrementRules;

        // The key is each rule's ToString joined with ';'.
        return string.Join(';', rules.Select(rule => rule.ToString()));
    }

    private void StreamProcessBars(
        SymbolConfig symbolConfig,
        IEnumerable<Bar> rawBars,
        DateTime sourceEndDate,
        DateTime endDate)
    {
        var signalResolution = symbolConfig.DataResolution;
        var sourceResolution = ResolveSourceBarResolution(symbolConfig);

        // The session filter is applied lazily before either path, so out-of-session bars are
        // neither processed nor fed to the consolidator.
        if (GetSessionFilter(symbolConfig) != null)
        {
            rawBars = rawBars.Where(IsWithinSession);
        }

        if (sourceResolution == signalResolution)
        {
            foreach (var signalBar in rawBars)
            {
                // The loop stops at the first bar at or after sourceEndDate, and no later bar is
                // read.
                if (signalBar.Timestamp >= sourceEndDate)
                {
                    break;
                }

                ProcessBar(signalBar);
            }

            return;
        }

        // Tick signals, and signals finer than the source, cannot be built by consolidating, so
        // this is rejected instead of silently producing wrong bars.
        if (signalResolution.IsTick || signalResolution < sourceResolution)
        {
            throw new InvalidOperationException(
                $"Source bars for {symbolConfig.Symbol} are {sourceResolution}, which is not a valid source for signals at {signalResolution}.");
        }

        var consolidator = new BarConsolidator(
            signalResolution,
            GetPriceVariationProvider(symbolConfig.Symbol));

        consolidator.BarConsolidated += bar =>
        {
            // Source bars are cut at sourceEndDate, but consolidated bars are checked against
            // endDate; any built bar stamped at or after endDate is dropped.
            if (bar.Timestamp >= endDate)
            {
                return;
            }

            ProcessBar(bar);
        };

        foreach (var sourceBar in rawBars)
        {
            if (sourceBar.Timestamp >= sourceEndDate)
            {
                break;
            }

            consolidator.Update(sourceBar);
        }

        // Called after the loop so that a bar still being built when input ends can be emitted; it
        // still passes through the endDate check above.
        consolidator.Flush();
    }

    private ReplayQuote MaterializeBar(Symbol symbol, in CachedTickData tick)
    {
        // Real bid and ask are used only for quote ticks carrying both; trades and incomplete
        // quotes get a synthetic quote from the order manager based on tick.Price.
        if (tick.TickType == TickType.Quote && tick.BidPrice.HasValue && tick.AskPrice.HasValue)
        {
            return new ReplayQuote(tick.Timestamp, tick.BidPrice.Value, tick.AskPrice.Value);
        }

        var syntheticQuote = orderManager.GetSyntheticQuote(symbol, tick.Price);
        return new ReplayQuote(tick.Timestamp, syntheticQuote.BidPrice, syntheticQuote.AskPrice);
    }

    private void InitializeExecutionState(BacktestConfig config)
    {
        // Capital is summed across accounts; for example, accounts of 50,000 and 25,000 start the
        // equity curve at 75,000.
        initialCapital = config.ExecutionAccounts.Sum(account => account.InitialCapital);
        equityCurve.Initialize(initialCapital, config.StartDate, config.StoreEquityCurvePoints, config.EquityCurveRetention);
        ApplyExecutionConfiguration(config);
    }

    private static PositionAccountingMode DetermineConfiguredAccountingMode(BacktestConfig config)
    {
        // Reads the first account, so at least one account is required; a single differing mode
        // makes the result Mixed.
        var accountingMode = config.ExecutionAccounts[0].AccountingMode;
        if (config.ExecutionAccounts.All(account => account.AccountingMode == accountingMode))
        {
            return accountingMode;
        }

        return PositionAccountingMode.Mixed;
    }

    private void RegisterReplaySymbols(IEnumerable<SymbolConfig> symbolConfigs)
    {
        // With no barProcessed handler, nothing is registered, and SeparateReplayBars later
        // returns bars unchanged.
        if (barProcessed == null)
        {
            return;
        }

        foreach (var symbolConfig in symbolConfigs)
        {
            var sourceResolution = SourceBarResolution.Resolve(symbolConfig.DataResolution, symbolConfig.SourceResolution);
            if (sourceResolution.IsTick ||
                symbolConfig.DataResolution.IsTick ||
                ResolveSourceBarResolution(symbolConfig) == symbolConfig.DataResolution)
            {
                continue;
            }

            var key = (symbolConfig.Symbol, symbolConfig.DataResolution);
            // Add returns false for a pair already seen, so each pair enters
            // symbolsRequiringSyntheticTicks once.
            if (registeredResolutions.Add(key))
            {
                symbolsRequiringSyntheticTicks.Add(key);
            }
        }
    }

    private IReadOnlyList<Bar> SeparateReplayBars(Symbol symbol, IReadOnlyList<Bar> bars)
    {
        if (symbolsRequiringSyntheticTicks.Count == 0 ||
            !symbolsRequiringSyntheticTicks.Any(key => key.Item1 == symbol))
        {
            return bars;
        }

        var result = new List<Bar>(bars.Count);
        var replayBars = new List<Bar>();

        foreach (var bar in bars)
        {
            // Each bar is matched on its own Symbol and Timeframe, not on the symbol argument.
            if (symbolsRequiringSyntheticTicks.Contains((bar.Symbol, bar.Timeframe)))
            {
                replayBars.Add(bar);
            }
            else
            {
                result.Add(bar);
            }
        }

        // TryAdd keeps the first stream for a symbol; on a later call for the same symbol, bars
        // are still removed from the result but this new stream is discarded.
        currentBarsBySymbol.TryAdd(symbol, new SymbolReplayStream(replayBars));
        return result;
    }

    private void AdvanceReplayStreams(DateTime time, Symbol? symbol = null)
    {
        if (currentBarsBySymbol.Count == 0)
        {
            return;
        }

        if (symbol != null)
        {
            // An unknown symbol is ignored without advancing any other stream.
            if (currentBarsBySymbol.TryGetValue(symbol, out var replayStream))
            {
                AdvanceReplayStream(replayStream, time);
            }

            return;
        }

        // Streams are advanced in ordinal order of the symbol value, so the order does not depend
        // on dictionary enumeration.
        foreach (var stream in currentBarsBySymbol
            .OrderBy(pair => pair.Key.Value, StringComparer.Ordinal)
            .Select(pair => pair.Value))
        {
            AdvanceReplayStream(stream, time);
        }
    }
}
