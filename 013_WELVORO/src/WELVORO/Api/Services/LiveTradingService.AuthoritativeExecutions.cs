/*
 * Wires a position key's broker client to account-level spot, execution, order-error and
 * position-push events, then turns incoming executions into state changes. Execution events are
 * checked against the key's account and deep-cloned into the key's AuthoritativeExecutions channel
 * as records with a completion source. Deposit/withdraw events and closing deals are rebuilt into
 * a single balance mutation. Bonus and swap executions become closure records keyed by their ids
 * and stamped with a SHA-256 of the serialized event. Matching sessions get position updates under
 * their EngineGate lock, and per-position version high-water marks are kept in a queue capped at
 * 2048 ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Google.Protobuf;
using WELVORO.CTrader.Api;
using WELVORO.Api.Models;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services
{
    public sealed partial class LiveTradingService : WELVORO.Api.Services.AccountFigures.IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
    {
        /// <summary>
        /// Picks one of three handler sets, and the first match returns. An ordinal match of
        /// ProviderId wins over UsesEventDrivenOrderState, and only the final fallback also listens
        /// for account position pushes. Every call that gets past the guard attaches the spot
        /// handler and subscribes to unrealized PnL first.
        /// </summary>
        private void SubscribeAccountEvents(PositionKey positionKey)
        {
            AccountEventBinder binder = new AccountEventBinder();
            binder.A = positionKey;
            binder.ztd = this;
            // Any stored handler means this key is already subscribed, so returning here keeps
            // events from being handled twice. The spot handler is stored under the same lock, so
            // a concurrent call for this key sees it and returns.
            lock (binder.A.stateLock)
            {
                if (binder.A.AccountPositionSpotHandler != null
                    || binder.A.AccountExecutionHandler != null
                    || binder.A.AccountOrderErrorHandler != null
                    || binder.A.AccountPositionPushHandler != null)
                {
                    return;
                }
                binder.A.AccountPositionSpotHandler = new EventHandler<ProtoOASpotEvent>(binder.zte);
            }
            // The event is attached outside the lock, after the handler is stored, so the guard
            // above already sees this key as subscribed.
            binder.A.BrokerClient.SpotEventReceived += binder.A.AccountPositionSpotHandler;
            this.SubscribeToUnrealizedPnl(binder.A);
            if (string.Equals(binder.A.ProviderId, Messages.ErrorText.mB(), StringComparison.Ordinal))
            {
                binder.A.AccountExecutionHandler = new EventHandler<ProtoOAExecutionEvent>(binder.ztf);
                binder.A.AccountOrderErrorHandler = new EventHandler<ProtoOAOrderErrorEvent>(binder.ztg);
                binder.A.BrokerClient.ExecutionEventReceived += binder.A.AccountExecutionHandler;
                binder.A.BrokerClient.OrderErrorEventReceived += binder.A.AccountOrderErrorHandler;
                return;
            }
            if (binder.A.UsesEventDrivenOrderState)
            {
                binder.A.AccountExecutionHandler = new EventHandler<ProtoOAExecutionEvent>(binder.ztj);
                binder.A.AccountOrderErrorHandler = new EventHandler<ProtoOAOrderErrorEvent>(binder.ztk);
                binder.A.BrokerClient.ExecutionEventReceived += binder.A.AccountExecutionHandler;
                binder.A.BrokerClient.OrderErrorEventReceived += binder.A.AccountOrderErrorHandler;
                return;
            }
            // The fallback path registers no order-error handler, so AccountOrderErrorHandler
            // stays null here.
            binder.A.AccountExecutionHandler = new EventHandler<ProtoOAExecutionEvent>(binder.zth);
            binder.A.BrokerClient.ExecutionEventReceived += binder.A.AccountExecutionHandler;
            // Push updates are wired only when the broker client also implements
            // ILiveBrokerAccountPositions. Otherwise AccountPositionPushHandler stays null.
            ILiveBrokerAccountPositions accountPositions = binder.A.BrokerClient as ILiveBrokerAccountPositions;
            if (accountPositions != null)
            {
                binder.A.AccountPositionPushHandler = new EventHandler<LiveBrokerAccountPosition>(binder.zti);
                accountPositions.AccountPositionChanged += binder.A.AccountPositionPushHandler;
            }
        }

        /// <summary>
        /// Both a missing account id flag and a different account id are rejected. The error is
        /// passed to A before it is thrown, so the caller still sees the exception.
        /// </summary>
        private static AuthoritativeExecutionRecord RecordAuthoritativeExecution(PositionKey positionKey, ProtoOAExecutionEvent executionEvent)
        {
            if (!executionEvent.HasCtidTraderAccountId || executionEvent.CtidTraderAccountId != positionKey.BrokerClient.AccountId)
            {
                InvalidDataException accountMismatch = new InvalidDataException(
                    $"{Messages.ErrorText.dOV()}{executionEvent.CtidTraderAccountId}{Messages.ErrorText.dOv()}{positionKey.BrokerClient.AccountId}{Messages.ErrorText.Bc()}");
                A(positionKey, accountMismatch);
                throw accountMismatch;
            }
            // Clone gives a deep protobuf copy, so the queued record does not change if the
            // caller's event object does. RunContinuationsAsynchronously keeps awaiters of
            // Completion from running inline on whichever thread completes it.
            AuthoritativeExecutionRecord record = new AuthoritativeExecutionRecord(executionEvent.Clone(), DateTime.UtcNow, new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));
            // A null channel makes the expression false through ?? and is handled like a rejected
            // write (for example a full or completed channel). Both lead to the failure path
            // below.
            if (positionKey.AuthoritativeExecutions?.Writer.TryWrite(record) ?? false)
            {
                return record;
            }
            InvalidDataException queueFull = new InvalidDataException($"{Messages.ErrorText.dOW()}{1024}{Messages.ErrorText.BJb()}");
            // The record's completion is faulted with the same exception that is thrown, so it
            // never stays pending.
            record.Completion.TrySetException(queueFull);
            A(positionKey, queueFull);
            throw queueFull;
        }

        /// <summary>
        /// Returns null when the event has neither a deposit/withdraw nor a deal with
        /// ClosePositionDetail. Having both is rejected as ambiguous. Each branch feeds exactly one
        /// item to Reconstruct, and Enumerable.Single throws unless exactly one mutation comes
        /// back.
        /// </summary>
        private static CTraderAuthoritativeBalanceMutation BuildBalanceMutation(ProtoOAExecutionEvent executionEvent)
        {
            ProtoOADepositWithdraw depositWithdraw = executionEvent.DepositWithdraw;
            ProtoOADeal closingDeal = executionEvent.Deal?.ClosePositionDetail != null ? executionEvent.Deal : null;
            if (depositWithdraw != null)
            {
                if (closingDeal != null)
                {
                    throw new InvalidDataException(Messages.ErrorText.dOw());
                }
                // The 0 to long.MaxValue bounds give validation an open range, so no time window
                // can exclude this operation.
                CTraderClient.ValidateCashFlowHistoryOperation(depositWithdraw, 0L, long.MaxValue);
                decimal delta = CTraderClient.ScaleCashFlowMoney(depositWithdraw.Delta, depositWithdraw.MoneyDigits);
                decimal balance = CTraderClient.ScaleCashFlowMoney(depositWithdraw.Balance, depositWithdraw.MoneyDigits);
                // The state before the change is rebuilt backwards from the post-change figures.
                // For example, a scaled balance of 1000 with delta 200 gives a starting balance of
                // 800 at BalanceVersion - 1. The checked subtraction throws OverflowException
                // instead of wrapping when the version is long.MinValue.
                return Enumerable.Single(CTraderAuthoritativeBalanceSequence.Reconstruct(
                    checked(depositWithdraw.BalanceVersion - 1L),
                    balance - delta,
                    new ListWrappers.SingleItemList<ProtoOADepositWithdraw>(depositWithdraw),
                    Array.Empty<ProtoOADeal>()));
            }
            if (closingDeal == null)
            {
                return null;
            }
            // A closing deal works the same way: its starting balance is ResultingAccountBalance
            // minus NetBalanceChange, at the version before BalanceVersion.
            AuthoritativeBrokerCloseEconomics closeEconomics = BuildCloseEconomics(closingDeal.DealId, closingDeal.ClosePositionDetail);
            return Enumerable.Single(CTraderAuthoritativeBalanceSequence.Reconstruct(
                checked(closeEconomics.BalanceVersion - 1L),
                closeEconomics.ResultingAccountBalance - closeEconomics.NetBalanceChange,
                Array.Empty<ProtoOADepositWithdraw>(),
                new ListWrappers.SingleItemList<ProtoOADeal>(closingDeal)));
        }

        /// <summary>
        /// Only BonusDepositWithdraw and Swap executions are accepted, and any other type throws
        /// with the type in the message. The hash covers the full serialized event, and
        /// Convert.ToHexString gives uppercase hex.
        /// </summary>
        private static PositionClosureRecord BuildPositionClosureRecord(ProtoOAExecutionEvent executionEvent)
        {
            string payloadHash = Convert.ToHexString(SHA256.HashData(executionEvent.ToByteArray()));
            if (executionEvent.ExecutionType == ProtoOAExecutionType.BonusDepositWithdraw)
            {
                ProtoOABonusDepositWithdraw bonus = executionEvent.BonusDepositWithdraw ?? throw new InvalidDataException(Messages.ErrorText.dOX());
                // Ids and timestamps must be positive, and MoneyDigits must be present and at most
                // 18. Otherwise the event is rejected before any record is built.
                if (bonus.BonusHistoryId <= 0L || bonus.ChangeBonusTimestamp <= 0L || !bonus.HasMoneyDigits || bonus.MoneyDigits > 18u)
                {
                    throw new InvalidDataException(Messages.ErrorText.dOx());
                }
                return new PositionClosureRecord(
                    $"{Messages.ErrorText.dOY()}{bonus.BonusHistoryId}",
                    Messages.ErrorText.Ds(),
                    payloadHash,
                    DateTimeOffset.FromUnixTimeMilliseconds(bonus.ChangeBonusTimestamp).UtcDateTime);
            }
            if (executionEvent.ExecutionType == ProtoOAExecutionType.Swap)
            {
                ProtoOAPosition position = executionEvent.Position;
                if (position == null)
                {
                    throw new InvalidDataException(Messages.ErrorText.dOy());
                }
                if (position.PositionId <= 0L || !position.HasUtcLastUpdateTimestamp || position.UtcLastUpdateTimestamp <= 0L)
                {
                    throw new InvalidDataException(Messages.ErrorText.dOZ());
                }
                // The key joins the position id with its last-update timestamp, so each swap
                // update of one position gets its own record. The same timestamp, read as Unix
                // milliseconds, becomes the UTC closure time.
                return new PositionClosureRecord(
                    $"{Messages.ErrorText.dOz()}{position.PositionId}{Messages.ErrorText.Dx()}{position.UtcLastUpdateTimestamp}",
                    Messages.ErrorText.DS(),
                    payloadHash,
                    DateTimeOffset.FromUnixTimeMilliseconds(position.UtcLastUpdateTimestamp).UtcDateTime);
            }
            throw new InvalidDataException($"{Messages.ErrorText.doA()}{executionEvent.ExecutionType}{Messages.ErrorText.doa()}");
        }

        private LiveSessionEntry FindMatchingAccount(PositionKey positionKey, ProtoOAExecutionEvent executionEvent)
        {
            PositionLookupContext context = new PositionLookupContext();
            context.A = positionKey;
            context.zts = this;
            context.ztt = executionEvent;
            // Deposit/withdraw and bonus events are account-wide, so no session is scanned for
            // them.
            if (context.ztt.DepositWithdraw != null || context.ztt.BonusDepositWithdraw != null)
            {
                return null;
            }
            LiveSessionEntry[] matches = this.m().Where(new Func<LiveSessionEntry, bool>(context.ztu)).ToArray();
            // More than one match throws with the count. No match returns null, and exactly one is
            // returned.
            if (matches.Length > 1)
            {
                throw new InvalidDataException($"{Messages.ErrorText.dob()}{matches.Length}{Messages.ErrorText.doC()}");
            }
            if (matches.Length == 0)
            {
                return null;
            }
            return matches[0];
        }

        /// <summary>
        /// Returns false without locking when session.ujb has no entry for the position id.
        /// Otherwise it returns true after the update, or throws if restoring the mapped position
        /// fails.
        /// </summary>
        private bool ApplyPositionUpdate(LiveSessionEntry session, ProtoOAPosition position, LivePositionDto mapped)
        {
            PositionUpdateContext context = new PositionUpdateContext();
            context.A = position;
            if (!session.ujb.ContainsKey(context.A.PositionId))
            {
                return false;
            }
            lock (session.EngineGate)
            {
                if (session.Engine != null)
                {
                    // The filter delegate is cached in context.zuc, so it is built at most once
                    // per context.
                    Func<KeyValuePair<long, long>, bool> linkedFilter = context.zuc ??= new Func<KeyValuePair<long, long>, bool>(context.zud);
                    // The matches are copied to an array first, so the loop does not enumerate uja
                    // while ReportHedgeClose runs.
                    KeyValuePair<long, long>[] linked = session.uja.Where(linkedFilter).ToArray();
                    for (int index = 0; index < linked.Length; index++)
                    {
                        HedgePosition hedge = session.Engine.Positions.GetHedgePosition(linked[index].Key);
                        if (hedge != null)
                        {
                            // If a(...) yields no time from the position's last-update timestamp,
                            // the current UTC time is used instead.
                            this.ReportHedgeClose(session, hedge, a(context.A.UtcLastUpdateTimestamp) ?? DateTime.UtcNow, context.A.PositionId, Messages.ErrorText.doc());
                        }
                    }
                }
                session.uin.A(context.A.PositionId, out LivePositionDto _);
                this.a(session, session.Symbol, context.A.PositionId);
                // OpenPositions is reset from uin.Count after the removal, so it tracks the
                // dictionary and not a running tally.
                session.OpenPositions = session.uin.Count;
                if (mapped == null || session.Engine == null)
                {
                    return true;
                }
                // The mapped position is restored only when an engine exists. A failed restore
                // throws with its error text while the lock is still held.
                if (!this.RestoreRecoveredPositions(session, new ListWrappers.SingleItemList<LivePositionDto>(mapped), out string error))
                {
                    throw new InvalidDataException(error);
                }
            }
            return true;
        }

        /// <summary>
        /// Position is dereferenced without a null check, so callers must pass an event that
        /// carries one. A missing snapshot reads as (0, 0, false).
        /// </summary>
        private static void RecordPositionVersion(PositionKey positionKey, ProtoOAExecutionEvent executionEvent)
        {
            ProtoOAPosition position = executionEvent.Position;
            positionKey.sessionSnapshots.TryGetValue(position.PositionId, out (long, long, bool) previous);
            (long, long, bool) current = (
                Math.Max(previous.Item1, executionEvent.Deal?.ClosePositionDetail?.BalanceVersion ?? 0L),
                Math.Max(previous.Item2, position.UtcLastUpdateTimestamp),
                A(position));
            positionKey.sessionSnapshots[position.PositionId] = current;
            // Only snapshots whose third item is true are queued, and queued ids are the only ones
            // that can be evicted.
            if (!current.Item3)
            {
                return;
            }
            positionKey.pendingIds.Enqueue(position.PositionId);
            // The queue is trimmed oldest-first until it holds at most 2048 ids. An id can be
            // queued more than once, but Remove succeeds only while its snapshot exists, so each
            // stored snapshot is folded in at most once.
            while (positionKey.pendingIds.Count > 2048)
            {
                long evictedId = positionKey.pendingIds.Dequeue();
                if (positionKey.sessionSnapshots.Remove(evictedId, out (long, long, bool) evicted))
                {
                    // Evicted values are merged by max into the key's spotSequence and
                    // executionSequence, so their high-water marks survive after the per-position
                    // entry is dropped.
                    positionKey.spotSequence = Math.Max(positionKey.spotSequence, evicted.Item1);
                    positionKey.executionSequence = Math.Max(positionKey.executionSequence, evicted.Item2);
                }
            }
        }
    }
}
