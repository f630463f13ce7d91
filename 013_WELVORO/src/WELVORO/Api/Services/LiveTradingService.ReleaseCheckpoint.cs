/*
 * Rebuilds live-trading state from a persisted release checkpoint and moves that release through
 * its activation states. Restored portfolios are registered in portfolioRuns and their inactive
 * members in sessions, and later status roll-ups only touch portfolios already registered there.
 * Each recovered session writes its outcome and its new session id back into the checkpoint entry
 * that matches its StrategyRunId, and CompleteRelease relies on those ids to find warming-up
 * sessions to release. Checkpoint reads and writes in the store happen under syncRoot. While the
 * release is in a recovery or activation state, non-manual session starts are refused.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Services;
using WELVORO.Api.Services.AccountFigures;

public sealed partial class LiveTradingService : IDisposable, INotificationActionExecutor, IAccountFiguresTargetSource
{
    /// <summary>
    /// Registers one PortfolioRun per checkpoint portfolio, plus a cancelled LiveSessionEntry for
    /// each inactive member, so those members appear in sessions without running. A duplicate
    /// portfolio id, a duplicate session id or a member with no persisted request throws, which
    /// stops the restore partway.
    /// </summary>
    private void ResolveHistoricalSymbol(LiveReleaseCheckpoint checkpoint)
    {
        foreach (var restoredPortfolio in checkpoint.Portfolios)
        {
        LiveReleasePortfolioCheckpoint portfolio = restoredPortfolio;
            var restored = new PortfolioRun
            {
                Id = portfolio.Id,
                Name = portfolio.Name,
                StartedAt = portfolio.StartedAtUtc,
                Status = checkpoint.Sessions.Any(entry => entry.PortfolioId == portfolio.Id)
                    ? LivePortfolioStatus.Pending
                    : Enum.Parse<LivePortfolioStatus>(restoredPortfolio.Status),
                CompletedAt = checkpoint.Sessions.Any(entry => entry.PortfolioId == portfolio.Id)
                    ? null
                    : restoredPortfolio.CompletedAtUtc,
                Error = restoredPortfolio.Error
            };
            if (!portfolioRuns.TryAdd(portfolio.Id, restored))
                throw new InvalidOperationException(
                    $"Live portfolio '{portfolio.Name}' is already registered.");
            WebSocketHandler?.InitializeJobBuffer(restored.Id);

            foreach (var inactiveMember in restoredPortfolio.InactiveMembers)
            {
                var request = TradeAuditStore.GetPersistedSessionRequestForRecovery(inactiveMember.StrategyRunId)
                    ?? throw new InvalidDataException(
                        $"Live portfolio '{portfolio.Name}' is missing persisted configuration for inactive member session '{inactiveMember.SessionId}'.");
                var targets = _resolveReleaseSessionTargets(request);
                var inactiveSession = new LiveSessionEntry
                {
                    Id = inactiveMember.SessionId,
                    Request = request,
                    PortfolioId = restored.Id,
                    StrategyRunId = inactiveMember.StrategyRunId,
                    Status = Enum.Parse<LiveSessionStatus>(inactiveMember.Status),
                    StartedAt = inactiveMember.StartedAtUtc,
                    CompletedAt = inactiveMember.CompletedAtUtc,
                    Error = inactiveMember.Error,
                    Symbol = _effectiveTradingSymbol(request, targets.DataFeedVenueOptions),
                    HistoricalSymbol = _effectiveProviderSymbol(
                        _mappedHistoricalSymbol(
                            request,
                            nameof(request.HistoricalDataSource)),
                        targets.HistoricalDataVenueOptions),
                    Resolution = _parseDataResolution(request.DataResolution),
                    AdditionalInstruments = new(),
                    Cts = new(),
                    BrokerVenueOptions = targets.BrokerVenueOptions,
                    DataFeedVenueOptions = targets.DataFeedVenueOptions,
                    HistoricalDataVenueOptions = targets.HistoricalDataVenueOptions,
                    StrategyKey = ComputeSessionFingerprint(request, targets.BrokerVenueOptions)
                };
                // Cancelling the token at once marks the entry as inactive, so nothing treats it
                // as a live session.
                inactiveSession.Cts.Cancel();
                if (!sessions.TryAdd(inactiveSession.Id, inactiveSession))
                    throw new InvalidDataException(
                        $"Live portfolio '{portfolio.Name}' restores inactive member session '{inactiveSession.Id}' more than once.");
                restored.SessionIds.Add(inactiveSession.Id);
            }
        }
    }

    /// <summary>
    /// Recomputes the status and error of each registered portfolio that has checkpoint sessions.
    /// Portfolios with no sessions keep what ResolveHistoricalSymbol set.
    /// </summary>
    private void BuildStrategyKey(LiveReleaseCheckpoint checkpoint)
    {
        foreach (var restoredPortfolio in checkpoint.Portfolios)
        {
            var portfolio = restoredPortfolio;
            if (!portfolioRuns.TryGetValue(portfolio.Id, out var run))
                continue;
            var portfolioSessions = checkpoint.Sessions
                .Where(entry => entry.PortfolioId == portfolio.Id)
                .ToArray();
            if (portfolioSessions.Length == 0)
                continue;
            var failedSessions = portfolioSessions
                .Where(static entry => entry.Status == nameof(LiveSessionStatus.Failed))
                .ToArray();
            var failedInactiveMembers = portfolio.InactiveMembers
                .Count(static member => member.Status == nameof(LiveSessionStatus.Failed));
            // Failed inactive members can make a portfolio Degraded but never Failed. For example,
            // with 3 sessions of which 1 has failed, the result is Degraded. With all 3 failed, it
            // is Failed. With none failed, no failed inactive members and all 3 Running, it is
            // Running. Any other mix gives Pending.
            run.Status = failedSessions.Length == portfolioSessions.Length ? LivePortfolioStatus.Failed :
                failedSessions.Length + failedInactiveMembers > 0 ? LivePortfolioStatus.Degraded :
                portfolioSessions.All(static entry => entry.Status == nameof(LiveSessionStatus.Running))
                    ? LivePortfolioStatus.Running
                    : LivePortfolioStatus.Pending;
            // When sessions have failed, their errors are joined with "; " and replace the
            // portfolio's stored error.
            run.Error = failedSessions.Length == 0
                ? portfolio.Error
                : string.Join("; ", failedSessions.Select(static entry => entry.Error));
        }
    }

    /// <summary>
    /// Manual session kinds are never blocked. For any other kind, a start is refused while the
    /// stored release is Preparing, Failed, Armed, Activating or Degraded. A missing checkpoint or
    /// a Running release lets the start through.
    /// </summary>
    internal void EnsureNoRecoveryBlock(LiveSessionStartRequest request)
    {
        if (WELVORO.Api.Models.LiveSessionKinds.IsManual(request.SessionKind))
            return;
        lock (syncRoot)
        {
            var state = ReleaseCheckpointStore.Load()?.Status;
            var blocked = state == ReleaseStatusPreparing || state == ReleaseStatusFailed ||
                state == ReleaseStatusArmed || state == ReleaseStatusActivating || state == ReleaseStatusDegraded;
            if (blocked)
                throw new LiveReleaseRecoveryBlocksStartException(
                    state == ReleaseStatusDegraded
                        ? $"Live mode start is blocked until release recovery completes; release state is '{state}'."
                        : $"Manually deployed live mode is rejected while release state is '{state}'.");
        }
    }

    /// <summary>
    /// Restores algorithm state only when the checkpoint has state and says it is supported. The
    /// algorithm must implement ILiveAlgorithmCheckpoint, its full type name must match ordinally,
    /// the JSON must be present and the schemas must match. Any mismatch throws rather than
    /// starting from blank state.
    /// </summary>
    private static void RestoreAlgorithmCheckpoint(
        LiveSessionEntry session)
    {
        var checkpoint = session.ReleaseCheckpoint;
        if (checkpoint is null)
            return;
        if (!checkpoint.AlgorithmStateSupported)
            return;
        if (session.Algorithm is not ILiveAlgorithmCheckpoint restoreTarget ||
            !string.Equals(session.Algorithm.GetType().FullName, checkpoint.AlgorithmType, StringComparison.Ordinal) ||
            checkpoint.AlgorithmStateJson is null ||
            !string.Equals(
                restoreTarget.CheckpointSchema,
                checkpoint.AlgorithmStateSchema,
                StringComparison.Ordinal))
            throw new InvalidDataException(
                $"Live release checkpoint for session '{session.Id}' references an incompatible algorithm state schema.");
        // The schema validator runs before RestoreCheckpoint, so the algorithm never receives JSON
        // that fails validation.
        global::Backtesting.CheckpointValidator.Validate(
            checkpoint.AlgorithmStateSchema,
            checkpoint.AlgorithmStateJson);
        restoreTarget.RestoreCheckpoint(checkpoint.AlgorithmStateJson);
    }

    /// <summary>
    /// Releases an armed release's warming-up sessions into trading. Repeated calls after
    /// activation only return the current status.
    /// </summary>
    public LiveReleaseCheckpoint? CompleteRelease()
    {
        lock (syncRoot)
        {
            var checkpoint = ReleaseCheckpointStore.Load();
            if (checkpoint is null)
                return null;
            if (checkpoint.Status == ReleaseStatusRunning || checkpoint.ActivationRequested)
                return GetReleaseStatus();
            // Activation needs an Armed release in which every checkpoint entry is still
            // WarmingUp.
            if (checkpoint.Status != ReleaseStatusArmed ||
                checkpoint.Sessions.Any(static entry => entry.Status != nameof(LiveSessionStatus.WarmingUp)))
                throw new InvalidOperationException(
                    "The live release is not armed for activation.");

            // Each entry must map to a live, uncancelled, WarmingUp session whose background task
            // is still running. ToArray forces every check to run before anything is changed, so
            // one bad entry throws and leaves the checkpoint untouched.
            var activated = checkpoint.Sessions.Select(entry =>
            {
                if (entry.RestoredSessionId != null &&
                    sessions.TryGetValue(entry.RestoredSessionId, out var session) &&
                    session.Status == LiveSessionStatus.WarmingUp &&
                    !session.Cts.IsCancellationRequested &&
                    session.BackgroundTask is { IsCompleted: false })
                    return session;
                throw new InvalidOperationException(
                    "A live release session is not warming up and cannot be activated.");
            }).ToArray();
            // The activation flag and the new status are persisted before the sessions are
            // signalled. With no sessions, the release goes straight to Running.
            checkpoint.ActivationRequested = true;
            checkpoint.Status = activated.Length == 0 ? ReleaseStatusRunning : ReleaseStatusActivating;
            Persist(checkpoint);

            foreach (var session in activated)
                session.ReleaseActivation.TrySetResult();
            return GetReleaseStatus();
        }
    }

    /// <summary>
    /// Records a recovered session's outcome in its checkpoint entry and rolls the result up into
    /// the release and portfolio statuses. Sessions without a checkpoint, or still preparing a
    /// release, are skipped.
    /// </summary>
    private void RecoverSessionCheckpoint(LiveSessionEntry session)
    {
        if (session.ReleaseCheckpoint is null || session.PreparingRelease)
            return;
        lock (syncRoot)
        {
            var checkpoint = ReleaseCheckpointStore.Load();
            if (checkpoint is null)
                return;
            // SingleOrDefault throws if two entries share this StrategyRunId. Once the release is
            // Running, entries are left as they are.
            var entry = checkpoint.Sessions.SingleOrDefault(candidate => candidate.StrategyRunId == session.StrategyRunId);
            if (entry is null || checkpoint.Status == ReleaseStatusRunning)
                return;
            entry.RestoredSessionId = session.Id;
            // Any session status other than Running is recorded as Failed.
            entry.Status = session.Status == LiveSessionStatus.Running
                ? nameof(LiveSessionStatus.Running)
                : nameof(LiveSessionStatus.Failed);
            entry.Error = session.Error;
            // For example, if 2 of 3 entries are Running the release becomes Degraded. If all 3
            // are Running it becomes Running, and if none are it becomes Failed.
            checkpoint.Status =
                checkpoint.Sessions.All(static candidate => candidate.Status == nameof(LiveSessionStatus.Running)) ? ReleaseStatusRunning :
                checkpoint.Sessions.Any(static candidate => candidate.Status == nameof(LiveSessionStatus.Running)) ? ReleaseStatusDegraded :
                ReleaseStatusFailed;
            // Portfolio statuses are refreshed from the updated entries before the checkpoint is
            // persisted.
            BuildStrategyKey(checkpoint);
            Persist(checkpoint);
        }
    }
}
