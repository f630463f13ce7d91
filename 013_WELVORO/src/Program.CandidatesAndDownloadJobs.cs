/*
 * These nested helper classes each keep their inputs in fields and expose one operation. One turns
 * a ledger trade entry into a portfolio candidate after checking it against the selected member.
 * One serializes a live session display snapshot to JSON. One compares a member's instrument and
 * execution-account fields with a reference member. The last two run a cTrader data download job
 * and capture a download baseline in the data library. Both of those write their results onto a
 * shared job object, and every write that touches several job fields happens inside a lock on that
 * job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Api.Services;
using WELVORO.Api.Services.DataOps;
using WELVORO.Core.LiveBroker;
using WELVORO.CTrader.Services;
using WELVORO.Massive;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using DownloadRequest = WELVORO.CTrader.Services.DownloadRequest;
using DownloadResolution = WELVORO.CTrader.Services.DownloadResolution;
using Symbol = WELVORO.Core.Models.Symbol;
using PortfolioArtifactRecord = Wrappers.PortfolioArtifactRecord;
using PortfolioOptimizationState = Wrappers.PortfolioOptimizationState;

public partial class Program
{
    private sealed partial class CandidateBuilder
    {
        /// <summary>
        /// Single throws unless exactly one selected member matches the entry's scope. Any
        /// candidate built here is therefore tied to one member, whose execution account is then
        /// compared with the entry's.
        /// </summary>
        internal PortfolioCandidateTradeDto BuildCandidate(PortfolioSourceLedgerEntry<TradeDto> entry, int index)
        {
            var entryScope = new LedgerEntryScope { Entry = entry };
            var member = Context.SelectedMembers.Single(entryScope.Matches);

            // The entry must belong to the member's execution account and use the request's
            // portfolio reporting currency, both compared ordinally. A mismatch in either aborts
            // candidate building with InvalidDataException instead of producing a mixed candidate.
            if (!string.Equals(entry.Value.ExecutionAccountId, member.Member.ExecutionAccount.Id, StringComparison.Ordinal)
                || !string.Equals(entry.Value.ReportingCurrency, Context.Request.PortfolioReportingCurrency, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    $"{Localization.Messages.aXQ()}{entry.StrategyId}{Localization.Messages.Cl()}{entry.Identity}{Localization.Messages.dBL()}");
            }

            // The sequence number is Attempts plus index plus one, computed as a long in checked
            // arithmetic, so overflow throws rather than wrapping. For example, Attempts 10 and
            // index 0 give 11.
            return BuildCandidateTrade(
                entry.Value,
                member.Member.ExecutionAccount,
                entry.StrategyId,
                Context.InstrumentKey,
                Context.CapitalScales[entry.StrategyId],
                checked((long)Attempts + index + 1L));
        }
    }

    private sealed partial class SnapshotFetcher
    {
        /// <summary>
        /// Returns null when the service yields no snapshot. Otherwise the snapshot is serialized
        /// through the source-generated LiveSessionSnapshotResponse metadata.
        /// </summary>
        internal async Task<JsonElement?> FetchSnapshotAsync(string sessionKey, CancellationToken cancellationToken)
        {
            var snapshot = await ServiceProvider.GetRequiredService<LiveTradingService>()
                .GetSessionDisplaySnapshotAsync(sessionKey, cancellationToken, false, null)
                .ConfigureAwait(false);

            return snapshot != null
                ? JsonSerializer.SerializeToElement(snapshot, WelvoroJsonSerializerContext.Default.LiveSessionSnapshotResponse)
                : null;
        }
    }

    private sealed class MemberMatcher
    {
        /// <summary>
        /// Compared with the data-feed-resolved symbol of each member passed to MatchesMember.
        /// </summary>
        public Symbol TargetSymbol;
        /// <summary>
        /// Supplies the data feed, account and market-data identity values that each member must
        /// equal.
        /// </summary>
        public PortfolioArtifactRecord ReferenceMember;

        /// <summary>
        /// Returns true as soon as the resolved symbol differs from TargetSymbol or any listed
        /// field differs ordinally from ReferenceMember. It returns false only when all of them are
        /// equal.
        /// </summary>
        internal bool MatchesMember(PortfolioArtifactRecord member)
        {
            return TradingVenueSymbolResolver.ResolveForDataFeed(member.Member.Instrument.Symbol, member.Member.Instrument.DataFeedId) != TargetSymbol
                || !string.Equals(member.Member.Instrument.DataFeedId, ReferenceMember.Member.Instrument.DataFeedId, StringComparison.Ordinal)
                || !string.Equals(member.Member.Instrument.DataFeedAccountId, ReferenceMember.Member.Instrument.DataFeedAccountId, StringComparison.Ordinal)
                || !string.Equals(member.Member.Instrument.HistoricalAdjustmentMode, ReferenceMember.Member.Instrument.HistoricalAdjustmentMode, StringComparison.Ordinal)
                || !string.Equals(member.Member.ExecutionAccount.BrokerId, ReferenceMember.Member.ExecutionAccount.BrokerId, StringComparison.Ordinal)
                || !string.Equals(member.Member.ExecutionAccount.Id, ReferenceMember.Member.ExecutionAccount.Id, StringComparison.Ordinal)
                || !string.Equals(member.Member.ExecutionAccount.BrokerAccountId, ReferenceMember.Member.ExecutionAccount.BrokerAccountId, StringComparison.Ordinal)
                || !string.Equals(member.Member.ExecutionAccount.AccountCurrency, ReferenceMember.Member.ExecutionAccount.AccountCurrency, StringComparison.Ordinal)
                || !string.Equals(member.Member.MarketDataIdentity, ReferenceMember.Member.MarketDataIdentity, StringComparison.Ordinal);
        }
    }

    private sealed partial class DownloadContext
    {
        internal async Task RunDownloadJob()
        {
            // The using block disposes the lease on every exit path, including the early return
            // after a failed connect and the catch below.
            using (var dataServiceLease = AccountDataServices.Acquire(SharedCTraderService, Request.AccountId, Request.IsDemo))
            {
                var dataService = dataServiceLease.Service;
                try
                {
                    // If the connection fails, the job gets an error, a completion time and a
                    // status, and it returns without attempting a download.
                    if (!await dataService.ConnectAsync(default))
                    {
                        lock (Job)
                        {
                            Job.Error = Localization.Messages.eFl();
                            Job.CompletedAt = DateTime.UtcNow;
                            Job.Status = Localization.Messages.Hf();
                        }
                        return;
                    }

                    // Enum.Parse ignores case but throws on an unknown resolution name. That
                    // exception lands in the catch below and marks the job failed.
                    var request = new DownloadRequest
                    {
                        Symbols = Request.Symbols,
                        Resolution = Enum.Parse<DownloadResolution>(Request.Resolution, true),
                        FromDate = Request.FromDate,
                        ToDate = Request.ToDate,
                        ResumeIfPossible = Request.ResumeIfPossible
                    };

                    // ReportProgress receives progress updates while the download runs.
                    var result = await dataService.DownloadAsync(request, ReportProgress, default);

                    lock (Job)
                    {
                        Job.CompletedSymbols = result.SuccessfulSymbols;
                        Job.BarsDownloaded = result.TotalBars;
                        Job.Errors = result.Errors;
                        // On success any earlier error is cleared to null. On failure every entry
                        // in result.Errors is formatted and joined into one message.
                        Job.Error = result.Success
                            ? null
                            : string.Join(Localization.Messages.Fl(), result.Errors.Select(FormatKeyValueError));
                        Job.CompletedAt = DateTime.UtcNow;
                        Job.Status = result.Success ? Localization.Messages.Fv() : Localization.Messages.eFt();
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from connecting, parsing or downloading marks the job finished
                    // with the exception message and is logged with the job id. It is not
                    // rethrown.
                    lock (Job)
                    {
                        Job.Error = ex.Message;
                        Job.CompletedAt = DateTime.UtcNow;
                        Job.Status = Localization.Messages.Hf();
                    }
                    Log.Error(ex, Localization.Messages.eFU(), JobId);
                }
            }
        }
    }

    private sealed partial class MassiveBaselineCapture
    {
        /// <summary>
        /// Locked around every Message update so the baseline status is changed as one step.
        /// </summary>
        public MassiveDownloadJob Job;
        public List<string> Symbols;
        public DataLibraryService DataLibrary;
        public string JobId;
        public string BaselineName;
        public MassiveDataService MassiveData;
        public MassiveDownloadResolution Resolution;
        public DateTime FromDate;
        public DateTime ToDate;
        public MassiveDownloadApiRequest Request;
        public MassiveQuoteStorageMode QuoteStorageMode;
        public MassiveQuoteArchiveTransport QuoteArchiveTransport;
        public MassiveTradeArchiveTransport TradeArchiveTransport;

        /// <summary>
        /// Shows a message with the symbol count, then captures the baseline. A failure is only
        /// logged as a warning, so it never ends the calling job.
        /// </summary>
        internal void RunBaselineCapture()
        {
            lock (Job)
            {
                Job.Message = $"{Localization.Messages.dBM()}{Symbols.Count}{Localization.Messages.dBm()}";
            }

            try
            {
                DataLibrary.CaptureDownloadBaseline(JobId, Localization.Messages.Ff(), BaselineName, Symbols, null);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, Localization.Messages.dBN(), JobId);
            }
            finally
            {
                // Runs whether or not the capture succeeded, so the temporary message never
                // outlives the capture.
                lock (Job)
                {
                    Job.Message = null;
                }
            }
        }
    }
}
