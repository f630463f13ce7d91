/*
 * Serves three web endpoints for portfolio optimization. The first exports a finished optimization
 * job's candidates as a CSV file, giving each strategy's average weight and the slope of its
 * capital allocation against that weight. The second checks the native license entitlement and
 * validates a cTrader portfolio optimization request before starting the job. The third reports a
 * cTrader job's status, reading the in-memory job when it exists and otherwise the persisted
 * status.
 */
using WELVORO.Api.Services;
using WELVORO.Core.Interfaces;
using OpenAPI.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using WELVORO.CTrader;
using WELVORO.Api.Models;
using Microsoft.Extensions.Options;
using WELVORO.Core.Models;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Display;
using Microsoft.AspNetCore.HttpOverrides;
using WELVORO.Optimization.Portfolio;
using WELVORO.Data;
using WELVORO.Alpaca;
using WELVORO.Binance;
using WELVORO.Simulation;
using WELVORO.InteractiveBrokers;
using WELVORO.Massive;
using WELVORO.Screener;
using WELVORO.Engine.Native;
using ModelContextProtocol.AspNetCore;
using WELVORO.Licensing.Client;
using WELVORO.Execution;

public partial class Program
{
private static async Task<IResult> RunPortfolioOptimizationAsync(
        PortfolioOptimizationService service,
        string jobId,
        CancellationToken cancellationToken)
    {
        // A null reader means no job with this id exists, so the endpoint answers 404 instead of
        // an empty file.
        using var reader = await service.OpenCandidateSummaryReaderAsync(jobId, cancellationToken);
        if (reader == null)
        {
            return Results.NotFound(new ErrorResponse { Error = $"Job '{jobId}' not found." });
        }

        // ToList reads the candidates once, so BuildCsvRows can enumerate them several times
        // without touching the reader again.
        var candidates = reader.ReadCandidates(30, cancellationToken).ToList();

        // The rows are joined with the platform's newline and encoded as UTF-8, and the job id is
        // used in the download file name.
        return Results.File(
            System.Text.Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, BuildCsvRows(candidates))),
            "text/csv",
            $"portfolio_optimization_{jobId}.csv");
    }

    private static List<string> BuildCsvRows(IEnumerable<PortfolioCandidateResult> candidates)
    {
        // Strategy names are collected from every candidate, without duplicates, and sorted by
        // ordinal order so the CSV row order is stable; with no candidates only the header row is
        // returned.
        var strategies = candidates.SelectMany(candidate => candidate.Strategies)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(strategy => strategy, StringComparer.Ordinal)
            .ToList();

        var rows = new List<string>
        {
            "Strategy,Average Weight,Capital Allocation Slope"
        };

        foreach (var group in strategies)
        {
            // Every candidate counts for every strategy: a candidate without the strategy adds
            // weight 0, and a missing config makes its allocation 0.
            var entries = candidates.Select(candidate =>
            {
                candidate.StrategyWeights.TryGetValue(group, out var weight);
                candidate.StrategyConfigs.TryGetValue(group, out var config);
                return new { Weight = weight, Allocation = 100d * weight * (config?.Allocation ?? 0d) };
            }).ToList();

            var averageWeight = entries.Average(entry => entry.Weight);
            var averageAllocation = entries.Average(entry => entry.Allocation);
            // Covariance divided by variance gives the least-squares slope of allocation on
            // weight. Example: weights 0.2 and 0.4, both with config allocation 1, give
            // allocations 20 and 40; the means are 0.3 and 30, the covariance is 2, the variance
            // is 0.02, so the slope is 100.
            var covariance = entries.Sum(entry => (entry.Weight - averageWeight) * (entry.Allocation - averageAllocation));
            var variance = entries.Sum(entry => (entry.Weight - averageWeight) * (entry.Weight - averageWeight));
            // Equal weights across all candidates, including the case of a single candidate, give
            // zero variance, and the slope is then reported as 0 rather than divided by zero.
            var share = variance > 0d ? covariance / variance : 0d;
            // The "R" format with invariant culture writes the numbers so they can be parsed back
            // and always uses '.' as the decimal point, so a comma never clashes with the CSV
            // separator.
            rows.Add(string.Join(',',
                group,
                averageWeight.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                share.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
        }

        return rows;
    }
private static async Task<IResult> StartPortfolioCTraderOptimizationWithNativeLicenseAsync(
        NativeWorkloadProtectionService protection,
        PortfolioCTraderOptimizationService optimizationService,
        WELVORO.Api.Models.PortfolioCTraderOptimizationRequest request)
    {
        try
        {
            // The entitlement is checked before any request validation, so an unlicensed caller
            // gets the license error first.
            var status = await protection.CheckStatusAsync(NativeProductCodes.WelvoroOperator, NativeFeatureCodes.Optimization, false, CancellationToken.None);
            protection.EnsureFeatureEntitled(status, NativeProductCodes.WelvoroOperator, NativeFeatureCodes.Optimization);

            if (string.IsNullOrWhiteSpace(request.SourcePortfolioOptimizationId))
            {
                return Results.BadRequest(new ErrorResponse
                {
                    Error = "SourcePortfolioOptimizationId is required because cTrader portfolio optimization reloads a completed source run for frozen lookups, parameters, and isolation slots."
                });
            }

            if (string.IsNullOrWhiteSpace(request.SourceCandidateId))
            {
                return Results.BadRequest(new ErrorResponse
                {
                    Error = "SourceCandidateId is required."
                });
            }

            // Only the two file-backed data modes pass; any other value, including null, is
            // rejected.
            if (request.DataMode is not ("Native" or "HistoricalFile"))
            {
                return Results.BadRequest(new ErrorResponse
                {
                    Error = "Portfolio cTrader optimization requires DataMode 'Native' or 'HistoricalFile'. Simulation, HistoricalDb, and ImportedDb workloads are not supported."
                });
            }

            // The existing backtests folder is checked only when reuse is requested and a path is
            // given; an empty path skips the check.
            if (request.ReuseExistingBacktests &&
                !string.IsNullOrWhiteSpace(request.ExistingBacktestsRoot) &&
                !Directory.Exists(request.ExistingBacktestsRoot))
            {
                return Results.BadRequest(new
                {
                    Error = "Existing backtests root was not found: " + request.ExistingBacktestsRoot
                });
            }

            var job = await optimizationService.StartOptimizationAsync(request);

            // Returns 202 with the URL of the job's status endpoint, so clients can poll
            // GetPortfolioCTraderOptimizationStatusAsync.
            return Results.Accepted(
                $"/api/portfolio-ctrader-optimization/{job.Id}",
                new WELVORO.Api.Models.PortfolioCTraderOptimizationStartResponse
                {
                    Id = job.Id,
                    Status = job.Status,
                    StartedAtUtc = job.StartedAtUtc,
                    SourcePortfolioOptimizationId = request.SourcePortfolioOptimizationId,
                    SourceCandidateId = request.SourceCandidateId,
                    TotalStrategies = job.TotalStrategies
                });
        }
        catch (Exception exception)
        {
            // Any exception thrown above, including a failed entitlement check or a failed start,
            // is returned as a 400 through ToErrorResponse.
            return Results.BadRequest(ToErrorResponse(exception));
        }
    }
private static async Task<IResult> GetPortfolioCTraderOptimizationStatusAsync(
        PortfolioCTraderOptimizationService optimizationService,
        PortfolioCTraderOptimizationResultSerializer resultSerializer,
        string jobId)
    {
        PortfolioCTraderOptimizationStatusResponse? response = null;

        // A running or recently finished job is served from memory; its result metrics stay null
        // until job.Result is set.
        var job = optimizationService.GetJob(jobId);

        if (job != null)
        {
            response = new PortfolioCTraderOptimizationStatusResponse
            {
                Id = job.Id,
                Status = job.Status,
                StartedAtUtc = job.StartedAtUtc,
                CompletedAtUtc = job.CompletedAtUtc,
                ProgressPercent = job.ProgressPercent,
                CompletedStrategies = job.CompletedStrategies,
                TotalStrategies = job.TotalStrategies,
                SourcePortfolioOptimizationId = job.Request.SourcePortfolioOptimizationId,
                SourceCandidateId = job.Request.SourceCandidateId,
                WelvoroReturnPct = job.Result?.WelvoroMetrics.TotalReturnPct,
                CTraderReturnPct = job.Result?.CTraderMetrics.TotalReturnPct,
                WelvoroDrawdownPct = job.Result?.WelvoroMetrics.MaxDrawdownPct,
                CTraderDrawdownPct = job.Result?.CTraderMetrics.MaxDrawdownPct,
                Error = job.Error,
                Sleeves = job.Sleeves.ToList()
            };
        }
        else
        {
            // When no job is held in memory, the status is loaded from its stored form instead.
            response = await resultSerializer.LoadStatusAsync(jobId);

            if (response != null)
            {
                // Sleeves are loaded separately only when the stored status has none.
                response.Sleeves ??= await optimizationService.LoadSleevesAsync(jobId, CancellationToken.None);
            }
        }

        return response == null
            ? Results.NotFound(new ErrorResponse { Error = $"Portfolio cTrader job '{jobId}' not found." })
            : Results.Ok(response);
    }
}
