using Microsoft.Extensions.Logging;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService
{
    /// <summary>The refusal of a legacy-approved start whose request differs from the approved one.</summary>
    private static class TrustedLegacyRequestContext
    {
        public const string PayloadMismatch = "The start request differs from the request that the legacy approval was given for.";
    }

    /// <summary>A session time that cannot be resolved (no session in the calendar's range) is none.</summary>
    private static DateTime? TryResolveTime(Func<DateTime?> resolve)
    {
        try
        {
            return resolve();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>The Binance profile of a crypto venue: the test network for a demo, else the venue's profile (global by default).</summary>
    private static string ResolveCryptoProvider(LiveVenueConnectionOptions venue)
        => venue.IsDemo ? "testnet" : string.IsNullOrWhiteSpace(venue.ProfileId) ? "global" : venue.ProfileId.Trim();

    /// <summary>The sessions bound to the shared broker connection, stopping ones included.</summary>
    private IEnumerable<LiveSessionEntry> GetTargetSessions(PositionKey target)
        => sessions.Values.Where(session => IsBoundToSharedBroker(session, target));

    /// <summary>The session's own broker connection is closed.</summary>
    private static bool IsKeyClosed(LiveSessionEntry session) => session.BrokerClient is not { IsConnected: true };

    /// <summary>A shared connection is kept while the service runs and the connection is not retired.</summary>
    private bool CanKeepTarget(PositionKey target) => !isDisposed && !IsConnectionRetired(target);

    /// <summary>Polls the shared connection again after the delay: its account display and reconcile refresh.</summary>
    private void ScheduleTargetPoll(PositionKey target, int delaySeconds, bool force)
        => _ = Task.Delay(TimeSpan.FromSeconds(delaySeconds), target.PollCts.Token)
            .ContinueWith(_ => StartDisplayRefresh(target, !force), CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);

    /// <summary>A session stops with its connection unless it is already stopping.</summary>
    private static bool ShouldStopWithTarget(LiveSessionEntry session) => !session.IsStopping && !session.Cts.IsCancellationRequested;

    /// <summary>Stops a session whose shared connection was dropped.</summary>
    private void RequestSessionStop(LiveSessionEntry session, int attempt, bool userRequested)
    {
        Logger.LogWarning("Stopping live session {SessionId}: its shared broker connection was dropped (attempt {Attempt}, user {UserRequested}).", session.Id, attempt, userRequested);
        StopSession(session);
    }

    /// <summary>The session holds the broker position open.</summary>
    private static bool IsPositionActive(LiveSessionEntry session, long positionId) => session.BrokerPositionRows.ContainsKey(positionId);

    /// <summary>The first session minute after the anchor: the minute after it, or the next session's open.</summary>
    private static DateTime? ResolveGapStart(WeeklyTradingScheduleChartSessionCalendar calendar, DateTime anchor)
    {
        var minute = anchor.AddMinutes(1);
        var open = calendar.GetDailyBarOpenUtc(minute);
        return open > minute ? open : minute;
    }

    /// <summary>The close of the session that the gap opens in.</summary>
    private static DateTime? ResolveGapEnd(WeeklyTradingScheduleChartSessionCalendar calendar, DateTime anchor)
        => ResolveGapStart(calendar, anchor) is { } start ? calendar.GetSessionCloseUtc(start) : null;
}
