/*
 * Prepares a backtest's market data before the run and refreshes per-symbol execution quotes
 * during it. Preparation keeps only enabled symbols, registers them and sets up their state, then
 * takes exactly one loading route chosen by configuration, cache state and symbol count. A
 * StreamingFallbackException from any route switches preparation to the streaming feed.
 * CompletePreparation runs whether loading succeeds or throws, and the engine is advanced with no
 * upper time bound unless a streaming feed was prepared.
 */
using WELVORO.Core;
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using WELVORO.Core.Risk;
using WELVORO.Core.Services;
using WELVORO.Data;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    private async Task UpdateHistoricalExecutionQuotesAsync(
        DateTime timestamp,
        IEnumerable<SymbolConfig> symbolConfigs,
        IHistoricalExecutionQuoteSource executionQuoteSource,
        CancellationToken cancellationToken)
    {
        // Quotes are refreshed only when historical event quotes are enabled and the equity
        // session calendar reports the timestamp as open.
        if (!HistoricalEventQuotesEnabled || !_marketSessions.EquitySessionCalendar.IsOpen(timestamp))
        {
            return;
        }

        foreach (SymbolConfig symbolConfig in symbolConfigs)
        {
            Symbol symbol = symbolConfig.Symbol;
            // A source stored in the symbol's execution state overrides the shared source passed
            // in, and symbols without state fall back to the shared one.
            IHistoricalExecutionQuoteSource sourceForSymbol = _symbolExecutionStates.TryGetValue(
                symbol,
                out var state)
                ? state.Source
                : executionQuoteSource;

            HistoricalExecutionQuote executionQuote = await ReadExecutionQuoteAsync(
                symbolConfig,
                sourceForSymbol,
                timestamp,
                cancellationToken,
                (finalMarket, findFirst) =>
                {
                    // Reports the trimmed range when the quote read detects a discontinuity,
                    // naming the concrete source type.
                    _logger.LogWarning(
                        $"Execution quote discontinuity for {symbolConfig.Symbol}. Source={sourceForSymbol?.GetType().Name}. Trimming from {findFirst:o} to {finalMarket:o}.");
                },
                null);

            // Quotes are read and applied one symbol at a time, in the order the configs are
            // enumerated.
            ApplyExecutionQuote(symbol, executionQuote);
        }
    }

    private async Task PrepareBacktestDataAsync(
        BacktestConfig config,
        CancellationToken cancellationToken)
    {
        List<SymbolConfig> symbolConfigs = config.Symbols.Where(IsSymbolEnabled).ToList();
        // An empty enabled set throws before any registration or state setup takes place.
        if (symbolConfigs.Count == 0)
        {
            throw new InvalidOperationException(ExceptionMessages.NoEnabledSymbols());
        }

        // These calls sit outside the try, so if they fail, CompletePreparation is not reached.
        RegisterSymbols(symbolConfigs);
        InitializeSymbolState(config, symbolConfigs);

        try
        {
            try
            {
                // Route priority is a historical quote configuration or explicit quote source,
                // then streaming, then warmup or preloaded snapshot, then single versus multiple
                // symbols.
                if (config.HistoricalQuoteExecution != null || config.ExecutionQuoteSource is not null)
                {
                    await PrepareHistoricalQuoteExecutionAsync(config, symbolConfigs, cancellationToken);
                }
                else if (_useStreamingFeed)
                {
                    await PrepareStreamingFeedAsync(config, cancellationToken);
                }
                else if (_warmupBarCount > 0 || _preloadedSnapshot != null)
                {
                    _dataLoadStarted = true;
                    await LoadSymbolDataAsync(config, symbolConfigs, cancellationToken, null);
                }
                else if (symbolConfigs.Count == 1)
                {
                    _dataLoadStarted = true;
                    await LoadSingleSymbolAsync(config, symbolConfigs[0], cancellationToken);
                }
                else
                {
                    _dataLoadStarted = true;
                    // With three symbols, zero cached goes to LoadMultipleSymbolsAsync, three
                    // cached goes to LoadCachedSymbolsAsync, and one cached takes the mixed
                    // LoadSymbolDataAsync path.
                    int cachedCount = symbolConfigs.Count(HasCachedData);

                    if (cachedCount == 0)
                    {
                        await LoadMultipleSymbolsAsync(config, symbolConfigs, cancellationToken);
                    }
                    else if (cachedCount == symbolConfigs.Count)
                    {
                        await LoadCachedSymbolsAsync(config, symbolConfigs, cancellationToken);
                    }
                    else
                    {
                        await LoadSymbolDataAsync(config, symbolConfigs, cancellationToken, null);
                    }
                }

                // A non-streaming route can finish with streaming still requested but unprepared,
                // so it is prepared here.
                if (_useStreamingFeed && !_streamingFeedPrepared)
                {
                    await PrepareStreamingFeedAsync(config, cancellationToken);
                }
            }
            catch (StreamingFallbackException)
            {
                // Any other exception propagates after the finally block runs.
                await PrepareStreamingFeedAsync(config, cancellationToken);
            }
        }
        finally
        {
            CompletePreparation();
        }

        if (!_streamingFeedPrepared)
        {
            // DateTime.MaxValue places no upper bound on the advance target.
            AdvanceTo(DateTime.MaxValue, null);
        }

        // This is reached only on the normal path, because an exception leaves pending preparation
        // work uncleared.
        _pendingPreparationWork.Clear();
    }
}
