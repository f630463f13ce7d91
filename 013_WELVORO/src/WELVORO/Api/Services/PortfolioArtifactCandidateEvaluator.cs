/*
 * Validates saved strategy backtests and turns them into inputs for portfolio evaluation.
 * CaptureSource stores each strategy's run manifest, result and per-instrument descriptors in the
 * sourcesByStrategyId and resultsByStrategyId maps, keyed by strategy id. LoadBarsAsync reads
 * those stored entries, so CaptureSource must run first for a strategy. CreateStrategySlice checks
 * a result and uses CreateSourceTrade to turn it into a portfolio slice, and BuildAlignedReturns
 * places slices on one shared timestamp grid. The forward-artifact validators check finalist
 * backtests against the requests that produced them. CollectRiskViolations and
 * ValidateEquitySeries check final weights and output series.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using WELVORO.Api;
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine;
using WELVORO.Engine.Portfolio;
using WELVORO.Optimization.Portfolio;
using Analytics.Series;
using App.Conversion;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

public sealed partial class PortfolioArtifactCandidateEvaluator : IPortfolioCandidateEvaluator
{
    private readonly string? mainDbPath; private readonly ILogger<PortfolioArtifactCandidateEvaluator> logger;
    /// <summary>
    /// Optional. When it is null, LoadSourceResultAsync returns null, and LoadBarsAsync throws for
    /// any strategy that names both a source optimization and a source backtest.
    /// </summary>
    private readonly OptimizationResultSerializer? optimizationResultSerializer;
    private readonly IPortfolioOptimizationNativeWorkloadProtection? nativeWorkloadProtection;
    /// <summary>
    /// One engine instance is created with the evaluator and kept for its whole lifetime.
    /// </summary>
    private readonly PortfolioBacktestEngine engine = new();
    private PreparedPortfolioBacktestData? preparedData;
    private FactorRiskStoredSnapshot? factorRiskSnapshot;

    /// <summary>
    /// Stores one strategy's manifest, standalone SQLite path and instrument descriptors under its
    /// StrategyId, and stores its result in a second map. A later call with the same id replaces
    /// both earlier entries. Throws before either map is written if the manifest is missing, if it
    /// has no instruments, or if any instrument fails the hash preconditions.
    /// </summary>
    private void CaptureSource(
        StrategyOptimizationSpec strategy,
        BacktestResultResponse result,
        string standaloneSqlitePath)
    {
        var manifest = result.RunManifest
            ?? throw new InvalidDataException(
                $"Portfolio strategy '{strategy.StrategyId}' has no run manifest.");

        // ToDictionary throws on a repeated account id. The indexer below throws
        // KeyNotFoundException when an instrument names an account that is not in this list.
        var executionAccounts = manifest.Request.ExecutionAccounts.ToDictionary(
            account => account.Id,
            StringComparer.Ordinal);
        // Fingerprints are keyed by instrument id. GetValueOrDefault returns null for an
        // instrument with no fingerprint, and ComputeInputHash accepts that only for the Tick
        // venue.
        var marketData = manifest.MarketDataArtifacts.ToDictionary(
            value => value.InstrumentId,
            StringComparer.Ordinal);
        // SourceResolution falls back to DataResolution when the instrument does not set it.
        // ComputeInputHash still reads the instrument's own SourceResolution.
        var instruments = manifest.Request.Instruments.Select(instrument => new
            PortfolioArtifactInstrumentDescriptor
        {
            InstrumentId = instrument.Id,
            InstrumentSymbol = instrument.Symbol,
            DataFeedId = instrument.DataFeedId,
            DataFeedAccountId = instrument.DataFeedAccountId,
            DataFidelity = instrument.DataFidelity,
            DataResolution = instrument.DataResolution,
            Role = instrument.Role,
            HistoricalAdjustmentMode = instrument.HistoricalAdjustmentMode,
            SourceResolution = instrument.SourceResolution ?? instrument.DataResolution,
            Instrument = instrument,
            ExecutionAccount = executionAccounts[instrument.ExecutionAccountId],
            MarketDataIdentity = ComputeInputHash(manifest.Request, instrument, marketData.GetValueOrDefault(instrument.Id))
        }).ToList();
        // This check runs after the projection, so ComputeInputHash has already run, and possibly
        // thrown, for every instrument that was listed.
        if (instruments.Count == 0)
            throw new InvalidDataException(
                $"Portfolio strategy '{strategy.StrategyId}' has no requested instruments.");

        sourcesByStrategyId[strategy.StrategyId] = new ArtifactEntry(
            strategy,
            manifest,
            standaloneSqlitePath,
            new PortfolioStrategyArtifactDescriptor
            {
                StrategyId = strategy.StrategyId,
                StrategyType = strategy.StrategyType,
                SourceOptimizationId = strategy.SourceOptimizationId,
                SourceBacktestId = strategy.SourceBacktestId,
                SourceResultPath = standaloneSqlitePath,
                PortfolioReportingCurrency = manifest.Request.PortfolioReportingCurrency!,
                PrimaryInstrumentId = manifest.Request.PrimaryInstrumentId,
                Instruments = instruments
            });
        resultsByStrategyId[strategy.StrategyId] = result;
    }

    /// <summary>
    /// Builds a lowercase hex SHA-256 identity of one instrument's market-data inputs: venue,
    /// account, adjustment, resolution, simulation settings and fingerprint fields. A fingerprint
    /// is required exactly when the normalized venue is not "Tick".
    /// </summary>
    internal static string ComputeInputHash(
        BacktestRequest request,
        BacktestInstrumentRequest instrument,
        BacktestMarketDataFingerprint? fingerprint)
    {
        var venue = TradingVenueIds.Normalize(instrument.DataFeedId);
        bool tick = string.Equals(venue, "Tick", StringComparison.Ordinal);
        // This condition is true in the two invalid cases: a Tick venue that carries a
        // fingerprint, or a non-Tick venue that lacks one. For example, a venue normalized to
        // "Tick" with a fingerprint reaches the first throw.
        if (tick == (fingerprint is not null))
        {
            if (tick)
                throw new InvalidDataException(
                    $"Portfolio instrument '{instrument.Id}' must not carry a market-data fingerprint.");
            throw new InvalidDataException(
                $"Portfolio instrument '{instrument.Id}' has no market-data fingerprint.");
        }
        // Reached with a non-null fingerprint only for non-Tick venues. Validation happens before
        // any fingerprint field is hashed.
        if (fingerprint is not null)
            BacktestMarketDataProvenance.ValidateFingerprint(fingerprint);
        // The order of the parts is part of the identity. Reordering, adding or removing a part
        // changes every stored hash. Missing optional values become empty strings, and timestamps
        // use the invariant round-trip "O" format, so the text does not depend on culture.
        var parts = new[]
        {
            venue, instrument.DataFeedAccountId ?? string.Empty,
            instrument.HistoricalAdjustmentMode,
            Timeframe.Parse(instrument.SourceResolution).ToString(),
            instrument.SimulationMode ?? string.Empty,
            request.SimulationSeed?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            request.SimulationStartTimeUtc?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
            fingerprint?.Sha256 ?? string.Empty,
            fingerprint?.RecordCount.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            fingerprint?.FirstTimestampUtc.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
            fingerprint?.LastTimestampUtc.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
            fingerprint?.SourceResolution ?? string.Empty,
            fingerprint?.FileFormat ?? string.Empty,
            fingerprint?.Schema ?? string.Empty
        };
        var builder = new StringBuilder();
        // Each part is written with a length prefix so boundaries cannot blur. For example, parts
        // "ab","c" give "2:ab1:c", while "a","bc" give "1:a2:bc", and the two hash differently.
        foreach (var value in parts) builder.Append(value!.Length).Append(':').Append(value);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).ToLowerInvariant();
    }

    /// <summary>
    /// Reads every bar payload for one instrument at its DataResolution from a standalone SQLite
    /// file. The connection opens only if the file exists, and the file must pass an integrity
    /// check. Payload rows are read in OpenTimeUtc order and concatenated.
    /// </summary>
    private static List<BarDto> LoadSelectedBars(
        string sourcePath,
        BacktestInstrumentRequest source)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("Portfolio market-data SQLite source was not found.", sourcePath);
        using var connection = SqliteSchemaChecker.OpenConnection(sourcePath);
        using (var integrity = connection.CreateCommand())
        {
            // With the argument 1, SQLite reports at most one problem. A clean database returns
            // the single text "ok", and anything else, including a null, is treated as corruption.
            integrity.CommandText = "PRAGMA integrity_check(1);";
            if (!string.Equals(integrity.ExecuteScalar() as string, "ok", StringComparison.Ordinal))
                throw new InvalidDataException(
                    "Portfolio market-data SQLite source failed integrity_check: " +
                    sourcePath);
        }
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT IntervalPayloadGzip FROM OHLCV_Data
            WHERE Symbol = @Symbol AND Timeframe = @Timeframe ORDER BY OpenTimeUtc
            """;
        // The Symbol column is matched against the instrument's Id, not its Symbol property.
        command.Parameters.AddWithValue("@Symbol", source.Id);
        // The timeframe is normalized through Timeframe so that it matches the form stored in the
        // OHLCV_Data rows.
        command.Parameters.AddWithValue("@Timeframe",
            Timeframe.Parse(source.DataResolution).ToString());
        using var reader = command.ExecuteReader();
        var selected = new List<BarDto>();
        while (reader.Read())
        {
            // Each row holds a compressed list of bars. A payload that deserializes to null
            // throws, while an empty list is accepted. A file with no matching rows returns an
            // empty list, which is left to the caller's ValidateSelectedBars.
            var bars = SqliteSchemaChecker.ReadCompressedPayload<List<BarDto>>((byte[])reader[0])
                ?? throw new InvalidDataException(
                    $"Portfolio source data '{sourcePath}' contains no bars payload.");
            selected.AddRange(bars);
        }
        return selected;
    }

    /// <summary>
    /// Checks a backtest result for internal consistency and converts it into a
    /// StrategyBacktestSlice. The checks run in order: source identity, shared curve validation,
    /// the opening timestamp, point count, positive equity, strictly ascending time, final equity,
    /// total return, the trade list and closed-trade count. Any failure throws
    /// InvalidDataException, or whatever the called validators throw.
    /// </summary>
    private StrategyBacktestSlice CreateStrategySlice(
        StrategyOptimizationSpec strategy,
        BacktestResultResponse result)
    {
        ValidateSourceIdentity(strategy, result);
        BacktestResultValidator.ValidateEquityCurve(result);
        var sourceCurve = result.EquityCurve;
        // The ascending loop below would also reject a repeated first timestamp. This earlier
        // check gives that specific case its own message.
        if (sourceCurve is not null && sourceCurve.Count >= 2 &&
            sourceCurve[0].Timestamp == sourceCurve[1].Timestamp)
            throw new InvalidDataException(
                $"Portfolio strategy '{strategy.StrategyId}' equity curve repeats its opening timestamp.");
        // Only the timestamp and equity of each point are copied into the portfolio curve.
        var equityCurve = result.EquityCurve?
            .Select(point => new PortfolioEquityPoint
            {
                Timestamp = point.Timestamp,
                Equity = point.Equity
            })
            .ToList();
        if (equityCurve is null || equityCurve.Count < 2)
            throw new InvalidDataException(
                $"Portfolio strategy '{strategy.StrategyId}' has fewer than two equity observations.");
        if (result.StartingEquity <= 0m)
            throw new InvalidDataException(
                $"Portfolio strategy '{strategy.StrategyId}' has a non-positive starting equity.");
        if (equityCurve.Any(point => point.Equity <= 0m))
            throw new InvalidDataException(
                $"Portfolio strategy '{strategy.StrategyId}' equity curve contains a non-positive observation.");
        for (int index = 1; index < equityCurve.Count; index++)
        {
            if (equityCurve[index].Timestamp <= equityCurve[index - 1].Timestamp)
                throw new InvalidDataException(
                    $"Portfolio strategy '{strategy.StrategyId}' equity timestamps are not strictly ascending.");
        }
        var last = equityCurve[^1];
        // Exact decimal equality with no tolerance, so a stored final equity that was rounded
        // differently from the last curve point is rejected.
        if (result.FinalEquity != last.Equity)
            throw new InvalidDataException(
                $"Portfolio strategy '{strategy.StrategyId}' final equity does not match its equity curve.");
        // Example: starting equity 10000 and last equity 10250 give (250 / 10000) × 100 = 2.5.
        // TotalReturnPct must be exactly 2.5 in decimal, so any separate rounding of the stored
        // value fails.
        var totalReturnPct = (last.Equity - result.StartingEquity) / result.StartingEquity * 100m;
        if (result.TotalReturnPct != totalReturnPct)
            throw new InvalidDataException(
                $"Portfolio strategy '{strategy.StrategyId}' total return does not match its equity curve.");
        if (result.Trades is null)
            throw new InvalidDataException(
                $"Portfolio strategy '{strategy.StrategyId}' has no trade list.");
        // A result that claims trades but lists none is rejected here, before any trade is
        // converted.
        if (result.TotalTrades > 0 && result.Trades.Count == 0)
            throw new InvalidDataException(
                $"Portfolio strategy '{strategy.StrategyId}' reports trades but contains none.");
        var request = result.RunManifest?.Request
            ?? throw new InvalidDataException(
                $"Portfolio strategy '{strategy.StrategyId}' has no run manifest request.");
        var instruments = request.Instruments.ToDictionary(
            instrument => instrument.Id,
            StringComparer.Ordinal);
        var executionAccounts = request.ExecutionAccounts.ToDictionary(
            account => account.Id,
            StringComparer.Ordinal);
        // The strategy id becomes each trade's Tag. CreateSourceTrade throws on the first invalid
        // trade, so one bad trade rejects the whole strategy.
        var trades = result.Trades
            .Select(trade => CreateSourceTrade(
                trade,
                strategy.StrategyId,
                request.PortfolioReportingCurrency!,
                instruments,
                executionAccounts))
            .ToList();
        // Ids are compared across open and closed trades together. The first repeated id found is
        // reported.
        var duplicate = trades
            .GroupBy(trade => trade.Trade.Id)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
            throw new InvalidDataException(
                $"Portfolio strategy '{strategy.StrategyId}' contains duplicate trade id {duplicate.Key}.");
        // Only closed trades are counted. For example, 5 closed trades plus 1 open trade must
        // match a TotalTrades of 5.
        if (trades.Count(trade => !trade.Trade.IsOpen) != result.TotalTrades)
            throw new InvalidDataException(
                $"Portfolio strategy '{strategy.StrategyId}' closed trade count does not match its total trades.");

        // The summary metrics are copied from the result as they are. Only the total return was
        // checked against the curve above.
        return new StrategyBacktestSlice
        {
            StrategyId = strategy.StrategyId,
            StartingEquity = result.StartingEquity,
            EquityCurve = equityCurve,
            Trades = trades,
            TotalReturnPct = result.TotalReturnPct,
            MaxDrawdownPct = result.MaxDrawdownPct,
            TimeWeightedTradeProfit = result.TimeWeightedTradeProfit,
            WinRate = result.WinRate,
            ProfitFactor = result.ProfitFactor,
            TotalTrades = result.TotalTrades
        };
    }

    /// <summary>
    /// Checks one source trade against the instrument and execution-account maps from its manifest,
    /// then builds a model Trade. A closed trade is closed with its stored exit and net profit, and
    /// currency and account fields are overlaid afterwards. Every failed check throws
    /// InvalidDataException with the trade id where one is known.
    /// </summary>
    private static PortfolioSourceTrade CreateSourceTrade(
        TradeDto trade,
        string tag,
        string reportingCurrency,
        IReadOnlyDictionary<string, BacktestInstrumentRequest> instruments,
        IReadOnlyDictionary<string, BacktestExecutionAccountRequest> executionAccounts)
    {
        if (trade.Id <= 0)
            throw new InvalidDataException("Portfolio source trade has no positive trade id.");
        if (string.IsNullOrWhiteSpace(trade.Symbol))
            throw new InvalidDataException("Portfolio source trade has no symbol.");
        if (string.IsNullOrWhiteSpace(trade.InstrumentId))
            throw new InvalidDataException("Portfolio source trade has no instrument id.");
        if (!instruments.TryGetValue(trade.InstrumentId, out var instrument))
            throw new InvalidDataException(
                $"Portfolio source trade {trade.Id} references unknown instrument '{trade.InstrumentId}'.");
        // Ordinal comparison, so a symbol that differs from the instrument's symbol only in letter
        // case is rejected.
        if (!string.Equals(trade.Symbol, instrument.Symbol, StringComparison.Ordinal))
            throw new InvalidDataException(
                $"Portfolio source trade {trade.Id} symbol does not match instrument '{trade.InstrumentId}'.");
        if (!executionAccounts.TryGetValue(instrument.ExecutionAccountId, out var account))
            throw new InvalidDataException(
                $"Portfolio source trade {trade.Id} instrument '{trade.InstrumentId}' references unknown " +
                $"execution account '{instrument.ExecutionAccountId}'.");
        if (!string.Equals(trade.ExecutionAccountId, account.Id, StringComparison.Ordinal))
            throw new InvalidDataException(
                $"Portfolio source trade {trade.Id} execution account does not match its instrument.");
        if (!string.Equals(trade.AccountCurrency, account.AccountCurrency, StringComparison.Ordinal))
            throw new InvalidDataException(
                $"Portfolio source trade {trade.Id} account currency does not match its execution account.");
        if (string.IsNullOrWhiteSpace(reportingCurrency))
            throw new InvalidDataException("Portfolio source trades require a reporting currency.");
        if (!string.Equals(trade.ReportingCurrency, reportingCurrency, StringComparison.Ordinal))
            throw new InvalidDataException(
                $"Portfolio source trade {trade.Id} reporting currency does not match the portfolio reporting currency.");
        if (trade.Quantity <= 0m)
            throw new InvalidDataException($"Portfolio source trade {trade.Id} has a non-positive quantity.");
        if (trade.EntryPrice <= 0m)
            throw new InvalidDataException($"Portfolio source trade {trade.Id} has a non-positive entry price.");
        if (trade.EntryTime.Kind != DateTimeKind.Utc)
            throw new InvalidDataException($"Portfolio source trade {trade.Id} entry time is not UTC.");
        // The exit price and exit time must both be present or both be absent. An exit time equal
        // to the entry time is allowed, but one before it is rejected.
        if (trade.ExitPrice.HasValue != trade.ExitTime.HasValue ||
            (trade.ExitTime.HasValue && trade.ExitTime.Value < trade.EntryTime))
            throw new InvalidDataException($"Portfolio source trade {trade.Id} has an inconsistent exit.");
        // IsOpen must be exactly the absence of an exit price. Since price and time were paired
        // above, this also ties IsOpen to the exit time.
        if (trade.IsOpen != !trade.ExitPrice.HasValue)
            throw new InvalidDataException($"Portfolio source trade {trade.Id} open state does not match its exit.");
        if (!trade.IsOpen)
        {
            if (trade.ExitPrice!.Value <= 0m)
                throw new InvalidDataException($"Portfolio source trade {trade.Id} has a non-positive exit price.");
            if (trade.ExitTime!.Value.Kind != DateTimeKind.Utc)
                throw new InvalidDataException($"Portfolio source trade {trade.Id} exit time is not UTC.");
            // A closed trade must carry all four profit values. The next branch forbids all four
            // on an open trade.
            if (!trade.GrossProfitAccountCurrency.HasValue ||
                !trade.NetProfitAccountCurrency.HasValue ||
                !trade.GrossProfitReportingCurrency.HasValue ||
                !trade.NetProfitReportingCurrency.HasValue)
                throw new InvalidDataException($"Portfolio source trade {trade.Id} is closed without realized profit.");
        }
        else if (trade.GrossProfitAccountCurrency.HasValue ||
            trade.NetProfitAccountCurrency.HasValue ||
            trade.GrossProfitReportingCurrency.HasValue ||
            trade.NetProfitReportingCurrency.HasValue)
            throw new InvalidDataException($"Portfolio source trade {trade.Id} is open but carries realized profit.");

        // Lifted nullable arithmetic: on an open trade the gross profit is null, so the expected
        // value is null and matches the null net profit. On a closed trade, for example, gross
        // 120, commission 5 and swap -2 must give a net of exactly 113.
        var expectedNetProfit = trade.GrossProfitAccountCurrency - trade.CommissionAccountCurrency +
            trade.SwapAccountCurrency;
        if (trade.NetProfitAccountCurrency != expectedNetProfit)
            throw new InvalidDataException(
                $"Portfolio source trade {trade.Id} net profit does not equal gross profit less commission plus swap.");
        // The same identity is checked independently in the reporting currency. Each currency must
        // balance on its own.
        var expectedNetProfitReporting = trade.GrossProfitReportingCurrency - trade.CommissionReportingCurrency +
            trade.SwapReportingCurrency;
        if (trade.NetProfitReportingCurrency != expectedNetProfitReporting)
            throw new InvalidDataException(
                $"Portfolio source trade {trade.Id} reporting net profit does not equal gross profit less commission plus swap.");

        if (!TradingVenueIds.TryNormalize(instrument.DataFeedId, out var venue))
            throw new InvalidDataException(
                $"Portfolio source trade {trade.Id} instrument '{trade.InstrumentId}' has an unknown data feed.");
        // Futures venues resolve the symbol through the venue-specific resolver, and other venues
        // parse it directly.
        var symbol = TradingVenueIds.IsFuturesVenue(venue)
            ? TradingVenueSymbolResolver.ResolveForDataFeed(trade.Symbol, venue)
            : Symbol.Parse(trade.Symbol);
        TradeDirection direction;
        // Exact, case-sensitive strings. Any other spelling, including "long", throws.
        if (trade.Direction == "Long")
            direction = TradeDirection.Long;
        else if (trade.Direction == "Short")
            direction = TradeDirection.Short;
        else
            throw new InvalidDataException($"Portfolio source trade direction '{trade.Direction}' is not supported.");

        var modelTrade = new Trade(symbol, direction, trade.EntryTime, trade.EntryPrice, trade.Quantity, 1m);
        // Open trades keep the unclosed model. Closed trades pass the account-currency commission
        // and the stored account-currency net profit into Close.
        if (!trade.IsOpen)
        {
            decimal netProfit = trade.NetProfitAccountCurrency!.Value;
            modelTrade = modelTrade.Close(
                trade.ExitPrice!.Value,
                trade.ExitTime!.Value,
                trade.CommissionAccountCurrency,
                null,
                netProfit);
        }
        // The with-expression runs after Close, so the id, tag, commission, swap and currency
        // fields always come from the source trade, whatever Close set for them.
        modelTrade = modelTrade with
        {
            Id = trade.Id,
            Tag = tag,
            Commission = trade.CommissionAccountCurrency,
            CommissionReportingCurrency = trade.CommissionReportingCurrency,
            Swap = trade.SwapAccountCurrency,
            SwapReportingCurrency = trade.SwapReportingCurrency,
            ExecutionAccountId = trade.ExecutionAccountId,
            AccountCurrency = trade.AccountCurrency,
            ReportingCurrency = trade.ReportingCurrency,
            GrossProfitReportingCurrency = trade.GrossProfitReportingCurrency,
            NetProfitReportingCurrency = trade.NetProfitReportingCurrency
        };
        // Broker identity comes from the execution account found through the instrument, which was
        // checked above to match the trade's own account id.
        return new PortfolioSourceTrade
        {
            Trade = modelTrade,
            InstrumentId = instrument.Id,
            InstrumentSymbol = instrument.Symbol,
            ExecutionAccountId = account.Id,
            BrokerId = account.BrokerId,
            BrokerAccountId = account.BrokerAccountId,
            ReportingCurrency = reportingCurrency,
            GrossProfitReportingCurrency = trade.GrossProfitReportingCurrency,
            NetProfitReportingCurrency = trade.NetProfitReportingCurrency
        };
    }

    /// <summary>
    /// Puts every slice on the sorted union of all their timestamps and returns simple per-step
    /// returns for each strategy. Equity is carried forward between a strategy's own points. Before
    /// its first point, a strategy uses StartingEquity.
    /// </summary>
    private static Dictionary<string, List<(DateTime Timestamp, decimal Return)>> BuildAlignedReturns(
        IEnumerable<StrategyBacktestSlice> slices)
    {
        var sliceList = slices.ToList();
        // ToDictionary throws if two slices share a strategy id.
        var curves = sliceList.ToDictionary(
            slice => slice.StrategyId,
            slice => slice.EquityCurve,
            StringComparer.Ordinal);
        var timestamps = curves.Values
            .SelectMany(curve => curve)
            .Select(point => point.Timestamp)
            .Distinct()
            .Order()
            .ToArray();
        var returns = new Dictionary<string, List<(DateTime Timestamp, decimal Return)>>(StringComparer.Ordinal);
        foreach (var slice in sliceList)
        {
            var curve = curves[slice.StrategyId];
            var equity = new decimal[timestamps.Length];
            int pointIndex = 0;
            decimal current = slice.StartingEquity;
            for (int timestampIndex = 0; timestampIndex < timestamps.Length; timestampIndex++)
            {
                // Takes the latest point at or before each grid time. The single forward pass over
                // the curve assumes its timestamps ascend, which CreateStrategySlice enforces.
                while (pointIndex < curve.Count && curve[pointIndex].Timestamp <= timestamps[timestampIndex])
                {
                    current = curve[pointIndex].Equity;
                    pointIndex++;
                }
                equity[timestampIndex] = current;
            }

            // A grid of n timestamps gives n − 1 returns, each stamped with the later time. The
            // first grid time has no return, and a single shared timestamp gives an empty list.
            var strategyReturns = new List<(DateTime Timestamp, decimal Return)>(Math.Max(0, timestamps.Length - 1));
            for (int index = 1; index < timestamps.Length; index++)
            {
                var previous = equity[index - 1];
                // Prevents division by zero and sign flips when a carried equity or the starting
                // equity is not positive.
                if (previous <= 0m)
                    throw new InvalidDataException(
                        $"Strategy '{slice.StrategyId}' has a non-positive aligned equity observation.");
                strategyReturns.Add((timestamps[index], (equity[index] - previous) / previous));
            }
            returns.Add(slice.StrategyId, strategyReturns);
        }
        return returns;
    }

    /// <summary>
    /// Loads the bars for one captured strategy and one of its requested instruments. When the
    /// strategy names both a source optimization and a source backtest, the serializer supplies
    /// them, filtered to the instrument. Otherwise they are read from the strategy's standalone
    /// SQLite file. The bars are checked by ValidateSelectedBars and returned sorted by Timestamp.
    /// </summary>
    private async Task<IReadOnlyList<BarDto>> LoadBarsAsync(
        string strategyId,
        string instrumentId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(strategyId);
        ArgumentException.ThrowIfNullOrWhiteSpace(instrumentId);
        // Strategies that were never passed to CaptureSource fail here.
        if (!sourcesByStrategyId.TryGetValue(strategyId, out var entry))
            throw new KeyNotFoundException(
                $"Portfolio strategy '{strategyId}' has no captured source.");
        // SingleOrDefault throws InvalidOperationException if the manifest lists the instrument id
        // more than once. A missing id becomes KeyNotFoundException.
        var instrument = entry.Manifest.Request.Instruments
            .SingleOrDefault(value => string.Equals(value.Id, instrumentId, StringComparison.Ordinal))
            ?? throw new KeyNotFoundException(
                $"Portfolio strategy '{strategyId}' has no requested instrument '{instrumentId}'.");

        List<BarDto> bars;
        if (!string.IsNullOrWhiteSpace(entry.Strategy.SourceOptimizationId) &&
            !string.IsNullOrWhiteSpace(entry.Strategy.SourceBacktestId))
        {
            if (optimizationResultSerializer is null)
                throw new InvalidOperationException(
                    $"Portfolio strategy '{strategyId}' requires an optimization result serializer.");
            var loaded = await optimizationResultSerializer.LoadBacktestBarsAsync(
                entry.Strategy.SourceOptimizationId,
                entry.Strategy.SourceBacktestId,
                entry.Manifest).ConfigureAwait(false);
            // A null result from the serializer throws. Otherwise only the bars whose InstrumentId
            // matches exactly are kept.
            bars = (loaded ?? throw new InvalidDataException(
                    $"Portfolio strategy '{strategyId}' source optimization contains no bars."))
                .Where(bar => string.Equals(bar.InstrumentId, instrumentId, StringComparison.Ordinal))
                .ToList();
        }
        else
        {
            bars = LoadSelectedBars(
                entry.StandaloneSqlitePath ?? throw new InvalidDataException(
                    $"Portfolio strategy '{strategyId}' has no standalone SQLite source."),
                instrument);
        }

        ValidateSelectedBars(strategyId, instrument, bars);
        // The sort happens after validation, so the caller receives bars in timestamp order
        // whatever order the source used. OrderBy keeps equal timestamps in their loaded order.
        return bars.OrderBy(bar => bar.Timestamp).ToList();
    }

    /// <summary>
    /// Returns null, without loading anything, when either source id is blank or no serializer is
    /// configured. Otherwise it returns whatever the serializer loads.
    /// </summary>
    private async Task<BacktestResultResponse?> LoadSourceResultAsync(
        StrategyOptimizationSpec strategy)
    {
        if (string.IsNullOrWhiteSpace(strategy.SourceOptimizationId) ||
            string.IsNullOrWhiteSpace(strategy.SourceBacktestId) ||
            optimizationResultSerializer is null)
            return null;
        return await optimizationResultSerializer.LoadOptimizationBacktestAsync(
            strategy.SourceOptimizationId,
            strategy.SourceBacktestId).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a copy of the source parameters in which each non-null value that has a same-named
    /// range is converted with that range's ConvertFixedValue. Names without a range, null values,
    /// and values whose conversion throws one of the four caught exception types keep their source
    /// value. A null source dictionary gives an empty result.
    /// </summary>
    internal static Dictionary<string, object?> ResolveStrategyParameters(
        StrategyOptimizationSpec strategy,
        IReadOnlyDictionary<string, object?> sourceParameters)
    {
        var resolved = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (sourceParameters is null) return resolved;
        // When several ranges share a name, the last one declared is used.
        var rangesByName = strategy.ParameterRanges.GroupBy(value => value.Name, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);
        foreach (var (name, value) in sourceParameters)
        {
            if (value is not null &&
                rangesByName.TryGetValue(name, out var range))
            {
                try
                {
                    resolved[name] = range.ConvertFixedValue(value);
                    continue;
                }
                catch (Exception exception) when (exception is ArgumentException or FormatException or
                    InvalidCastException or OverflowException)
                {
                    // Keep the source value unchanged.
                }
            }
            resolved[name] = value;
        }
        return resolved;
    }

    /// <summary>
    /// Succeeds only when a range allows exactly one value. That is either a single discrete value,
    /// or a non-Bool range whose Min equals its Max. For example, Min 14 and Max 14 yield the
    /// converted 14, while Min 10 and Max 20, two discrete values, or a missing bound return false
    /// with a null value.
    /// </summary>
    private static bool TryCreateDiscreteParameterValue(
        OptimizationParameterRange range,
        out object? value)
    {
        var values = range.DiscreteValues;
        if (values is not null && values.Count > 0)
        {
            if (values.Count == 1)
            {
                value = ConvertDiscreteParameterValue(range, values[0]);
                return true;
            }
            value = null;
            return false;
        }

        // A Bool range without discrete values is never treated as fixed, whatever its Min and
        // Max.
        if (range.ParameterType == "Bool")
        {
            value = null;
            return false;
        }

        if (range.Min is not decimal minimum || range.Max is not decimal maximum)
        {
            value = null;
            return false;
        }
        if (minimum != maximum)
        {
            value = null;
            return false;
        }

        value = ConvertDiscreteParameterValue(range, minimum);
        return true;
    }

    /// <summary>
    /// Checks that a forward optimization ran on the portfolio request's exact date window and
    /// reporting currency. It then hands the forward request's instruments and primary instrument
    /// to BindForwardInstruments, with a caption that names the forward id.
    /// </summary>
    private static void BindForwardArtifact(
        PortfolioOptimizationRequest request,
        StrategyOptimizationSpec strategy,
        OptimizationResultResponse forward)
    {
        var forwardRequest = forward.Request;
        if (forwardRequest.StartDate != request.StartDate ||
            forwardRequest.EndDate != request.EndDate)
            throw new InvalidOperationException(
                $"Portfolio finalist '{forward.Id}' window {forwardRequest.StartDate:O}->" +
                $"{forwardRequest.EndDate:O} did not match requested {request.StartDate:O}->" +
                $"{request.EndDate:O}.");
        if (!string.Equals(
                forwardRequest.PortfolioReportingCurrency,
                request.PortfolioReportingCurrency,
                StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Portfolio finalist '{forward.Id}' PortfolioReportingCurrency was not preserved; requested " +
                $"'{request.PortfolioReportingCurrency}', observed '{forwardRequest.PortfolioReportingCurrency}'.");
        BindForwardInstruments(
            strategy,
            forwardRequest.Instruments,
            forwardRequest.PrimaryInstrumentId,
            $"Portfolio finalist forward request '{forward.Id}'");
    }

    /// <summary>
    /// Compares a forward backtest's saved manifest with the request of the forward optimization
    /// that produced it. Ownership and parameter mismatches have their own message. Every other
    /// mismatch (algorithm, window, currency, primary instrument, margin schedules, execution
    /// accounts, managed engine runtime) shares one message.
    /// </summary>
    private static void ValidateForwardManifest(
        StrategyOptimizationSpec strategy,
        OptimizationResultResponse forward,
        BacktestResultResponse forwardBacktest)
    {
        var manifest = forwardBacktest.RunManifest ?? throw new InvalidDataException(
            "Portfolio finalist forward backtest has no saved run manifest.");
        var request = forward.Request;
        if (!string.Equals(forwardBacktest.Id, strategy.SourceBacktestId, StringComparison.Ordinal))
            throw new InvalidDataException(
                "Portfolio finalist forward backtest does not belong to the optimization finalist.");
        if (!string.Equals(manifest.Request.Algorithm, request.Algorithm, StringComparison.Ordinal))
            throw new InvalidDataException(
                "Portfolio finalist forward manifest does not match its request.");
        if (manifest.Request.StartDate != request.StartDate ||
            manifest.Request.EndDate != request.EndDate)
            throw new InvalidDataException(
                "Portfolio finalist forward manifest does not match its request.");
        if (!string.Equals(
                manifest.Request.PortfolioReportingCurrency,
                request.PortfolioReportingCurrency,
                StringComparison.Ordinal))
            throw new InvalidDataException(
                "Portfolio finalist forward manifest does not match its request.");
        if (!string.Equals(
                manifest.Request.PrimaryInstrumentId,
                request.PrimaryInstrumentId,
                StringComparison.Ordinal))
            throw new InvalidDataException(
                "Portfolio finalist forward manifest does not match its request.");
        if (!BacktestRequestNormalizer.AreMarginSchedulesEqual(
                manifest.Request.Instruments,
                request.Instruments))
            throw new InvalidDataException(
                "Portfolio finalist forward manifest does not match its request.");
        // SequenceEqual compares position by position with each element's Equals, so the same
        // accounts in a different order count as a mismatch.
        if (!manifest.Request.ExecutionAccounts.SequenceEqual(
                request.ExecutionAccounts))
            throw new InvalidDataException(
                "Portfolio finalist forward manifest does not match its request.");
        // Only manifests whose effective runtime was the managed engine are accepted.
        if (!string.Equals(
                manifest.EffectiveEngineRuntime,
                OptimizerEngineSelection.Runtime.Managed,
                StringComparison.Ordinal))
            throw new InvalidDataException(
                "Portfolio finalist forward manifest does not match its request.");
        // Stored parameters are resolved against the strategy's ranges before comparison, so
        // values that convert to the expected type are compared in that form.
        if (!ParameterComparer.AreEquivalent(
                BuildExpectedParameters(strategy),
                ResolveStrategyParameters(strategy, forwardBacktest.Parameters)))
            throw new InvalidDataException(
                "Portfolio finalist forward backtest does not belong to the optimization finalist.");
    }

    /// <summary>
    /// Checks a finalist backtest against the portfolio request itself rather than a forward
    /// optimization request. It checks parameters first, then reporting currency and instrument
    /// binding under the caption "portfolio finalist", and finally the backtest's date window.
    /// </summary>
    private static void ValidateForwardArtifact(
        PortfolioOptimizationRequest request,
        StrategyOptimizationSpec strategy,
        BacktestResultResponse forwardBacktest)
    {
        const string caption = "portfolio finalist";
        var manifest = forwardBacktest.RunManifest
            ?? throw new InvalidDataException(
                $"Portfolio finalist source '{strategy.SourceResultPath}' has no run manifest.");
        if (!ParameterComparer.AreEquivalent(
                BuildExpectedParameters(strategy),
                ResolveStrategyParameters(strategy, forwardBacktest.Parameters)))
            throw new InvalidDataException(
                "Portfolio strategy finalist effective parameters do not match the optimization finalist.");
        bool currencyMatches = string.Equals(
            manifest.Request.PortfolioReportingCurrency,
            request.PortfolioReportingCurrency,
            StringComparison.Ordinal);
        if (!currencyMatches)
            throw new InvalidDataException(
                $"Portfolio finalist portfolio currency '{manifest.Request.PortfolioReportingCurrency}' " +
                $"does not match portfolio currency '{request.PortfolioReportingCurrency}'.");
        BindForwardInstruments(
            strategy,
            manifest.Request.Instruments,
            manifest.Request.PrimaryInstrumentId,
            caption);
        ValidateForwardWindow(request, strategy, forwardBacktest);
    }

    /// <summary>
    /// Uses the backtest's own start and end dates and needs exact equality with the request
    /// window. Unlike the manifest checks, a mismatch raises InvalidOperationException.
    /// </summary>
    private static void ValidateForwardWindow(
        PortfolioOptimizationRequest request,
        StrategyOptimizationSpec strategy,
        BacktestResultResponse forwardBacktest)
    {
        if (forwardBacktest.BacktestStartDate != request.StartDate ||
            forwardBacktest.BacktestEndDate != request.EndDate)
            throw new InvalidOperationException(
                $"Portfolio strategy '{strategy.StrategyId}' forward backtest window " +
                $"{forwardBacktest.BacktestStartDate:O}->{forwardBacktest.BacktestEndDate:O} does not match " +
                $"requested finalist window {request.StartDate:O}->{request.EndDate:O}.");
    }

    /// <summary>
    /// Appends violations instead of throwing, and every violation is marked Critical. It reports
    /// weights for unknown strategies, a sum of the known weights that is not 1, and, per selected
    /// strategy, weights outside 0..1, disabling that is not allowed, and weights outside the
    /// strategy's bounds.
    /// </summary>
    internal static void CollectRiskViolations(
        PortfolioOptimizationRequest request,
        IReadOnlyDictionary<string, double> strategyWeights,
        ICollection<RiskViolation> violations)
    {
        var selectedStrategyIds = request.Strategies
            .Select(strategy => strategy.StrategyId)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var extra in strategyWeights.Keys
            .Where(identifier => !selectedStrategyIds.Contains(identifier)))
            violations.Add(new RiskViolation
            {
                Code = "PORTFOLIO_WEIGHT_UNKNOWN_STRATEGY",
                Message = $"Portfolio weight '{extra}' does not identify a selected strategy.",
                Value = strategyWeights[extra],
                Threshold = 0,
                Severity = "Critical"
            });
        // Weights for unknown ids are left out of the sum, so one extra key raises the
        // unknown-strategy violation without also shifting the sum.
        var sum = strategyWeights
            .Where(item => selectedStrategyIds.Contains(item.Key))
            .Sum(item => item.Value);
        // NaN and infinities fail IsFinite. With a tolerance of 1e-9, weights 0.6 and 0.4000000005
        // pass, while 0.6 and 0.41 fail.
        if (!double.IsFinite(sum) || Math.Abs(sum - 1.0) > 1e-9)
            violations.Add(new RiskViolation
            {
                Code = "PORTFOLIO_WEIGHT_SUM_INVALID",
                Message = "Final strategy portfolio weights must sum to 1.0.",
                Value = sum,
                Threshold = 1,
                Severity = "Critical"
            });
        foreach (var strategy in request.Strategies)
        {
            // A selected strategy with no weight entry counts as weight 0, meaning it is disabled.
            var value = strategyWeights.GetValueOrDefault(strategy.StrategyId, 0);
            // A non-finite or out-of-range weight gets only this violation. The continue skips the
            // disable and bounds checks for that strategy.
            if (!double.IsFinite(value) || value < -1e-9 || value > 1.000000001)
            {
                violations.Add(new RiskViolation
                {
                    Code = "PORTFOLIO_WEIGHT_INVALID",
                    Message = $"Strategy '{strategy.StrategyId}' portfolio weight is not a finite weight between 0 and 1.",
                    Value = value,
                    Threshold = 1,
                    Severity = "Critical"
                });
                continue;
            }
            // A weight at or below 1e-9 counts as disabled. It is reported only when the strategy
            // does not allow disabling.
            if (value <= 1e-9 && !strategy.CanBeDisabled)
                violations.Add(new RiskViolation
                {
                    Code = "PORTFOLIO_STRATEGY_CANNOT_BE_DISABLED",
                    Message = $"Strategy '{strategy.StrategyId}' was disabled but CanBeDisabled is false.",
                    Value = value,
                    Threshold = (double)strategy.MinWeight,
                    Severity = "Critical"
                });
            // Disabled strategies skip the bounds check, so a zero weight never reports a
            // MinWeight breach.
            if (value <= 1e-9)
                continue;
            // Bounds are checked with a 1e-9 margin. The threshold reported is the bound that was
            // crossed. For example, with MinWeight 0.1 and MaxWeight 0.5, a weight of 0.05 reports
            // a threshold of 0.1.
            if (value < (double)strategy.MinWeight - 1e-9 || value > (double)strategy.MaxWeight + 1e-9)
                violations.Add(new RiskViolation
                {
                    Code = "PORTFOLIO_WEIGHT_OUTSIDE_STRATEGY_BOUNDS",
                    Message = $"Strategy '{strategy.StrategyId}' weight is outside its minimum and maximum.",
                    Value = value,
                    Threshold = value < (double)strategy.MinWeight
                        ? (double)strategy.MinWeight
                        : (double)strategy.MaxWeight,
                    Severity = "Critical"
                });
        }
    }

    /// <summary>
    /// Checks an equity series declared under the closed-bar timestamp-union contract. Every point
    /// must be positive, stamped in UTC at exactly midnight, and strictly later than the point
    /// before. An empty series passes.
    /// </summary>
    internal static void ValidateEquitySeries(PortfolioEquitySeries series, string source)
    {
        ArgumentNullException.ThrowIfNull(series);
        if (!string.Equals(
                series.SamplingContract,
                PortfolioEquitySeries.ClosedBarMarkOnTimestampUnion,
                StringComparison.Ordinal))
            throw new InvalidDataException(
                $"Portfolio equity series '{source}' must use contract '{PortfolioEquitySeries.ClosedBarMarkOnTimestampUnion}'.");
        DateTime? previous = null;
        foreach (var point in series.Points)
        {
            if (point.Equity <= 0)
                throw new InvalidDataException(
                    $"Portfolio equity series '{source}' contains a non-positive observation.");
            var timestamp = point.Timestamp;
            if (timestamp.Kind != DateTimeKind.Utc)
                throw new InvalidDataException(
                    $"Portfolio equity series '{source}' contains a non-UTC timestamp.");
            // A point stamped at 12:00 UTC fails here even when its date is valid.
            if (timestamp.TimeOfDay != TimeSpan.Zero)
                throw new InvalidDataException(
                    $"Portfolio equity series '{source}' contains a time component where a UTC date was expected.");
            // A repeated day is rejected as well as one that goes backwards.
            if (previous.HasValue && timestamp <= previous.Value)
                throw new InvalidDataException(
                    $"Portfolio equity series '{source}' timestamps are not strictly ascending.");
            previous = timestamp;
        }
    }
}
