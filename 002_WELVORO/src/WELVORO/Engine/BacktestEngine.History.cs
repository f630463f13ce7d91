using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using System.Threading.Tasks;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Portfolio;
using WelvoroOptimization = WELVORO.Optimization;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

/// <summary>
/// Runs a strategy against historical data.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Determines whether an instrument declaration belongs to the
    /// execution binding of a configured symbol. Data feed, data account,
    /// execution account, fill style, resolutions, and conversion routes
    /// must agree.
    /// </summary>
    /// <param name="symbolConfiguration">
    /// The symbol configuration being bound.
    /// </param>
    /// <param name="declaration">Candidate trading-account ownership.</param>
    /// <returns>True when both denote the same binding.</returns>
    private bool HasMatchingExecutionIdentity(
        SymbolConfig symbolConfiguration,
        InstrumentDeclaration declaration)
    {
        EngineInstrumentExecutionScope? expectedDataScope =
            symbolConfiguration.Symbol.EngineIdentity?
                .ParseExecutionScope();
        SymbolConfig currentSymbol = xp.Symbols.Single(c);
        EngineInstrumentExecutionScope? currentDataScope =
            currentSymbol.Symbol.EngineIdentity?
                .ParseExecutionScope();
        InstrumentDeclaration? currentDeclaration =
            symbolConfiguration.Declaration;
        // Matches when the stored declaration names the same data account. Otherwise the
        // candidate's data account, or the current symbol's scope when the candidate has none,
        // must equal the expected scope's account.
        bool sameDataIdentity =
            (currentDeclaration is not null &&
                currentDeclaration.DataFeedAccountId ==
                    declaration.DataFeedAccountId) ||
            (declaration.DataFeedAccountId ??
                currentDataScope?.DataFeedAccountId ??
                string.Empty) == expectedDataScope?.DataFeedAccountId;
        // Same rule for the execution account, falling back to the current symbol's execution
        // account.
        bool sameExecutionIdentity =
            (currentDeclaration is not null &&
                currentDeclaration.ExecutionAccountId ==
                    declaration.ExecutionAccountId) ||
            (declaration.ExecutionAccountId ??
                currentSymbol.ExecutionAccountId) ==
                symbolConfiguration.ExecutionAccountId;
        // The declared symbol is normalized against the expected data feed before the
        // case-insensitive ticker comparison. Without a parsed expected scope this is false, so
        // the whole check fails.
        bool sameFeedIdentity =
            expectedDataScope.HasValue &&
            TradingVenueSymbolResolver.NormalizeLookupSymbol(
                    declaration.Symbol,
                    expectedDataScope.Value.DataFeedId,
                    declaration.Symbol)
                .Equals(
                    symbolConfiguration.Symbol.Ticker,
                    StringComparison.OrdinalIgnoreCase) &&
            declaration.DataFeedId.Equals(
                expectedDataScope.Value.DataFeedId,
                StringComparison.OrdinalIgnoreCase);

        if (!(sameFeedIdentity && sameDataIdentity && sameExecutionIdentity))
        {
            return false;
        }
        if (declaration.FillStyle.HasValue &&
            declaration.FillStyle != symbolConfiguration.FillStyle)
        {
            return false;
        }
        if (declaration.DataResolution is not null &&
            Timeframe.Parse(declaration.DataResolution) !=
                symbolConfiguration.DataResolution)
        {
            return false;
        }
        // Compared with the resolution that SourceBarResolution derives from both configured
        // resolutions, not with the raw configured source resolution.
        if (declaration.SourceResolution is not null &&
            Timeframe.Parse(declaration.SourceResolution) !=
                SourceBarResolution.Resolve(
                    symbolConfiguration.DataResolution,
                    symbolConfiguration.SourceResolution))
        {
            return false;
        }

        // Routes must match element by element and in the same order. A symbol without a stored
        // declaration matches only a declaration with no routes.
        return (currentDeclaration?.CurrencyConversionRoutes ??
                Array.Empty<CurrencyConversionRouteDeclaration>())
            .SequenceEqual(declaration.CurrencyConversionRoutes);
    }

    /// <summary>
    /// Changes the algorithm-owned fill style for a running symbol. The
    /// symbol configuration and the order manager both receive the new
    /// fill style. Nothing changes while execution is broker managed.
    /// </summary>
    /// <param name="symbol">Observed symbol binding.</param>
    /// <param name="fillStyle">Replacement fill style.</param>
    public void SetFillStyle(
        Symbol symbol,
        FillStyle fillStyle)
    {
        // Runs before the early returns, so an undefined value is rejected even when nothing would
        // change.
        if (!Enum.IsDefined(fillStyle))
        {
            throw new ArgumentOutOfRangeException(
                nameof(fillStyle),
                fillStyle,
                "Fill style must be a defined FillStyle value.");
        }
        if (xd)
        {
            return;
        }
        // Broker-managed execution keeps its fill style and this returns silently. A null xp skips
        // this return and reaches the throw below.
        if (xp?.BrokerManagedExecution ?? false)
        {
            return;
        }
        if (xp is null)
        {
            throw new InvalidOperationException(
                "Fill style cannot change before a backtest is configured.");
        }

        F(symbol);
        // The ticker match ignores case. Single throws when no symbol matches or when two tickers
        // differ only by case.
        SymbolConfig symbolConfiguration =
            xp.Symbols
                .Single(candidate => string.Equals(
                    candidate.Ticker,
                    symbol.Ticker,
                    StringComparison.OrdinalIgnoreCase));

        if (symbolConfiguration.IsCurrencyConversionOnly)
        {
            throw new InvalidOperationException(
                $"Fill style cannot change for currency conversion instrument '{symbolConfiguration.InstrumentId}'.");
        }
        // The change is refused while b reports a nonzero value for the symbol.
        if (GetLastPrice(symbol, decimal.Zero) != decimal.Zero)
        {
            throw new InvalidOperationException(
                $"Fill style cannot change while state exists for trading instrument '{symbolConfiguration.InstrumentId}'.");
        }

        // The configuration is updated and marked algorithm-owned before wj receives the same
        // style.
        symbolConfiguration.FillStyle = fillStyle;
        symbolConfiguration.FillStyleSource =
            FillStyleSource.Algorithm;
        wj.SetFillStyle(symbol, fillStyle);
    }

    /// <summary>
    /// Gets historical bars for a symbol ending at the current bar.
    /// </summary>
    public IReadOnlyList<Bar> History(Symbol symbol, int count)
    {
        F(symbol);
        // A negative count throws. Zero returns an empty list without touching the data loader.
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        if (count == 0)
        {
            return Array.Empty<Bar>();
        }
        // Blocks the caller until the asynchronous load completes.
        return HistoryAsync(symbol, count)
            .GetAwaiter()
            .GetResult();
    }

    /// <summary>
    /// Loads the requested number of historical bars for a symbol.
    /// </summary>
    private async Task<IReadOnlyList<Bar>> HistoryAsync(
        Symbol symbol,
        int barCount)
    {
        SymbolConfig symbolConfiguration = xp!.Symbols
            .Single(configuredSymbol => configuredSymbol.Symbol == symbol);
        IDataLoader dataLoader =
            RequireBarWindowDataLoader(symbol, symbolConfiguration);
        DateTime visibleStart = await ResolveWarmupStartAsync(
            symbolConfiguration,
            dataLoader,
            barCount);
        DateTime visibleEnd = xb;
        return await LoadHistoricalBarsAsync(
            symbolConfiguration,
            dataLoader,
            visibleStart,
            visibleEnd,
            barCount);
    }

    /// <summary>
    /// Fetches bars for one symbol in the given range and keeps the last
    /// requested number of them.
    /// </summary>
    private async Task<IReadOnlyList<Bar>> LoadHistoricalBarsAsync(
        SymbolConfig symbolConfiguration,
        IDataLoader dataLoader,
        DateTime warmupStart,
        DateTime visibleEnd,
        int barCount)
    {
        IReadOnlyList<Bar> historicalWindow =
            await GetSymbolBarsAsync(
                symbolConfiguration,
                dataLoader,
                warmupStart,
                visibleEnd);
        // Keeps the newest barCount bars; a shorter window returns every bar it holds.
        return [.. historicalWindow.TakeLast(barCount)];
    }

    /// <summary>
    /// Fails when the guard is active and a timestamp lies beyond the last
    /// observed data timestamp.
    /// </summary>
    private void ThrowIfPastObservedData(DateTime? timestamp = null)
    {
        // A null timestamp or a null aab makes the lifted comparison false, so nothing is thrown.
        if (aaa && timestamp > aab)
        {
            throw new q();
        }
    }

    private void DisposeSymbolStates()
    {
        zz = null;
        aaa = false;
        aac = false;
        aab = null;
        aad = false;
        aae.Clear();
        aaf = null;
        aag = false;
        foreach (var quotePool in zu.Values)
        {
            // Each pool's A() is awaited to completion, one pool at a time, before zu is cleared.
            quotePool.A().AsTask().GetAwaiter().GetResult();
        }
        zu.Clear();
        zv = null;
        zx.Clear();
    }

    /// <summary>Feeds one received live quote into a currency pool.</summary>
    public void ObserveLiveCurrencyQuote(Tick quote)
    {
        this.C();
        // Quotes cannot be fed until ye exists.
        if (ye is null)
        {
            throw new InvalidOperationException(
                "The currency service is created before its live dependency exchanges are observed.");
        }

        ye.A(quote);
    }

    /// <summary>
    /// Feeds an already-received currency history chunk into the deferred
    /// currency pools. The history must end at the UTC time
    /// <paramref name="throughUtc"/> and hold no later quote.
    /// </summary>
    public void MergeLiveCurrencyHistory(
        IReadOnlyList<Tick> quotes,
        DateTime throughUtc)
    {
        this.C();
        // Local and Unspecified kinds are rejected even when the clock value is the same.
        if (throughUtc.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException(
                "Live currency history must end at a UTC time and contain no quote after its declared end.");
        }

        // A quote stamped exactly at throughUtc is accepted; only later ones are rejected. An
        // empty list passes.
        if (quotes.Any(quote => quote.ExchangeTime > throughUtc))
        {
            throw new ArgumentException(
                "Live currency history must end at a UTC time and contain no quote after its declared end.");
        }
        // Checked after the arguments, so argument errors are reported first.
        _ = ye ?? throw new InvalidOperationException(
            "Deferred live currency pools are not available.");
        ye.A(quotes);
    }

    /// <summary>
    /// Requires the currency conversions that a live fill of the symbol
    /// needs at the given time.
    /// </summary>
    public void RequireLiveCurrencyTradingReady(
        Symbol symbol,
        DateTime timestamp)
    {
        this.C();
        // Single throws when the symbol or its execution account is missing or configured twice.
        SymbolConfig instrumentConfiguration =
            xp.Symbols.Single(candidate =>
                candidate.Symbol == symbol);
        ExecutionAccountConfig executionAccount =
            xp.ExecutionAccounts.Single(candidate =>
                candidate.Account == symbol.ExecutionAccount);
        var quoteRequirements = ye;
        // Without ye, no conversion is required and the method returns without error.
        if (quoteRequirements is not null)
        {
            // Profit currency defaults to the account currency. Two hops are required: profit to
            // account currency, then account to reporting currency.
            quoteRequirements.a(
                instrumentConfiguration.ProfitCurrency
                    ?? executionAccount.AccountCurrency,
                executionAccount.AccountCurrency,
                timestamp);
            quoteRequirements.a(
                executionAccount.AccountCurrency,
                xp.PortfolioReportingCurrency,
                timestamp);
            // A commission conversion is required only when the schedule has components.
            if (instrumentConfiguration.CommissionSchedule.Components.Count > 0)
            {
                quoteRequirements.a(
                    instrumentConfiguration.CommissionCurrency
                        ?? executionAccount.AccountCurrency,
                    executionAccount.AccountCurrency,
                    timestamp);
            }
        }
    }

    /// <summary>
    /// Determines whether a live instrument's market is currently open.
    /// An instrument without an open function or a session schedule is
    /// treated as open.
    /// </summary>
    private bool IsLiveInstrumentMarketOpen(
        Symbol symbol,
        DateTime timestamp)
    {
        // An unconfigured symbol yields no function and falls through to the schedule lookup. A
        // configured function overrides any schedule.
        Func<DateTime, bool>? authoritativeOpenFunction =
            xp.Symbols.FirstOrDefault(candidate =>
                candidate.Symbol == symbol)?.LiveCurrencyMarketOpenFunction;
        if (authoritativeOpenFunction is not null)
        {
            return authoritativeOpenFunction(timestamp);
        }

        // A symbol without a schedule counts as open.
        return !xl.TryGetValue(
                symbol,
                out MarketSchedule? schedule) ||
            schedule.IsMarketOpen(symbol.Ticker, timestamp);
    }
}
