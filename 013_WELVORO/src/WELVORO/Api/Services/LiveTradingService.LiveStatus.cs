/*
 * Turns price ticks into bars for the trading engine, decides which request failures count as
 * transient, finds the oldest active session for a strategy key, and builds the live-input status
 * snapshot for a session. ApplyPriceTick shares the session's pending bar under BarLock and
 * releases that lock before taking EngineGate to pass a finished bar to HandleLiveBar.
 * BuildLiveStatus copies remote sessions' status from the remote response. For local sessions it
 * checks in priority order: approved-connection disconnects, the session's own client disconnects,
 * a recorded fault, a live connection, and finally unknown.
 */
using System.Net;
using System.Net.Http;
using Analytics.Series;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Models;
namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Ticks fold into a pending bar keyed by its open time. A bar is handed to the engine only
    /// when a tick for a later open time arrives, so the newest bar stays pending until the
    /// next tick.
    /// </summary>
    private void ApplyPriceTick(LiveSessionEntry session, DateTime timestamp, decimal price)
    {
        // Zero or negative prices are ignored, so they never start or extend a bar.
        if (price <= decimal.Zero)
        {
            return;
        }

        // Every tick in the same resolution period maps to the same open time, which is the key
        // compared with the pending bar below.
        var barOpenTime = GetBarOpenTime(session.Resolution, timestamp);
        Bar completedBar = null;
        // Reading and replacing PendingSecondBar under one lock keeps two concurrent ticks from
        // reading the same pending bar and overwriting each other's update.
        lock (session.ChartSession.BarLock)
        {
            var pendingBar = session.ChartSession.PendingSecondBar;
            if (!pendingBar.HasValue)
            {
                session.ChartSession.PendingSecondBar = PendingBarState.Start(session.Symbol, barOpenTime, price, session.Resolution, IsQuoteDrivenBars(session));
            }
            else if (pendingBar.Value.Timestamp == barOpenTime)
            {
                // The pending bar is a nullable value, so Value yields a copy and the updated bar
                // must be stored back.
                session.ChartSession.PendingSecondBar = pendingBar.Value.WithPrice(price);
            }
            else if (barOpenTime < pendingBar.Value.Timestamp)
            {
                // A tick from an earlier bar period arrives too late and is dropped.
                return;
            }
            else
            {
                // A later open time closes the pending bar and starts a new
                // one from this tick.
                completedBar = pendingBar.Value.ToBar();
                session.ChartSession.PendingSecondBar = PendingBarState.Start(session.Symbol, barOpenTime, price, session.Resolution, IsQuoteDrivenBars(session));
            }
        }

        // Starting or extending a bar completes nothing, so the engine is not called.
        if (completedBar is null)
        {
            return;
        }

        // BarLock is already released here, so engine work does not hold up other ticks folding
        // into the pending bar; EngineGate serializes HandleLiveBar calls for this session.
        lock (session.EngineGate)
        {
            // The completed bar is relabelled with the engine's symbol before the engine sees it.
            HandleLiveBar(session, completedBar.WithSymbol(GetEngineSymbol(session)), session.SymbolId);
        }
    }

    /// <summary>
    /// OperationCanceledException also counts as transient, so a cancelled call is treated as
    /// retryable by this check.
    /// </summary>
    private static bool IsTransientFailure(Exception exception)
    {
        // TooManyRequests counts as retryable alongside 408, 502, 503 and 504. Connection-level errors
        // with no status are also covered.
        return exception is TimeoutException or OperationCanceledException
            || exception is HttpRequestException
            {
                StatusCode: HttpStatusCode.TooManyRequests
                    or HttpStatusCode.RequestTimeout
                    or HttpStatusCode.BadGateway
                    or HttpStatusCode.ServiceUnavailable
                    or HttpStatusCode.GatewayTimeout
            }
            || exception is HttpRequestException
            {
                // This second pattern matches on the request error kind regardless of any status
                // code.
                HttpRequestError: HttpRequestError.NameResolutionError
                    or HttpRequestError.ConnectionError
                    or HttpRequestError.ResponseEnded
            };
    }

    private bool TryFindByStrategyKey(string strategyKey, out LiveSessionEntry session)
    {
        // Ordering by creation time makes the oldest active session win when several share the
        // key.
        foreach (var candidate in sessions.Values.OrderBy(entry => entry.CreatedAtUtc))
        {
            if (!IsActiveStatus(candidate.Status))
            {
                continue;
            }

            // Ordinal comparison means keys differing only in case do not match.
            if (string.Equals(candidate.StrategyKey, strategyKey, StringComparison.Ordinal))
            {
                session = candidate;
                return true;
            }
        }

        session = null;
        return false;
    }

    private static DateTime? ResolveStartedAt(LiveSessionEntry session, LiveSessionStatusResponse remoteStatus)
    {
        // Local sessions and remote sessions whose start is unconfirmed get no start time.
        if (!session.IsRemote || !IsRemoteStartConfirmed(session))
        {
            return null;
        }

        var reportedStartedAt = remoteStatus?.StartedAt;
        if (reportedStartedAt.HasValue)
        {
            var reported = reportedStartedAt.Value;
            // A reported time counts only if it is UTC-kind and not default; a Local-kind value
            // falls through to the start-response time.
            if (reported.Kind == DateTimeKind.Utc && reported != default)
            {
                return reported;
            }
        }

        var startResponseStartedAt = session.RemoteStartResponseStartedAt;
        if (startResponseStartedAt.Kind == DateTimeKind.Utc && startResponseStartedAt != default)
        {
            return startResponseStartedAt;
        }

        return null;
    }

    private static LiveStatusSnapshot BuildLiveStatus(LiveSessionEntry session, LiveSessionStatusResponse remoteStatus)
    {
        if (session.IsRemote)
        {
            // A blank remote status becomes unknown, the last input time falls back to the last
            // bar time, and a missing response reads as not stale.
            var remoteInputStatus = remoteStatus?.LiveInputStatus;
            return new LiveStatusSnapshot(
                string.IsNullOrWhiteSpace(remoteInputStatus) ? Localization.Messages.LiveInputUnknownStatus() : remoteStatus.LiveInputStatus,
                remoteStatus?.LiveInputDetails,
                remoteStatus?.LiveInputFaultAtUtc,
                remoteStatus?.LastLiveInputAtUtc ?? remoteStatus?.LastBarTimestamp,
                remoteStatus?.IsLiveInputStale ?? false);
        }

        var lastLiveInputAt = GetLastLiveInputAt(session);
        var isActive = session.Status is LiveSessionStatus.Starting or LiveSessionStatus.Running;
        var brokerDisconnected = isActive && session.BrokerClient != null && !session.BrokerClient.IsConnected;
        var marketDataDisconnected = isActive && session.MarketDataClient != null && !session.MarketDataClient.IsConnected;

        // Without an execution owner, the session's own approved accounts and feeds are checked.
        var owner = session.ExecutionOwner ?? session;
        // FirstOrDefault yields a default pair with a null Value when nothing is disconnected,
        // which is why Value is tested below.
        var disconnectedAccount = owner.ApprovedExecutionAccounts.FirstOrDefault(pair => pair.Value?.BrokerClient is { IsConnected: false });
        var disconnectedFeed = owner.ApprovedDataFeeds.FirstOrDefault(pair => pair.Value?.MarketDataClient is { IsConnected: false });

        // An account disconnect is reported ahead of a feed disconnect, and the snapshot is stale
        // only when a feed is down.
        if (isActive && (disconnectedAccount.Value != null || disconnectedFeed.Value != null))
        {
            var faultDetails = disconnectedAccount.Value != null
                ? $"{Localization.Messages.ExecutionAccountDisconnectedPrefix()}{disconnectedAccount.Key}{Localization.Messages.ConnectionIdSeparator()}{disconnectedAccount.Value.Request.BrokerId}{Localization.Messages.DisconnectedSuffix()}"
                : $"{Localization.Messages.DataFeedDisconnectedPrefix()}{disconnectedFeed.Key}{Localization.Messages.ConnectionIdSeparator()}{disconnectedFeed.Value.Request.DataFeedId}{Localization.Messages.DisconnectedSuffix()}";
            return new LiveStatusSnapshot(Localization.Messages.LiveInputFaultedStatus(), faultDetails, session.LiveInputFaultAtUtc, lastLiveInputAt, disconnectedFeed.Value != null);
        }

        if (brokerDisconnected || marketDataDisconnected)
        {
            // A broker drop alone makes input stale only when no separate market-data client
            // exists; with a separate, connected market-data client it is not stale.
            var isStale = marketDataDisconnected
                || brokerDisconnected && (session.MarketDataClient == null || ReferenceEquals(session.BrokerClient, session.MarketDataClient));
            // Existing fault details are kept when the status is already faulted; otherwise
            // disconnect text is built.
            var details = IsFaultedInputStatus(session.LiveInputStatus) ? session.LiveInputDetails : null;
            if (string.IsNullOrWhiteSpace(details))
            {
                details = BuildDisconnectedDetails(session, Localization.Messages.LiveInputFaultedStatus(), isStale);
            }

            return new LiveStatusSnapshot(Localization.Messages.LiveInputFaultedStatus(), details, session.LiveInputFaultAtUtc, lastLiveInputAt, isStale);
        }

        // A recorded fault is reported as-is even when no disconnect was detected above.
        if (IsFaultedInputStatus(session.LiveInputStatus))
        {
            return new LiveStatusSnapshot(session.LiveInputStatus, session.LiveInputDetails, session.LiveInputFaultAtUtc, lastLiveInputAt, session.IsLiveInputStale);
        }

        // One connected client suffices; existing details are kept only if the status is already
        // Live, else the healthy text is used.
        if (isActive && (session.BrokerClient?.IsConnected == true || session.MarketDataClient?.IsConnected == true))
        {
            var liveDetails = string.Equals(session.LiveInputStatus, Localization.Messages.LiveInputLiveStatus(), StringComparison.Ordinal)
                ? session.LiveInputDetails
                : Localization.Messages.LiveInputHealthyDetails();
            return new LiveStatusSnapshot(Localization.Messages.LiveInputLiveStatus(), liveDetails, null, lastLiveInputAt, false);
        }

        // Inactive sessions, and active ones with no connected client, end here as unknown.
        return new LiveStatusSnapshot(Localization.Messages.LiveInputUnknownStatus(), session.LiveInputDetails, session.LiveInputFaultAtUtc, lastLiveInputAt, false);
    }
}
