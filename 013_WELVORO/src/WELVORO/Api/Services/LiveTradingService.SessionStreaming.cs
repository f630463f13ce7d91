/*
 * Starts and stops a background stream for each live session, and provides helpers for live
 * sessions and broker account actions. EnsureSessionStreaming keeps a streaming task running only
 * while the session is active, the service is not disposed and the session has open subscribers.
 * Otherwise it cancels the stream and returns the last task, so callers can wait for it to finish.
 * The remaining methods map remote session ids to local keys, turn exceptions into message text,
 * check that a request matches exactly one position, and build starting-balance limits.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : WELVORO.Api.Services.AccountFigures.IAccountFiguresTargetSource, IDisposable, WELVORO.Api.Services.Notifications.INotificationActionExecutor
{
    /// <summary>
    /// Returns a completed task when it starts a stream or when there is nothing to do. On the stop
    /// path it returns the stored task instead.
    /// </summary>
    private Task EnsureSessionStreaming(LiveSessionEntry session, bool forceStop = false)
    {
        SessionStartContext context = new SessionStartContext();
        context.yys = this;
        context.yyt = session;
        // These checks run before the lock, so a session that lacks a handler, a remote id or a
        // host is left as it is.
        if (WebSocketHandler == null)
        {
            return Task.CompletedTask;
        }
        if (session.RemoteSessionId == null)
        {
            return Task.CompletedTask;
        }
        if (session.RunningOn == null)
        {
            return Task.CompletedTask;
        }
        // Holding the session's lock keeps the check, the start and the stop together, so
        // concurrent callers cannot start two streams.
        lock (session.ucy)
        {
            bool shouldStream = !forceStop && !isDisposed && !session.Cts.IsCancellationRequested;
            if (shouldStream)
            {
                LiveSessionStatus status = session.Status;
                // The cast folds the range test into a single comparison. A status of 3 gives 0
                // and a status of 5 gives 2, and both count as finished. A status of 2 gives -1,
                // which becomes a very large unsigned value, so it is not finished.
                bool isFinished = (uint)((int)status - 3) <= 2u;
                shouldStream = !isFinished;
            }
            if (shouldStream && WebSocketHandler.HasOpenSubscribers(session.Id))
            {
                // A non-null Cancellation means a stream is already running, so a second one is
                // not launched.
                if (session.Cancellation != null)
                {
                    return Task.CompletedTask;
                }
                // The previous task is kept in the context before the field is overwritten below.
                context.yyu = session.uda;
                // Because the source is linked, cancelling session.Cts also stops the stream.
                // Cancelling only this source leaves the session itself running.
                context.yyv = CancellationTokenSource.CreateLinkedTokenSource(session.Cts.Token);
                session.Cancellation = context.yyv;
                session.uda = Task.Run(new Func<Task>(context.yyw));
                return Task.CompletedTask;
            }
            // The stop path clears Cancellation so that a later call can start a fresh stream.
            session.Cancellation?.Cancel();
            session.Cancellation = null;
            return session.uda;
        }
    }

    /// <summary>
    /// Returns null for a null id. If the id matches the given session's own remote id, it returns
    /// that session's Id without scanning.
    /// </summary>
    private string FindSessionKey(LiveSessionEntry session, string remoteSessionId)
    {
        if (remoteSessionId == null)
        {
            return null;
        }
        if (remoteSessionId == session.RemoteSessionId)
        {
            return session.Id;
        }
        // Returns the first remote entry with the same remote id on the same host, compared
        // case-insensitively, in enumeration order.
        foreach (KeyValuePair<string, LiveSessionEntry> entry in sessions)
        {
            LiveSessionEntry candidate = entry.Value;
            if (candidate.RemoteSessionId == remoteSessionId
                && candidate.IsRemote
                && string.Equals(candidate.RunningOn, session.RunningOn, StringComparison.OrdinalIgnoreCase))
            {
                return candidate.Id;
            }
        }
        return null;
    }

    private static string GetFailureMessage(Exception ex)
    {
        AggregateException aggregate = ex as AggregateException;
        // An AggregateException that wraps exactly one exception is unwrapped, so the inner
        // exception decides the message.
        Exception failure = aggregate?.InnerExceptions != null && aggregate.InnerExceptions.Count == 1
            ? aggregate.InnerExceptions[0]
            : ex;
        // Cancellation and timeouts get one fixed localized message. Any other failure passes its
        // own message through al.
        bool timedOut = failure is OperationCanceledException || failure is TimeoutException;
        if (timedOut)
        {
            return Localization.Messages.dXq();
        }
        return al(failure.Message);
    }

    private static void ResolvePosition(BrokerPositionAccountDto snapshot, LiveBrokerAccountActionRequest request)
    {
        PositionMatchContext matchContext = new PositionMatchContext();
        matchContext.A = request;
        // Taking two matches is enough to tell the cases apart: zero matches and more than one are
        // both rejected.
        LivePositionDto[] matches = ((IEnumerable<LivePositionDto>)snapshot.Positions).Where(new Func<LivePositionDto, bool>(matchContext.yyr)).Take(2).ToArray();
        if (matches.Length != 1)
        {
            throw aj(Localization.Messages.dXE());
        }
        LivePositionDto livePositionDto = matches[0];
        // The single match must have the same broker, symbol and account, a non-null account key
        // and the same side, and hold at least the requested volume.
        if (!string.Equals(livePositionDto.Source, snapshot.BrokerId, StringComparison.OrdinalIgnoreCase)
            || !C(snapshot.BrokerId, livePositionDto.Symbol, request.Symbol)
            || !string.Equals(livePositionDto.AccountKey, snapshot.AccountKey, StringComparison.OrdinalIgnoreCase)
            || livePositionDto.AccountKey == null
            || livePositionDto.Side != request.Side
            || livePositionDto.VolumeUnits < request.VolumeUnits)
        {
            throw aj(Localization.Messages.dXe());
        }
        DateTimeOffset? requestedOpenedAt = request.OpenedAt;
        if (requestedOpenedAt.HasValue)
        {
            DateTimeOffset requested = requestedOpenedAt.GetValueOrDefault();
            DateTime? openedAtUtc = livePositionDto.OpenedAt?.ToUniversalTime();
            // Times are compared in UTC. When the request has no OpenedAt, this check is skipped.
            if (!openedAtUtc.HasValue || openedAtUtc.GetValueOrDefault() != requested.UtcDateTime)
            {
                throw aj(Localization.Messages.dXe());
            }
        }
    }

    private static PriceLimits BuildVenueAccount(LiveVenueConnectionOptions connection)
    {
        if (TradingVenueIds.Normalize(connection.ProviderId) != Localization.Messages.FE())
            return null;
        SimulationVenueOptions simulationVenueOptions = connection.Simulation;
        if (simulationVenueOptions == null)
            return null;
        long? startingBalanceRaw = simulationVenueOptions.AccountStartingBalanceRaw;
        if (!startingBalanceRaw.HasValue)
            return null;
        uint? moneyDigits = simulationVenueOptions.AccountMoneyDigits;
        if (!moneyDigits.HasValue)
            return null;
        uint digits = moneyDigits.GetValueOrDefault();
        // A digit count above 18 yields null rather than a balance.
        if (digits > 18u)
            return null;
        decimal startingBalance = A(startingBalanceRaw.GetValueOrDefault(), digits);
        string currency = string.IsNullOrWhiteSpace(simulationVenueOptions.AccountCurrency) ? null : simulationVenueOptions.AccountCurrency.Trim().ToUpperInvariant();
        return new PriceLimits(currency, new decimal?(startingBalance), new decimal?(startingBalance), new decimal?(), new decimal?());
    }

    private PriceLimits ResolveExecutionAccount(LiveExecutionAccountDto account, LiveVenueConnectionOptions connection)
    {
        // Each missing input below, from the lookup itself to the balance value, makes the method
        // return null.
        Func<long, bool, ValueTuple<string, decimal?>?> balanceLookup = this.CachedCTraderAccountBalanceLookup;
        if (balanceLookup == null)
            return null;
        if (TradingVenueIds.Normalize(connection.ProviderId) != Localization.Messages.mB())
            return null;
        if (connection.AccountId <= 0L)
            return null;
        bool? isDemo = account.IsDemo;
        if (!isDemo.HasValue)
            return null;
        // The lookup is keyed by the account id and the demo flag together.
        ValueTuple<string, decimal?>? balance = balanceLookup(connection.AccountId, isDemo.GetValueOrDefault());
        if (!balance.HasValue)
            return null;
        decimal? startingBalance = balance.GetValueOrDefault().Item2;
        if (!startingBalance.HasValue)
            return null;
        decimal valueOrDefault = startingBalance.GetValueOrDefault();
        string currency = string.IsNullOrWhiteSpace(balance.Value.Item1) ? null : balance.Value.Item1;
        return new PriceLimits(currency, new decimal?(valueOrDefault), new decimal?(), new decimal?(), new decimal?());
    }
}
