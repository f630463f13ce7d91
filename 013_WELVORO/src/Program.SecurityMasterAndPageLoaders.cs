/*
 * Handles several host-side loading tasks. It downloads the security master and returns its
 * counts, and at startup it builds the Massive data service so legacy provisional tails in the
 * data folder can be marked. It also maps indicator points onto chart bar ranges and wraps
 * artifact batches from the reader into bar pages. A member matcher decides whether a portfolio
 * member differs from a reference member by symbol, feed, account or market data identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Massive;
using Analytics.Series;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using PortfolioOptimizationState = Wrappers.PortfolioOptimizationState;

public partial class Program
{
    private sealed partial class AppHost
    {
        internal async Task<IResult> CountSecurityMasterAsync(MassiveDataService dataService, CancellationToken cancellation)
        {
            try
            {
                // Counting uses the file paths returned by the download, so it runs on whatever
                // files the download left, and the response reports the download's own success
                // flag and error alongside the counts.
                var result = await dataService.DownloadSecurityMasterAsync(cancellation);
                var counts = App.Services.GetRequiredService<WELVORO.Api.Services.DataOps.DataLibraryService>()
                    .CountSecurityMaster(result.SymbolsPath, result.SchedulePath, null);
                return Results.Ok(new SecurityMasterDownloadResponse<bool, int, string, string, string, string, SecurityMasterCountsDto>(
                    result.Success,
                    result.SymbolCount,
                    result.SymbolsPath,
                    result.SchedulePath,
                    result.CorporateActionsFolder,
                    result.Error,
                    counts));
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellation.IsCancellationRequested)
            {
                // The filter above lets a cancellation from this request's token propagate. Any
                // other exception, including a cancellation with an uncancelled token, is logged
                // and becomes a problem response whose text ends with the exception message.
                Log.Error(ex, Localization.Messages.eFR());
                return Results.Problem(Localization.Messages.eFr() + ex.Message);
            }
        }

        /// <summary>
        /// Runs the legacy tail marking even when no Massive service can be built. In that case no
        /// coverage identity is supplied. Cancellation through ApplicationStopping is swallowed
        /// silently, and other failures are only logged as warnings.
        /// </summary>
        internal async Task InitializeMassiveAsync()
        {
            var holder = new MassiveServiceHolder();
            holder.Logger = App.Services.GetRequiredService<ILoggerFactory>().CreateLogger(Localization.Messages.eFS());
            try
            {
                var config = App.Services.GetRequiredService<IOptions<WelvoroConfiguration>>().Value;
                holder.Service = null;
                // Building the service is optional: a missing Massive section or a constructor
                // failure leaves Service null and is logged only at debug level.
                try
                {
                    MassiveApiConfiguration massive = config.Massive;
                    if (massive != null)
                        holder.Service = new MassiveDataService(massive, config.DataFolder);
                }
                catch (Exception ex)
                {
                    holder.Logger.LogDebug(ex, Localization.Messages.dBQ());
                }

                // A using block over a null reference is allowed in C#, and a built service is
                // disposed once marking finishes.
                using (holder.Service)
                {
                    holder.TailsMarked = false;
                    Func<string, Timeframe, MarketDataCoverageIdentity>? coverageIdentity = null;
                    if (holder.Service != null)
                        coverageIdentity = holder.GetCoverageIdentity;

                    var marked = await MassiveDataService.MarkLegacyProvisionalTailsAsync(
                        config.DataFolder, App.Lifetime.ApplicationStopping, coverageIdentity);
                    // The count is logged only when at least one tail was marked.
                    if (marked > 0)
                        holder.Logger.LogInformation(Localization.Messages.eFs(), marked);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                holder.Logger.LogWarning(ex, Localization.Messages.eFT());
            }
        }
    }

    private sealed class IndicatorPointAligner
    {
        public IReadOnlyList<(DateTime, DateTime, DateTime)> Ranges;
        public DateTime EndTime;
        public Func<KeyValuePair<string, List<ChartIndicatorPointDto>>, List<ChartIndicatorPointDto>> SeriesSelector;

        /// <summary>
        /// Sorts the points, then walks the ranges with one cursor that never moves back, so Ranges
        /// must be in ascending time order. For each range, the last point with start &lt;=
        /// Timestamp &lt; end is kept and restamped to the bar time. For example, range (10:00,
        /// 10:00, 10:05) with points at 10:01 and 10:03 yields one point at 10:00 carrying the
        /// 10:03 value. Ranges with no point are skipped.
        /// </summary>
        internal List<ChartIndicatorPointDto> AlignPoints(List<ChartIndicatorPointDto> points)
        {
            var ordered = points.OrderBy(p => p.Timestamp).ToList();
            var aligned = new List<ChartIndicatorPointDto>(Math.Min(ordered.Count, Ranges.Count));
            var index = 0;
            foreach (var (barTime, start, end) in Ranges)
            {
                ChartIndicatorPointDto? match = null;
                // A point later than EndTime stops the cursor, so that range and every later range
                // get no match.
                while (index < ordered.Count && ordered[index].Timestamp < end && ordered[index].Timestamp <= EndTime)
                {
                    // Points before the range start are passed over and never reach any later
                    // range.
                    if (ordered[index].Timestamp >= start)
                        match = ordered[index];
                    index++;
                }

                if (match == null)
                    continue;

                aligned.Add(new ChartIndicatorPointDto { Timestamp = barTime, Value = match.Value });
            }

            return aligned;
        }
    }

    private sealed partial class ArtifactLoader
    {
        internal async Task<BarPage?> LoadArtifactAsync(bool forceRefresh, int rangeStart, int rangeEnd)
        {
            // The batch is read at the instrument's own data resolution, and a null batch becomes
            // a null page.
            var batch = await Reader.LoadBatchAsync(OptimizationId, BacktestId, forceRefresh, Instrument.Id, Instrument.DataResolution, rangeStart, rangeEnd, Backtest.RunManifest);
            if (batch == null)
                return null;
            return new BarPage(batch.TotalCount, batch.Bars, batch.ArtifactIdentity, batch.SourceEndUtcTicks);
        }
    }

    private sealed partial class ManifestArtifactLoader
    {
        internal async Task<BarPage?> LoadManifestArtifactAsync(bool forceRefresh, int rangeStart, int rangeEnd)
        {
            // Reads from the source optimization and backtest at the chart timeframe, using the
            // source run manifest rather than the current one.
            var batch = await Reader.LoadBatchAsync(SourceOptimizationId, SourceBacktestId, forceRefresh, Instrument.Id, ChartTimeframe.ToString(), rangeStart, rangeEnd, Member.Source.RunManifest);
            if (batch == null)
                return null;
            return new BarPage(batch.TotalCount, batch.Bars, batch.ArtifactIdentity, batch.SourceEndUtcTicks);
        }
    }

    private sealed class PortfolioMemberMatcher
    {
        public Symbol TradingSymbol;
        public PortfolioCandidateArtifact<PortfolioStrategyArtifactDescriptor, PortfolioPersistedSourceMetadata, PortfolioArtifactInstrumentDescriptor, string, bool> ReferenceMember;

        /// <summary>
        /// Returns true when the member's symbol, resolved for its own data feed, differs from
        /// TradingSymbol. Otherwise it returns true if any of eight feed, account or identity
        /// strings differs from the reference under ordinal, case-sensitive comparison. Two null
        /// strings count as equal.
        /// </summary>
        internal bool IsDifferentMember(PortfolioCandidateArtifact<PortfolioStrategyArtifactDescriptor, PortfolioPersistedSourceMetadata, PortfolioArtifactInstrumentDescriptor, string, bool> member)
        {
            if (TradingVenueSymbolResolver.ResolveForDataFeed(member.Member.Instrument.Symbol, member.Member.Instrument.DataFeedId) != TradingSymbol)
                return true;

            return !string.Equals(member.Member.Instrument.DataFeedId, ReferenceMember.Member.Instrument.DataFeedId, StringComparison.Ordinal)
                || !string.Equals(member.Member.Instrument.DataFeedAccountId, ReferenceMember.Member.Instrument.DataFeedAccountId, StringComparison.Ordinal)
                || !string.Equals(member.Member.Instrument.HistoricalAdjustmentMode, ReferenceMember.Member.Instrument.HistoricalAdjustmentMode, StringComparison.Ordinal)
                || !string.Equals(member.Member.ExecutionAccount.BrokerId, ReferenceMember.Member.ExecutionAccount.BrokerId, StringComparison.Ordinal)
                || !string.Equals(member.Member.ExecutionAccount.BrokerAccountId, ReferenceMember.Member.ExecutionAccount.BrokerAccountId, StringComparison.Ordinal)
                || !string.Equals(member.Member.ExecutionAccount.Id, ReferenceMember.Member.ExecutionAccount.Id, StringComparison.Ordinal)
                || !string.Equals(member.Member.ExecutionAccount.AccountCurrency, ReferenceMember.Member.ExecutionAccount.AccountCurrency, StringComparison.Ordinal)
                || !string.Equals(member.Member.MarketDataIdentity, ReferenceMember.Member.MarketDataIdentity, StringComparison.Ordinal);
        }
    }

    private sealed partial class CandidateBuilder
    {
        public int Attempts;
        public PortfolioOptimizationState Context;
    }
}
