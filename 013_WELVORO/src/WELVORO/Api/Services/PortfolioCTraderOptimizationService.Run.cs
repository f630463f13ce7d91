/*
 * Runs cTrader checks of portfolio-optimization candidates as serial background jobs.
 * StartOptimizationAsync validates the request, loads the source run's request and candidate,
 * records the job on disk and in jobs, then chains RunJobAsync onto backgroundTask so each job
 * waits for the one before it. RunJobAsync takes the sleeves one at a time through ResolveRunAsync
 * (reuse, or ProduceRunAsync), LoadRunReport and ReadSleeve, then CombineSleeves builds the
 * portfolio figures; the outcome is always saved, the job signalled terminal and a history update
 * broadcast. DisposeAsync cancels every job and waits on the chain.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Engine;
using WELVORO.Engine.Portfolio;
using WELVORO.Optimization.Portfolio;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// The service's runs: a job reloads a completed portfolio
/// optimization and one of its candidates, backtests each weighted sleeve in cTrader (reusing a
/// report whose marker matches, else running the producer into the job folder and marking the
/// report for reuse), combines the sleeves' cTrader equity with the candidate's weights over daily
/// closes (PortfolioBacktestEngine.ToUtcDailyCloses) and sets the result beside the candidate's own
/// WELVORO figures. Status, request and result go to PortfolioCTraderOptimizationResultSerializer.
/// </summary>
public sealed partial class PortfolioCTraderOptimizationService
{
    /// <summary>
    /// Ids are compared ordinally; lock(jobs) also guards the replacement of backgroundTask.
    /// </summary>
    private readonly ConcurrentDictionary<string, PortfolioCTraderOptimizationJob> jobs = new(StringComparer.Ordinal);
    private readonly ExecutionGate backgroundDispatcher = new();
    /// <summary>
    /// Set to 1 once by DisposeAsync through Interlocked; StartOptimizationAsync refuses new jobs
    /// after that.
    /// </summary>
    private int disposed;

    static PortfolioCTraderOptimizationService()
    {
        SerializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
    }

    public PortfolioCTraderOptimizationService(
        ILogger<PortfolioCTraderOptimizationService> logger,
        PortfolioCTraderOptimizationResultSerializer resultSerializer,
        PortfolioOptimizationResultSerializer portfolioResultSerializer,
        OptimizationResultSerializer optimizationResultSerializer,
        WebSocketHandler webSocketHandler)
    {
        this.logger = logger;
        this.resultSerializer = resultSerializer;
        this.portfolioResultSerializer = portfolioResultSerializer;
        this.optimizationResultSerializer = optimizationResultSerializer;
        this.webSocketHandler = webSocketHandler;
        // The chain starts as a completed task, so the first job begins at once.
        backgroundTask = Task.CompletedTask;
    }

    /// <summary>A snapshot of a job this process holds; null for an unknown or disk-only job.</summary>
    public PortfolioCTraderOptimizationJob? GetJob(string jobId) =>
        jobs.TryGetValue(jobId, out var job) ? CaptureJob(job) : null;

    /// <summary>
    /// Checks the request, reloads the source run and candidate, records the job as Running and
    /// starts it in the background; jobs run one after another.
    /// </summary>
    public async Task<PortfolioCTraderOptimizationJob> StartOptimizationAsync(PortfolioCTraderOptimizationRequest request)
    {
        // The volatile read pairs with the Interlocked exchange in DisposeAsync.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        ValidateRequest(request);
        var producer = IdentifyProducer(request.CTraderBacktestProducer);
        // Both lookups finish before anything is written, so a missing source run or candidate
        // leaves no job record behind.
        var sourceRequest = await portfolioResultSerializer.LoadRequestAsync(request.SourcePortfolioOptimizationId).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("Portfolio optimization '" + request.SourcePortfolioOptimizationId + "' has no recorded request.");
        var source = await FindCandidateAsync(request.SourcePortfolioOptimizationId, request.SourceCandidateId).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("Candidate '" + request.SourceCandidateId + "' was not found in portfolio optimization '" + request.SourcePortfolioOptimizationId + "'.");
        var candidates = BuildCandidates(request, sourceRequest, source);
        // A candidate whose strategies all have zero or no weight fails here, before a job exists.
        if (candidates.Count == 0)
            throw new InvalidDataException("Candidate '" + request.SourceCandidateId + "' holds no weighted strategy.");

        var job = new PortfolioCTraderOptimizationJob(Guid.NewGuid().ToString("n"), request, candidates.Select(candidate => new PortfolioCTraderSleeveState
        {
            StrategyId = candidate.StrategyId,
            StrategyType = candidate.StrategyType,
            Weight = candidate.Weight,
            Status = PortfolioJobStatus.Pending
        }));
        var recorded = new PortfolioCTraderOptimizationRecordedRequest { Request = request, Producer = producer };
        // The Running record, with no completion time and zero finished strategies, is written
        // before the job enters jobs and before any work starts, so a process that stops mid-run
        // still leaves that record on disk.
        await resultSerializer.SaveAsync(job.Id, recorded, null, job.Status, job.StartedAtUtc, null, 0, job.TotalStrategies, null, CancellationToken.None).ConfigureAwait(false);
        jobs[job.Id] = job;
        // The lock makes reading and replacing backgroundTask one step, so two concurrent starts
        // chain one after the other instead of both waiting on the same predecessor and running
        // together.
        lock (jobs)
        {
            var previous = backgroundTask;
            backgroundTask = Task.Run(async () =>
            {
                // Waiting on the previous task serializes jobs: a job's sleeves start only after
                // the preceding job's RunJobAsync returned.
                await previous.ConfigureAwait(false);
                // The source request's StartingCash is both the portfolio's starting cash and the
                // balance each sleeve's report must show.
                await RunJobAsync(job, recorded, new RequestedRun(sourceRequest, sourceRequest.StartingCash), source, candidates).ConfigureAwait(false);
            });
        }

        // The caller gets a snapshot, not the live job that the background task keeps changing.
        return CaptureJob(job);
    }

    private async Task<PortfolioCandidateResult?> FindCandidateAsync(string sourceId, string candidateId)
    {
        const int pageSize = 500;
        // Pages of 500 are read until the candidate appears or the source reports no more; a null
        // page means the source run is unknown. A candidate at position 1,200 is found on the
        // third page, at offset 1,000.
        for (var offset = 0; ; offset += pageSize)
        {
            var page = await portfolioResultSerializer.LoadCandidatesPageAsync(sourceId, offset, pageSize, CancellationToken.None).ConfigureAwait(false);
            if (page is null)
                return null;
            var candidate = page.Candidates.FirstOrDefault(c => string.Equals(c.CandidateId, candidateId, StringComparison.Ordinal));
            if (candidate is not null || !page.HasMore)
                return candidate;
        }
    }

    /// <summary>One sleeve a strategy with a positive weight, in the source request's order, its algo StrategyType.algo under the algos root.</summary>
    private static List<OptimizationCandidate> BuildCandidates(
        PortfolioCTraderOptimizationRequest request, PortfolioOptimizationRequest sourceRequest, PortfolioCandidateResult source)
    {
        var candidates = new List<OptimizationCandidate>();
        foreach (var spec in sourceRequest.Strategies)
        {
            // Strategies missing from the candidate's weights or weighted zero or less get no
            // sleeve, so the job's TotalStrategies counts only positive weights; the rest keep the
            // source request's order.
            if (!source.StrategyWeights.TryGetValue(spec.StrategyId, out var weight) || weight <= 0d)
                continue;
            var instrument = ResolveInstrument(spec);
            // Parameters default to an empty set when the candidate recorded none; the algo path
            // is the full algos root plus StrategyType and ".algo", so root "algos" and type
            // "MeanRevert" give the full path of algos/MeanRevert.algo.
            candidates.Add(new OptimizationCandidate(
                spec.StrategyId,
                spec.StrategyType,
                spec,
                weight,
                source.StrategyParameters.TryGetValue(spec.StrategyId, out var parameters) ? parameters : new Dictionary<string, object>(),
                instrument.Symbol,
                spec.DataProfile.PrimaryResolution,
                Path.Combine(Path.GetFullPath(request.CTraderAlgosRoot), spec.StrategyType + ".algo"),
                request.DataMode,
                request.SpreadPips,
                request.CommissionRate,
                instrument.Id,
                request.ExecutionAccountId,
                request.BrokerId,
                request.BrokerAccountId,
                request.AccountCurrency,
                sourceRequest.PortfolioReportingCurrency));
        }

        return candidates;
    }

    private async Task RunJobAsync(
        PortfolioCTraderOptimizationJob job,
        PortfolioCTraderOptimizationRecordedRequest recorded,
        RequestedRun requested,
        PortfolioCandidateResult source,
        IReadOnlyList<OptimizationCandidate> candidates)
    {
        // The job's own token; DisposeAsync cancels it, which stops the loop between sleeves and
        // inside a producer run.
        var cancellationToken = job.Cancellation.Token;
        // Stays null unless every sleeve succeeded, so the saved record of a failed or cancelled
        // job has no result.
        PortfolioCTraderOptimizationResult? result = null;
        try
        {
            var strategies = new List<PortfolioCTraderStrategyResult>();
            // Per sleeve: its weight, the starting equity its report shows, its daily closes and
            // its trade totals, all four of which CombineSleeves needs.
            var curves = new List<(double Weight, decimal StartingCash, IReadOnlyList<PortfolioEquityPoint> Daily, SleeveTrades Trades)>();
            foreach (var candidate in candidates)
            {
                // Checked before each sleeve, so a cancellation never starts another producer run.
                cancellationToken.ThrowIfCancellationRequested();
                var (runPath, reused) = await ResolveRunAsync(job, recorded, requested, candidate, cancellationToken).ConfigureAwait(false);
                // Every sleeve's curve starts at the source run's start date, so all sleeves share
                // one starting point.
                var sleeve = ReadSleeve(LoadRunReport(runPath), candidate.StrategyId, requested.SourceRequest.StartDate);
                curves.Add((candidate.Weight, sleeve.Metrics.StartingEquity, PortfolioBacktestEngine.ToUtcDailyCloses(candidate.StrategyId, sleeve.Curve), sleeve.Trades));
                var strategy = new PortfolioCTraderStrategyResult
                {
                    StrategyId = candidate.StrategyId,
                    StrategyType = candidate.StrategyType,
                    Weight = candidate.Weight,
                    ReportPath = runPath,
                    Reused = reused,
                    WelvoroMetrics = source.PerStrategyMetrics.GetValueOrDefault(candidate.StrategyId),
                    CTraderMetrics = sleeve.Metrics
                };
                strategies.Add(strategy);
                // Each sleeve is marked complete as soon as its report is read, so snapshots show
                // progress before the portfolio result exists.
                job.CompleteSleeve(CreateSleeveState(null, strategy));
            }

            // The cTrader portfolio figures start from the same starting cash as the source run,
            // so they sit beside the candidate's WELVORO metrics on equal terms.
            result = new PortfolioCTraderOptimizationResult
            {
                JobId = job.Id,
                Status = PortfolioJobStatus.Completed,
                SourcePortfolioOptimizationId = job.Request.SourcePortfolioOptimizationId,
                SourceCandidateId = job.Request.SourceCandidateId,
                StartedAtUtc = job.StartedAtUtc,
                CompletedAtUtc = DateTime.UtcNow,
                WelvoroMetrics = source.Metrics,
                CTraderMetrics = CombineSleeves(requested.StartingCash, curves),
                StrategyResults = strategies
            };
            job.Complete(PortfolioJobStatus.Completed, result, null);
        }
        catch (Exception exception)
        {
            // An OperationCanceledException counts as a cancellation only when the job's token was
            // cancelled; a producer timeout cancels only its linked token, so a timed-out job is
            // marked Failed and logged.
            var cancelled = exception is OperationCanceledException && cancellationToken.IsCancellationRequested;
            job.Complete(cancelled ? PortfolioJobStatus.Cancelled : PortfolioJobStatus.Failed, null, exception.Message);
            if (!cancelled)
                logger.LogError(exception, "cTrader portfolio optimization {JobId} failed.", job.Id);
        }

        try
        {
            // Saving uses CancellationToken.None, so a cancelled job still records its final
            // status, counts and error.
            await resultSerializer.SaveAsync(job.Id, recorded, result, job.Status, job.StartedAtUtc, job.CompletedAtUtc,
                job.CompletedStrategies, job.TotalStrategies, job.Error, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "cTrader portfolio optimization {JobId} could not be saved.", job.Id);
            // A save failure keeps any result in memory but marks the job PersistenceFailed with
            // the save's error message.
            job.Complete(PortfolioJobStatus.PersistenceFailed, job.Result, exception.Message);
        }

        // Signalled only after the save attempt, so anything waiting on it sees the final status,
        // including PersistenceFailed.
        job.SignalTerminal();
        try
        {
            // A broadcast failure is only logged; the job has already reached its end state.
            await webSocketHandler.BroadcastToAllAsync(new HistoryUpdatedWsMessage { Category = "portfolio-ctrader-optimization", ResourceId = job.Id }).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "The history update of cTrader portfolio optimization {JobId} was not broadcast.", job.Id);
        }
    }

    /// <summary>
    /// With reuse on, the first report under the backtests root whose marker is valid, matches this
    /// sleeve and whose report still hashes as the marker recorded; otherwise the producer runs into the job folder's runs
    /// folder and the new report is marked for later reuse.
    /// </summary>
    private async Task<(string RunPath, bool Reused)> ResolveRunAsync(
        PortfolioCTraderOptimizationJob job,
        PortfolioCTraderOptimizationRecordedRequest recorded,
        RequestedRun requested,
        OptimizationCandidate candidate,
        CancellationToken cancellationToken)
    {
        // The algo is hashed on each resolve and the hash goes into the spec that markers are
        // matched against, so a rebuilt algo with different bytes gives a different spec.
        var algoSha256 = HashFile(candidate.BotProject);
        var request = recorded.Request;
        var spec = BuildOptimizationSpec(null, algoSha256, candidate,
            requested.SourceRequest.StartDate, requested.SourceRequest.EndDate, requested.StartingCash, recorded.Producer);
        if (request.ReuseExistingBacktests && !string.IsNullOrWhiteSpace(request.ExistingBacktestsRoot))
        {
            // Every marker below the backtests root is tried in enumeration order and the first
            // usable one wins; markers are found by the file-name suffix ReuseMarkerFileName.
            foreach (var markerPath in Directory.EnumerateFiles(Path.GetFullPath(request.ExistingBacktestsRoot), "*" + ReuseMarkerFileName, SearchOption.AllDirectories))
            {
                // The report path is the marker path minus that suffix, so a marker sits beside
                // its report and carries the report's full name as its prefix.
                var reportPath = markerPath[..^ReuseMarkerFileName.Length];
                var existing = JsonSerializer.Deserialize<OptimizationSpec>(await File.ReadAllTextAsync(markerPath, cancellationToken).ConfigureAwait(false), SerializerOptions);
                if (existing is null || !File.Exists(reportPath) || !IsValidSpec(existing) || !MatchesSpec(existing, spec))
                    continue;
                var report = LoadRunReport(reportPath);
                // A report changed since its marker was written hashes differently and is skipped.
                if (!string.Equals(existing.ReportSha256, report.Sha256, StringComparison.Ordinal))
                    continue;
                // The report's starting balance is checked as a new marker's would be.
                BuildOptimizationSpec(report, algoSha256, candidate,
                    requested.SourceRequest.StartDate, requested.SourceRequest.EndDate, requested.StartingCash, recorded.Producer);
                return (reportPath, true);
            }
        }

        // New reports go to the job folder's runs folder, one file per strategy id.
        var runsFolder = Path.Combine(resultSerializer.GetJobFolder(job.Id), "runs");
        Directory.CreateDirectory(runsFolder);
        var runPath = Path.Combine(runsFolder, candidate.StrategyId + ".json");
        await ProduceRunAsync(recorded.Producer, JsonSerializer.Serialize(spec, SerializerOptions), runPath, request.TimeoutSeconds, cancellationToken).ConfigureAwait(false);
        // The marker is written only after the producer succeeded, since a failure in
        // ProduceRunAsync throws before this line.
        await WriteReuseMarkerAsync(request.DataMode, candidate, new RunSpec(candidate.BotProject, algoSha256), recorded.Producer, runPath, requested, cancellationToken).ConfigureAwait(false);
        return (runPath, false);
    }

    /// <summary>
    /// A local producer runs as "producer spec.json report.json" and must exit with 0; a sidecar
    /// gets the spec as the body of a POST and answers the report. Either way the run ends at the
    /// request's timeout.
    /// </summary>
    private static async Task ProduceRunAsync(
        CTraderBacktestProducerIdentity producer, string specJson, string runPath, int timeoutSeconds, CancellationToken cancellationToken)
    {
        ValidateProducerIdentity(producer);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source ends the run on either the job's cancellation or the timeout,
        // whichever comes first.
        timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        if (producer.Transport == CTraderBacktestTransport.NativeCli)
        {
            // The spec file goes beside the report: runs/S1.json gets runs/S1.spec.json.
            var specPath = Path.ChangeExtension(runPath, ".spec.json");
            await File.WriteAllTextAsync(specPath, specJson, timeout.Token).ConfigureAwait(false);
            // ArgumentList passes each path as one argument and no shell is used, so paths with
            // spaces need no quoting.
            using var process = Process.Start(new ProcessStartInfo(producer.Reference) { ArgumentList = { specPath, runPath }, UseShellExecute = false })
                ?? throw new InvalidOperationException("The cTrader backtest producer " + producer.Reference + " did not start.");
            try
            {
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // On cancellation or timeout the producer and any children it started are killed
                // before the exception propagates.
                process.Kill(entireProcessTree: true);
                throw;
            }

            // A zero exit code alone is not enough; the report file must exist too.
            if (process.ExitCode != 0 || !File.Exists(runPath))
                throw new InvalidDataException("The cTrader backtest producer exited with " + process.ExitCode.ToString(CultureInfo.InvariantCulture) + " and no report at " + runPath + ".");
            return;
        }

        // The client's own timeout is turned off so the linked token alone bounds the request,
        // including reading the body.
        using var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        using var response = await client.PostAsync(producer.Reference, new StringContent(specJson, Encoding.UTF8, "application/json"), timeout.Token).ConfigureAwait(false);
        // A non-success status throws before anything is written to the report path.
        response.EnsureSuccessStatusCode();
        await File.WriteAllBytesAsync(runPath, await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false), timeout.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Totals over a sleeve's closed trades; GrossLoss is held as a positive amount.
    /// </summary>
    private sealed record SleeveTrades(decimal GrossWin, decimal GrossLoss, int Wins, int Count);

    private sealed record Sleeve(StrategyMetricsSummary Metrics, List<PortfolioEquityPoint> Curve, SleeveTrades Trades);

    /// <summary>
    /// A report's figures and its equity after each closed trade (net profit, else gross), from the
    /// starting cash at the period's start; trades closing at one instant make one point.
    /// </summary>
    private static Sleeve ReadSleeve(RunReport report, string strategyId, DateTime startDate)
    {
        var root = report.Root;
        var startingCash = ReadDecimal(root, "startingCash", report.Path);
        // The curve's first point is the starting cash at the period start, taken as UTC.
        var curve = new List<PortfolioEquityPoint> { new(DateTime.SpecifyKind(startDate, DateTimeKind.Utc), startingCash) };
        decimal equity = startingCash, grossWin = 0m, grossLoss = 0m;
        var wins = 0;
        // Trades are sorted by exit time so equity accumulates in time order; net profit is used
        // unless it is absent or null, then gross profit. Exit times without an offset are read as
        // UTC.
        var closes = root.GetProperty("trades").EnumerateArray()
            .Select(trade => (Exit: DateTime.Parse(trade.GetProperty("exitTimeUtc").GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
                Profit: trade.TryGetProperty("netProfit", out var net) && net.ValueKind != JsonValueKind.Null ? ReadDecimal(trade, "netProfit", report.Path) : ReadDecimal(trade, "grossProfit", report.Path)))
            .OrderBy(trade => trade.Exit)
            .ToList();
        foreach (var (exit, profit) in closes)
        {
            equity += profit;
            // A zero-profit trade is not a win and adds nothing to GrossLoss, yet it counts toward
            // TotalTrades and the win rate's denominator.
            if (profit > 0m) { grossWin += profit; wins++; }
            else grossLoss -= profit;
            var point = new PortfolioEquityPoint(DateTime.SpecifyKind(exit, DateTimeKind.Utc), equity);
            // A close at or before the last point's time overwrites that point's equity. Start
            // 1000, +50 and -20 both at t1, +30 at t2 give points 1000 at the start, 1030 at t1
            // and 1060 at t2, with grossWin 80, grossLoss 20, profit factor 4 and win rate 66.67%.
            if (point.Timestamp <= curve[^1].Timestamp)
                curve[^1] = curve[^1] with { Equity = equity };
            else
                curve.Add(point);
        }

        // Return is 0 for a zero starting balance instead of dividing by zero; 1000 to 1060 gives
        // 6%. Drawdown is taken from the report as written, not from this curve.
        var metrics = new StrategyMetricsSummary
        {
            StrategyId = strategyId,
            StartingEquity = startingCash,
            FinalEquity = equity,
            TotalReturnPct = startingCash == 0m ? 0m : (equity - startingCash) / startingCash * 100m,
            MaxDrawdownPct = ReadDecimal(root, "maxDrawdownPct", report.Path),
            ProfitFactor = ProfitFactor(grossWin, grossLoss, closes.Count),
            WinRate = closes.Count == 0 ? 0m : (decimal)wins / closes.Count * 100m,
            TotalTrades = closes.Count
        };
        return new Sleeve(metrics, curve, new SleeveTrades(grossWin, grossLoss, wins, closes.Count));
    }

    /// <summary>No trades give 0; no losses give decimal.MaxValue when anything was won, as the portfolio engine counts it.</summary>
    private static decimal ProfitFactor(decimal grossWin, decimal grossLoss, int trades) =>
        trades == 0 ? 0m : grossLoss > 0m ? grossWin / grossLoss : grossWin > 0m ? decimal.MaxValue : 0m;

    /// <summary>
    /// The portfolio's equity on each day any sleeve closed: the weight not given to a sleeve stays
    /// cash, each sleeve grows its share by its own return to date (its last daily close carried
    /// forward). Drawdown is the deepest fall from a running peak; trade figures are scaled to
    /// each sleeve's share.
    /// </summary>
    private static PortfolioMetricsSummary CombineSleeves(
        decimal startingCash,
        IReadOnlyList<(double Weight, decimal StartingCash, IReadOnlyList<PortfolioEquityPoint> Daily, SleeveTrades Trades)> sleeves)
    {
        // The days are the union of all sleeves' daily close times, sorted; with no points at all
        // the loop never runs and final equity stays the starting cash.
        var days = sleeves.SelectMany(sleeve => sleeve.Daily.Select(point => point.Timestamp)).Distinct().Order().ToList();
        // Weights are fractions of the portfolio; weights summing to 0.7 leave 0.3 as cash that
        // neither grows nor shrinks.
        var cash = 1m - sleeves.Sum(sleeve => (decimal)sleeve.Weight);
        decimal peak = startingCash, drawdown = 0m, equity = startingCash;
        foreach (var day in days)
        {
            var growth = cash;
            foreach (var sleeve in sleeves)
            {
                var last = sleeve.Daily.LastOrDefault(point => point.Timestamp <= day);
                // A sleeve with no close yet on this day counts at its starting value. With
                // weights 0.4 and 0.3, cash 0.3, sleeve A at 110 on a 100 start and sleeve B not
                // yet closed, growth is 0.3 + 0.44 + 0.3 = 1.04, so 10,000 starting cash gives
                // 10,400.
                growth += (decimal)sleeve.Weight * (last == default ? 1m : last.Equity / sleeve.StartingCash);
            }

            equity = startingCash * growth;
            peak = Math.Max(peak, equity);
            // Drawdown is the fall from the highest equity so far as a percent of that peak: a
            // peak of 10,400 followed by 9,880 gives 5%.
            drawdown = Math.Max(drawdown, peak == 0m ? 0m : (peak - equity) / peak * 100m);
        }

        decimal grossWin = 0m, grossLoss = 0m;
        foreach (var sleeve in sleeves)
        {
            // Each sleeve's trade amounts are scaled from its own starting balance to its share of
            // the portfolio: 10,000 cash, weight 0.4 and a sleeve start of 1,000 give a scale of
            // 4.
            var scale = startingCash * (decimal)sleeve.Weight / sleeve.StartingCash;
            grossWin += sleeve.Trades.GrossWin * scale;
            grossLoss += sleeve.Trades.GrossLoss * scale;
        }

        // Trade counts and wins are summed unscaled, so the win rate weighs every trade alike
        // whatever its sleeve's weight.
        var trades = sleeves.Sum(sleeve => sleeve.Trades.Count);
        return new PortfolioMetricsSummary
        {
            StartingEquity = startingCash,
            FinalEquity = equity,
            TotalReturnPct = startingCash == 0m ? 0m : (equity - startingCash) / startingCash * 100m,
            MaxDrawdownPct = drawdown,
            WinRate = trades == 0 ? 0m : (decimal)sleeves.Sum(sleeve => sleeve.Trades.Wins) / trades * 100m,
            ProfitFactor = ProfitFactor(grossWin, grossLoss, trades),
            TotalTrades = trades
        };
    }

    /// <summary>
    /// Only a JSON number that fits a decimal is accepted; a missing property, a string or null
    /// throws with the property name and file.
    /// </summary>
    private static decimal ReadDecimal(JsonElement element, string name, string path) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number)
            ? number
            : throw new InvalidDataException("Expected a number for " + name + " in " + path + ".");

    /// <summary>A job's sleeve with both sides' return and drawdown; result is the job's result when there is one.</summary>
    private static PortfolioCTraderSleeveState CreateSleeveState(PortfolioCTraderOptimizationResult? result, PortfolioCTraderStrategyResult strategy) => new()
    {
        StrategyId = strategy.StrategyId,
        StrategyType = strategy.StrategyType,
        Weight = strategy.Weight,
        Status = result?.Status ?? PortfolioJobStatus.Completed,
        Reused = strategy.Reused,
        WelvoroReturnPct = strategy.WelvoroMetrics?.TotalReturnPct,
        CTraderReturnPct = strategy.CTraderMetrics?.TotalReturnPct,
        WelvoroDrawdownPct = strategy.WelvoroMetrics?.MaxDrawdownPct,
        CTraderDrawdownPct = strategy.CTraderMetrics?.MaxDrawdownPct
    };

    private static PortfolioCTraderOptimizationJob CaptureJob(PortfolioCTraderOptimizationJob job) => job.GetSnapshot();

    private void RestoreSavedJobs() => ReconcileInterruptedJobs();

    /// <summary>A failed result for a job whose process ended while it ran: no sleeve figures.</summary>
    private static PortfolioCTraderOptimizationResult BuildInterruptedResult(
        PortfolioCTraderOptimizationHistoryEntry reference,
        PortfolioCTraderOptimizationRecordedRequest request,
        DateTime completedAtUtc,
        string error) => new()
    {
        JobId = reference.Id,
        Status = PortfolioJobStatus.Failed,
        SourcePortfolioOptimizationId = request.Request.SourcePortfolioOptimizationId,
        SourceCandidateId = request.Request.SourceCandidateId,
        StartedAtUtc = reference.StartedAtUtc,
        CompletedAtUtc = completedAtUtc,
        Error = error
    };

    /// <summary>The algo must still be the file that was hashed when the run was planned.</summary>
    private static void ValidateRun(RunSpec run)
    {
        // Compares the current file's hash with the one recorded for the run; a missing file fails
        // the same way.
        if (!File.Exists(run.AlgoPath) || !string.Equals(HashFile(run.AlgoPath), run.AlgoSha256, StringComparison.Ordinal))
            throw new InvalidDataException("The cTrader algo " + run.AlgoPath + " changed or is missing.");
    }

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        // Streams the file into SHA-256 and writes lowercase hex, the form IsSha256 accepts.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>The report's bytes as read, hashed, and parsed.</summary>
    private static RunReport LoadRunReport(string runPath)
    {
        // The hash is taken over the exact bytes that are parsed, so a marker's ReportSha256 can
        // be compared with it directly.
        var bytes = File.ReadAllBytes(runPath);
        using var document = JsonDocument.Parse(bytes);
        // Clone detaches the root from the JsonDocument, which is disposed when this method
        // returns.
        return new RunReport(runPath, document.RootElement.Clone(), Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
    }

    /// <summary>
    /// What a sleeve's cTrader run is: the strategy, instrument, algo, data, account, period, cash
    /// and costs, the producer, and the parameters as normalized text. With a report, its hash is
    /// recorded and its starting-balance setting must equal the starting cash.
    /// </summary>
    private static OptimizationSpec BuildOptimizationSpec(
        RunReport? report,
        string algoSha256,
        OptimizationCandidate candidate,
        DateTime startDate,
        DateTime endDate,
        decimal startingCash,
        CTraderBacktestProducerIdentity producer)
    {
        // A spec built for a new run has no report, so nothing is checked and ReportSha256 stays
        // null.
        if (report is not null)
            EnsureReportSetting(report.Root, startingCash, report.Path);
        // Parameter values are turned into text by NormalizeValue and keyed ordinally, so the
        // parameters compare as strings.
        return new OptimizationSpec
        {
            SchemaVersion = 2,
            ReportSha256 = report?.Sha256,
            StrategyId = candidate.StrategyId,
            StrategyType = candidate.StrategyType,
            InstrumentId = candidate.InstrumentId,
            Symbol = candidate.Symbol,
            Period = candidate.Period,
            BotProject = candidate.BotProject,
            AlgoSha256 = algoSha256,
            DataMode = candidate.DataMode,
            ExecutionAccountId = candidate.ExecutionAccountId,
            BrokerId = candidate.BrokerId,
            BrokerAccountId = candidate.BrokerAccountId,
            AccountCurrency = candidate.AccountCurrency,
            ReportingCurrency = candidate.ReportingCurrency,
            StartDateUtc = DateTime.SpecifyKind(startDate, DateTimeKind.Utc),
            EndDateUtc = DateTime.SpecifyKind(endDate, DateTimeKind.Utc),
            StartingCash = startingCash,
            SpreadPips = candidate.SpreadPips ?? 0m,
            CommissionRate = candidate.CommissionRate,
            ProducerTransport = producer.Transport == CTraderBacktestTransport.NativeCli
                ? Resources.ProviderCatalog.LocalProducerTransport()
                : Resources.ProviderCatalog.RemoteProducerTransport(),
            ProducerReference = producer.Reference,
            ProducerCliVersion = producer.CliVersion,
            ProducerCliSha256 = producer.CliSha256,
            Parameters = candidate.Parameters.ToDictionary(parameter => parameter.Key, parameter => NormalizeValue(parameter.Value), StringComparer.Ordinal)
        };
    }

    /// <summary>Text trimmed, numbers as written, true and false as the literals, anything else as its JSON.</summary>
    private static string NormalizeJsonValue(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => (element.GetString() ?? string.Empty).Trim(),
        JsonValueKind.True => Resources.ProviderCatalog.TrueLiteral(),
        JsonValueKind.False => Resources.ProviderCatalog.FalseLiteral(),
        JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
        _ => element.GetRawText(),
    };

    /// <summary>
    /// Exactly 64 characters of digits and lowercase a to f; uppercase hex is rejected, matching
    /// the lowercase form every hash here is written in.
    /// </summary>
    private static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(character => char.IsAsciiDigit(character) || character is >= 'a' and <= 'f');

    /// <summary>
    /// Only absolute http or https URIs with a host pass, so a bare path or a file URI is not taken
    /// as a sidecar.
    /// </summary>
    private static bool IsSidecarEndpoint(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && !string.IsNullOrWhiteSpace(uri.Host);

    /// <summary>The source ids name stored folders, so each must be a plain name.</summary>
    private static void ValidateSourceSelection(PortfolioCTraderOptimizationRequest request)
    {
        foreach (var id in new[] { request.SourcePortfolioOptimizationId, request.SourceCandidateId })
        {
            // Ids with surrounding whitespace, any directory part or a leading dot are refused, so
            // "a/b", "../x" and ".hidden" all throw.
            if (id != id.Trim() || id != Path.GetFileName(id) || id.StartsWith('.'))
                throw new ArgumentException("The source id '" + id + "' is not a plain name.");
        }
    }

    private static void ValidateAlgosRoot(string algosRoot)
    {
        // The root is checked as a full path, so a relative root resolves against the current
        // directory.
        if (string.IsNullOrWhiteSpace(algosRoot) || !Directory.Exists(Path.GetFullPath(algosRoot)))
            throw new DirectoryNotFoundException("The cTrader algos root '" + algosRoot + "' was not found.");
    }

    private static void ValidateDataMode(string dataMode)
    {
        // Only the two data modes the provider catalog names are accepted.
        if (dataMode != Resources.ProviderCatalog.FirstDataMode() && dataMode != Resources.ProviderCatalog.SecondDataMode())
            throw new ArgumentException("The data mode '" + dataMode + "' is not supported.");
    }

    /// <summary>The account the sleeves run on must be named in full; spread and commission may not be negative.</summary>
    private static void ValidateExecutionSettings(PortfolioCTraderOptimizationRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ExecutionAccountId) || string.IsNullOrWhiteSpace(request.BrokerId) ||
            string.IsNullOrWhiteSpace(request.BrokerAccountId) || string.IsNullOrWhiteSpace(request.AccountCurrency))
            throw new ArgumentException("ExecutionAccountId, BrokerId, BrokerAccountId and AccountCurrency are required.");
        if (request.SpreadPips < 0m || request.CommissionRate < 0m)
            throw new ArgumentOutOfRangeException(nameof(request), "Spread and commission may not be negative.");
    }

    /// <summary>Cancels the jobs and waits for the running one to record its end.</summary>
    public async ValueTask DisposeAsync()
    {
        // The exchange lets disposal run once; a second call returns at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
            return;
        // Every known job is cancelled, queued ones too; a queued job then stops at its first
        // sleeve check and is saved as Cancelled.
        foreach (var job in jobs.Values)
            job.Cancellation.Cancel();
        try
        {
            // Awaiting the last task of the chain waits for every queued job to save and signal
            // its end.
            await backgroundTask.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "cTrader portfolio optimization background work failed.");
        }
    }

    /// <summary>
    /// Blocks the caller until DisposeAsync finishes.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    private sealed record RunReport(string Path, JsonElement Root, string Sha256);

    private sealed record RunSpec(string AlgoPath, string AlgoSha256);

    /// <summary>
    /// The source run's request and the starting cash every sleeve and the portfolio use.
    /// </summary>
    private sealed record RequestedRun(PortfolioOptimizationRequest SourceRequest, decimal StartingCash);

    /// <summary>The reuse marker written beside a cTrader report: what run the report is.</summary>
    private sealed class OptimizationSpec
    {
        public int SchemaVersion { get; init; }
        /// <summary>
        /// Null in a spec for a new run; a marker holds the hash its report must still have to be
        /// reused.
        /// </summary>
        public string? ReportSha256 { get; init; }
        public string StrategyId { get; init; } = string.Empty;
        public string StrategyType { get; init; } = string.Empty;
        public string InstrumentId { get; init; } = string.Empty;
        public string Symbol { get; init; } = string.Empty;
        public string Period { get; init; } = string.Empty;
        public string BotProject { get; init; } = string.Empty;
        public string AlgoSha256 { get; init; } = string.Empty;
        public string DataMode { get; init; } = string.Empty;
        public string ExecutionAccountId { get; init; } = string.Empty;
        public string BrokerId { get; init; } = string.Empty;
        public string BrokerAccountId { get; init; } = string.Empty;
        public string AccountCurrency { get; init; } = string.Empty;
        public string ReportingCurrency { get; init; } = string.Empty;
        public DateTime StartDateUtc { get; init; }
        public DateTime EndDateUtc { get; init; }
        public decimal StartingCash { get; init; }
        public decimal SpreadPips { get; init; }
        public decimal CommissionRate { get; init; }
        public string ProducerTransport { get; init; } = string.Empty;
        public string ProducerReference { get; init; } = string.Empty;
        public string? ProducerCliVersion { get; init; }
        public string? ProducerCliSha256 { get; init; }
        /// <summary>
        /// Parameter values as normalized text by name, with names compared ordinally.
        /// </summary>
        public Dictionary<string, string> Parameters { get; init; } = new(StringComparer.Ordinal);
    }
}
