/*
 * Reads broker-side net positions for live sessions and uses them to judge whether each session's
 * broker-backed virtual allocation is still covered by what the broker actually holds. A session's
 * own last snapshot is merged with the per-symbol net in the shared broker state kept in
 * sharedBrokerStates, and the newer of the two wins. A pushed account position is trusted only
 * when the client supports pushes, the source matches, no later fill exists and no bound session
 * holds a newer snapshot. Allocations on one shared broker and symbol are gathered in a fixed
 * order, giving null when any session cannot yet be judged; a separate helper summarises local
 * ready or running owners of a symbol.
 */
using WELVORO.Api.Models;
using WELVORO.CTrader;
using WELVORO.Core.LiveBroker;
using WELVORO.Execution;
using Microsoft.Extensions.Options;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.Logging;
using OpenApiMessages = global::OpenAPI.Net;

namespace WELVORO.Api.Services;


public sealed partial class LiveTradingService : WELVORO.Api.Services.AccountFigures.IAccountFiguresTargetSource, IDisposable, WELVORO.Api.Services.Notifications.INotificationActionExecutor
{
    /// <summary>
    /// The shared-state net replaces the stored values when either stored value is missing or the
    /// shared observation is at least as new, so with a stored time T and a shared time T+5s the
    /// shared quantity is used.
    /// </summary>
    private bool TryReadLastBrokerSnapshot(LiveSessionEntry session, out decimal signedQuantityLots, out DateTime observedAtUtc)
    {
        decimal? quantity = session.LastBrokerAccountSignedQuantityLots;
        DateTime? snapshotAtUtc = session.LastBrokerAccountSnapshotAtUtc;
        LiveBrokerQuantityContract contract = session.QuantityContract;
        if (contract is not null
            && session.BrokerSymbolId > 0L
            && !string.IsNullOrWhiteSpace(session.SharedBrokerKey)
            && this.sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out PositionKey state)
            && state.AccountNetBySymbol.TryGetValue(session.BrokerSymbolId, out SessionEntry position)
            && (!quantity.HasValue || !snapshotAtUtc.HasValue || position.ObservedAtUtc >= snapshotAtUtc.Value))
        {
            quantity = ConvertVolumeToLots(contract, position.SignedVolume);
            snapshotAtUtc = position.ObservedAtUtc;
        }
        // When no snapshot exists, the outputs fall back to zero and DateTime.MinValue and the
        // method returns false.
        signedQuantityLots = quantity.GetValueOrDefault();
        observedAtUtc = snapshotAtUtc.GetValueOrDefault();
        return quantity.HasValue && snapshotAtUtc.HasValue;
    }

    private ExitCoverage GetExitCoverage(LiveSessionEntry session)
    {
        // With no allocation, or one of zero lots, there is nothing to cover.
        if (session.BrokerBackedVirtualAllocation is not {} allocation || allocation.SignedQuantityLots == 0m)
        {
            return ExitCoverage.Covered;
        }
        if (!this.TryReadLastBrokerSnapshot(session, out decimal brokerQuantity, out DateTime observedAtUtc))
        {
            return ExitCoverage.CannotJudge;
        }
        if (!this.CalculateUnallocatedQuantity(session, allocation.SignedQuantityLots, brokerQuantity, observedAtUtc, out decimal available))
        {
            return ExitCoverage.CannotJudge;
        }
        // A sign mismatch fails coverage: an allocation of +2 lots against -1 or 0 available lots
        // is NotCovered.
        if (Math.Sign(available) != Math.Sign(allocation.SignedQuantityLots))
        {
            return ExitCoverage.NotCovered;
        }
        // Only magnitudes are compared here, so an allocation of -2 against -3 available gives 2 ≤
        // 3 and is Covered.
        return Math.Abs(available) >= Math.Abs(allocation.SignedQuantityLots) ? ExitCoverage.Covered : ExitCoverage.NotCovered;
    }

    // Le a posicao aberta do broker para um (shared client, simbolo) quando o cliente
    // declara PushesAccountPositions.
    private bool TryGetAccountPosition(PositionKey state, long symbolId, out SessionEntry position)
    {
        // This assignment satisfies the out rule; after the TryGetValue below, position may hold a
        // value even when a later check returns false.
        position = default;
        if (!LiveBrokerCapabilities.TryGet<ILiveBrokerAccountPositions>(state.BrokerClient, out ILiveBrokerAccountPositions accountPositions))
        {
            return false;
        }
        if (!accountPositions.PushesAccountPositions)
        {
            return false;
        }
        if (!state.AccountNetBySymbol.TryGetValue(symbolId, out position))
        {
            return false;
        }
        if (position.Source != global::Localization.Messages.djg())
        {
            return false;
        }
        // A fill recorded after the observation makes the pushed net stale.
        if (state.LastAccountFillAtUtcBySymbol.TryGetValue(symbolId, out DateTime lastFillAtUtc) && position.ObservedAtUtc < lastFillAtUtc)
        {
            return false;
        }
        DateTime observedAtUtc = position.ObservedAtUtc;
        // A session whose snapshot time is null compares as false and does not block; only a
        // strictly newer session snapshot rejects the pushed position.
        return !this.EnumerateSessions().Any(session => session.BrokerSymbolId == symbolId
            && IsBoundToSharedBroker(session, state)
            && session.LastBrokerAccountSnapshotAtUtc > observedAtUtc);
    }

    // Constroi a lista ordenada das alocacoes do simbolo; devolve null quando alguma sessao
    // ainda nao pode ser avaliada.
    private List<RiskSnapshot> BuildSortedPositionEntries(PositionKey state, long symbolId, DateTime observedAtUtc)
    {
        List<RiskSnapshot> entries = new();
        foreach (LiveSessionEntry session in this.EnumerateSessions()) {
            // Remote, ineligible or unbound sessions do not affect this shared broker's
            // evaluation.
            if (session.IsRemote || !IsEligibleForConsolidation(session) || !IsBoundToSharedBroker(session, state)) {
                continue;
            }
            bool brokerBacked = IsBrokerBackedSession(session);
            // A broker-backed session without a symbol id makes every symbol on this broker
            // unjudgeable, not only its own.
            if (brokerBacked && session.BrokerSymbolId <= 0L) {
                return null;
            }
            if (session.BrokerSymbolId != symbolId) {
                continue;
            }
            if (!brokerBacked) {
                // A non-broker-backed session on this symbol blocks evaluation until its status
                // reaches Ready in enum order.
                if (session.Status < LiveSessionStatus.Ready) {
                    return null;
                }
                continue;
            }
            // Simulation sessions without a nonzero allocation contribute nothing.
            if (IsSimulationSession(session) && (session.BrokerBackedVirtualAllocation is not {} simulated || simulated.SignedQuantityLots == 0m)) {
                continue;
            }
            if (!HasObservedSnapshot(session, observedAtUtc)) {
                return null;
            }
            // TryEnter does not wait: if another thread holds the session lock, the whole build
            // gives up with null.
            if (!Monitor.TryEnter(session.SyncRoot)) {
                return null;
            }
            try {
                // The allocation is read again under the lock, because it may have changed since
                // the unlocked check above.
                if (session.BrokerBackedVirtualAllocation is not {} allocation) {
                    return null;
                }
                entries.Add(new RiskSnapshot(session, allocation, false));
            }
            finally {
                Monitor.Exit(session.SyncRoot);
            }
        }
        foreach (LiveSessionEntry session in this.EnumerateExternalAllocationSessions(state, symbolId)) {
            // Entries with the flag set to true are external allocations; .Value throws if a
            // yielded session carries no allocation.
            entries.Add(new RiskSnapshot(session, session.BrokerBackedVirtualAllocation.Value, true));
        }
        // Ordinal ties on start time, then session id, then marker make the order the same on
        // every call.
        return entries.OrderBy<RiskSnapshot, DateTime>(x => x.StartedAtUtc).ThenBy<RiskSnapshot, string>(x => x.SessionId, StringComparer.Ordinal).ThenBy<RiskSnapshot, string>(x => x.Marker, StringComparer.Ordinal).ToList();
    }

    // Coleta as sessões locais (não remotas) do símbolo, prontas ou em execução, junto com
    // o resumo de dono de cada uma.
    private List<ValueTuple<LiveSessionEntry, global::App.Conversion.Snapshot>> CollectLocalSessionOwners(PositionKey state, long symbolId)
    {
        List<ValueTuple<LiveSessionEntry, global::App.Conversion.Snapshot>> owners = new();
        foreach (LiveSessionEntry session in this.EnumerateSessions())
        {
            // Status is read once so that the filter checks a single value.
            LiveSessionStatus status = session.Status;
            if (session.BrokerSymbolId != symbolId)
            {
                continue;
            }
            if (session.IsRemote)
            {
                continue;
            }
            if (status is not (LiveSessionStatus.Ready or LiveSessionStatus.Running))
            {
                continue;
            }
            // Sessions that are not attached are still listed, but with this flag set to false.
            bool attached = IsEligibleForConsolidation(session) && IsBoundToSharedBroker(session, state);
            global::App.Conversion.Snapshot ownerInfo = new global::App.Conversion.Snapshot(
                session.Id,
                session.StrategyKey,
                session.StartedAt,
                IsSimulationSession(session),
                IsBrokerBackedSession(session),
                IsMinimalSession(session),
                attached,
                session.BrokerBackedVirtualAllocation?.SignedQuantityLots);
            owners.Add((session, ownerInfo));
        }
        return owners;
    }
}
