/*
 * Works out which startup recovery runs can be restored from a release checkpoint, restores
 * portfolio state from that checkpoint, and sizes the inventory adjustment a completed broker deal
 * causes for spot crypto sessions. Checkpoint loading and portfolio updates run under syncRoot,
 * while the scan of persisted session requests runs outside the lock.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Api.Services;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.CTrader.Api;
using WELVORO.Engine;
using WELVORO.Simulation;
using Microsoft.Extensions.Caching.Memory;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : AccountFigures.IAccountFiguresTargetSource, IDisposable, WELVORO.Api.Services.Notifications.INotificationActionExecutor
{
    /// <summary>
    /// Returns the ids of the runs that were restored. On error or when nothing qualifies it
    /// returns an empty ordinal set, so the caller never gets null.
    /// </summary>
    private IReadOnlySet<string> GetRecoverableRunIds(IReadOnlyList<LiveStartupRecoveryRun> runs)
    {
        try
        {
            LiveReleaseCheckpoint? preserved;
            lock (syncRoot)
            {
                preserved = ReleaseCheckpointStore.Load();
                // A preserved checkpoint whose status is set to anything but Prepared blocks all
                // restoring. A missing checkpoint or a null status lets the scan go on.
                if (preserved?.Status is { } preservedStatus && !string.Equals(preservedStatus, LiveReleaseCheckpointStatuses.Prepared, StringComparison.Ordinal))
                {
                    return new HashSet<string>(StringComparer.Ordinal);
                }
            }

            var restorableStartupRuns = new List<LiveStartupRecoveryRun>();
            foreach (var run in runs)
            {
                // A run qualifies only if its status counts as recoverable, RunOn is blank and it
                // has a strategy key.
                if (!IsRecoverableStartupRecoveryStatus(run.Status)
                    || !string.IsNullOrWhiteSpace(run.RunOn)
                    || string.IsNullOrWhiteSpace(run.StrategyKey))
                {
                    continue;
                }

                var request = TradeAuditStore.GetPersistedSessionRequestForRecovery(run.StrategyRunId);
                // Runs with no persisted session request, or with a manual one, are left out.
                if (request is not null && !LiveSessionKinds.IsManual(request.SessionKind))
                {
                    restorableStartupRuns.Add(run);
                }
            }

            // When nothing qualifies, no checkpoint is captured and portfolio state is left as it
            // is.
            if (restorableStartupRuns.Count == 0)
            {
                return new HashSet<string>(StringComparer.Ordinal);
            }

            var checkpoint = ReleaseCheckpointStore.Capture();
            // Combines the freshly captured checkpoint with the preserved one. The predicate lets
            // it test any run id for a persisted session request.
            var restoreCheckpoint = CreateEffectiveRestoreCheckpoint(
                restorableStartupRuns,
                checkpoint,
                preserved,
                strategyRunId => TradeAuditStore.GetPersistedSessionRequestForRecovery(strategyRunId) is not null);
            lock (syncRoot)
            {
                ApplyPortfolioState(restoreCheckpoint);
            }

            // The source label prefers the captured checkpoint's timestamp, then the preserved
            // checkpoint's id, then "no checkpoint".
            string checkpointSource = checkpoint is not null
                ? $"captured at {checkpoint.PreparedAtUtc:O}"
                : preserved is not null
                    ? "preserved checkpoint " + preserved.CheckpointId
                    : "no checkpoint";
            Logger.LogWarning(
                "Release checkpoint restore complete. Restored sessions={Count}; manual sessions={ManualCount}; portfolio members={PortfolioCount}; source={CheckpointSource}; checkpoint={CheckpointId}.",
                restoreCheckpoint.Sessions.Count,
                restoreCheckpoint.Sessions.Count(IsSessionCheckpointReady),
                restoreCheckpoint.Portfolios.Count,
                checkpointSource,
                restoreCheckpoint.CheckpointId);
            // The caller receives strategy run ids, compared ordinally.
            return restorableStartupRuns.Select(run => run.StrategyRunId).ToHashSet(StringComparer.Ordinal);
        }
        catch (Exception exception)
        {
            // Any failure is logged and turned into an empty set, so no run is reported as
            // restored.
            Logger.LogError(exception, "Release checkpoint restore failed.");
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }
    /// <summary>
    /// Non-spot-crypto venues need no adjustment. A spot deal for a symbol other than the session's
    /// throws.
    /// </summary>
    private decimal ComputeInventoryAdjustment(LiveSessionEntry session, ProtoOADeal deal)
    {
        if (!TradingVenueIds.IsSpotCrypto(DataSource(session)))
        {
            return 0m;
        }

        if (deal.SymbolId != session.BrokerSymbolId)
        {
            throw new InvalidDataException($"cTrader deal {deal.DealId} completed a native spot position for another symbol.");
        }

        if (string.Equals(DataSource(session), TradingVenueIds.Zerodha, StringComparison.OrdinalIgnoreCase))
        {
            return 0m;
        }

        // A spot session whose broker client lacks the adjustment capability throws rather than
        // skipping the adjustment.
        if (!LiveBrokerCapabilities.TryGet<ILiveBrokerExecutionInventoryAdjustmentSource>(session.BrokerClient, out var source))
        {
            throw new InvalidDataException($"cTrader deal {deal.DealId} completed a native spot position, but the broker client has no cash-position sizing adapter.");
        }

        // A deal with no recorded inventory changes adjusts by zero.
        return !source.TryGetExecutionInventoryAdjustment(deal.DealId, out var changes)
            ? 0m
            : CalculateInitialBaseContractQuantity(changes, deal, session.Symbol, BaseSize(session));
    }
}
