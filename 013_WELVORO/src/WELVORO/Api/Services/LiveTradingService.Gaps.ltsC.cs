using Microsoft.Extensions.Logging;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.Api.Services;

/// <summary>
/// The members that pieces .35, .37, .38, .40-.43, .45-.47, .50 and .52 call and that no file
/// declares, written from those calls.
/// </summary>
public sealed partial class LiveTradingService
{
    // ---- quotes (piece .50) ----

    /// <summary>A buy is priced at the ask, a sell at the bid; any other side at the mid.</summary>
    private static decimal SelectSidePrice(string side, decimal bid, decimal ask)
    {
        if (string.Equals(side, nameof(OrderDirection.Buy), StringComparison.OrdinalIgnoreCase))
            return ask;
        if (string.Equals(side, nameof(OrderDirection.Sell), StringComparison.OrdinalIgnoreCase))
            return bid;
        return (bid + ask) / 2m;
    }

    /// <summary>
    /// A spot is accepted unless it is older than the last one the session accepted; a timestamp
    /// of zero or less is never accepted.
    /// </summary>
    private static bool IsSpotTimestampAccepted(LiveSessionEntry session, long symbolId, long timestamp)
    {
        if (timestamp <= 0)
            return false;
        DateTime observedUtc = DateTimeOffset.FromUnixTimeMilliseconds(timestamp).UtcDateTime;
        return session.LastAcceptedSpotTimestampUtc is not DateTime lastAccepted || observedUtc >= lastAccepted;
    }

    /// <summary>A shared spot is fresh when it has a timestamp that was accepted and the session's live input is not stale.</summary>
    private static bool IsSharedSpotFresh(LiveSessionEntry session, long? timestamp, bool accepted)
        => timestamp.HasValue && accepted && !session.IsLiveInputStale;

    /// <summary>
    /// The connection options for venueId: the request's broker options when they name it,
    /// else the fallback, else bare options naming the venue.
    /// </summary>
    private static LiveVenueConnectionOptions ResolveVenueOptions(LiveSessionStartRequest request, string? venueId, LiveVenueConnectionOptions? fallback)
    {
        LiveVenueConnectionOptions? requested = request?.BrokerVenueOptions;
        if (requested is not null && (string.IsNullOrWhiteSpace(venueId) || string.Equals(requested.ProviderId, venueId, StringComparison.OrdinalIgnoreCase)))
            return requested;
        return fallback ?? new LiveVenueConnectionOptions { ProviderId = venueId ?? string.Empty };
    }

    /// <summary>Subscribes the session's symbol again, so the venue sends a current spot.</summary>
    private static async Task RefreshBrokerQuoteAsync(LiveSessionEntry session, CancellationToken cancellationToken)
    {
        ILiveBrokerClient client = session.MarketDataClient ?? session.BrokerClient;
        await client.SubscribeSpotsAsync(new[] { session.BrokerSymbolId }, true, cancellationToken).ConfigureAwait(false);
    }

    // ---- data loaders (piece .52) ----

    /// <summary>The adjustment modes of the Alpaca stock history that the loader choice reads.</summary>
    private static class HistoricalAdjustmentModes
    {
        public const string Raw = "raw";
    }

    /// <summary>A blank mode is raw; any other is trimmed and lower-cased.</summary>
    private static string ResolveAlpacaHistoricalAdjustment(string? historicalAdjustmentMode)
        => string.IsNullOrWhiteSpace(historicalAdjustmentMode)
            ? HistoricalAdjustmentModes.Raw
            : historicalAdjustmentMode.Trim().ToLowerInvariant();

    /// <summary>
    /// Alpaca stock bars for an adjusted mode: the market folders that the Alpaca data sync fills
    /// for the options' feed, read as closed bars only.
    /// </summary>
    private IDataLoader CreateRealTimeAlpacaStockMarketDataLoader(LiveVenueConnectionOptions options, string adjustment, bool closedBarsOnly)
        => new EquityDataLoader(
            TradingConfiguration.DataFolder,
            null,
            TradingVenueDataPaths.ResolveEquityMarketFolders(
                TradingVenueIds.Alpaca,
                TradingConfiguration.DataFolder,
                options.MarketDataFeed ?? TradingConfiguration.Alpaca?.DefaultMarketDataFeed));

    /// <summary>The futures venues read their contract's files as they are; no roll stitching stands in this build.</summary>
    private static IDataLoader WrapFuturesDataLoader(LiveVenueConnectionOptions options, IDataLoader loader) => loader;

    /// <summary>The data subfolder of a fallback venue: its credential profile, else its provider id.</summary>
    private static string ResolveCredentialProfileName(LiveVenueConnectionOptions options)
        => string.IsNullOrWhiteSpace(options.ProfileId) ? options.ProviderId : options.ProfileId;

    /// <summary>The Binance history folder of the options' endpoint: testnet for the paper endpoint, else global.</summary>
    private static string ResolveBinanceHistoricalMarket(LiveVenueConnectionOptions options)
    {
        string profile = BinanceApiConfiguration.ProfileFromBaseUrl(new BinanceApiConfiguration().ResolveBaseUrl(options.IsDemo, options.BaseUrl));
        return CryptoDataPaths.GetBinanceProvider(profile == "paper" ? "testnet" : "global");
    }

    // ---- broker sync status and reconcile (piece .35) ----

    /// <summary>Sets the session's broker error; null clears it.</summary>
    private static void SetBrokerError(LiveSessionEntry session, string? error) => session.LastBrokerError = error;

    /// <summary>The details of the session's current drift: its drift reason, else its sync details.</summary>
    private static string? GetCurrentDriftDetails(LiveSessionEntry session)
        => session.BrokerSyncDriftReason ?? session.BrokerSyncDetails;

    /// <summary>The status is read by polling (GetSessionStatusAsync); a change is published to the log.</summary>
    private void PublishSessionStatus(LiveSessionEntry session)
        => Logger.LogInformation(
            "Live session {SessionId} is {Status}; broker sync {BrokerSyncStatus}: {BrokerSyncDetails}",
            session.Id, session.Status, session.BrokerSyncStatus, session.BrokerSyncDetails);

    /// <summary>Writes the session's status to its strategy run in the audit store; a session without a run has nothing to write.</summary>
    private void PersistSessionState(LiveSessionEntry session, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(session.StrategyRunId) || cancellationToken.IsCancellationRequested)
            return;
        TradeAuditStore.UpdateStrategyRunStatus(session.StrategyRunId, session.Status.ToString(), null, session.CompletedAt, session.Error ?? session.LastBrokerError);
    }

    /// <summary>A session shares broker state when its shared key names a tracked broker connection.</summary>
    private bool UsesSharedBrokerState(LiveSessionEntry session)
        => !session.IsRemote
           && !string.IsNullOrWhiteSpace(session.SharedBrokerKey)
           && sharedBrokerStates.ContainsKey(session.SharedBrokerKey);

    /// <summary>A session is broker-authoritative when its shared broker connection keeps order state from the broker's events.</summary>
    private bool IsBrokerAuthoritative(LiveSessionEntry session)
        => UsesSharedBrokerState(session) && sharedBrokerStates[session.SharedBrokerKey].UsesEventDrivenOrderState;

    /// <summary>The sessions bound to the shared broker connection that take their order state from it.</summary>
    private IEnumerable<LiveSessionEntry> GetAuthoritativeSessions(PositionKey state)
        => GetAllSessions().Where(session => IsBoundToSharedBroker(session, state) && IsBrokerAuthoritative(session));

    /// <summary>Broker work is pending while executions wait for authoritative application or an explicit recovery runs.</summary>
    private static bool HasPendingBrokerWork(PositionKey state)
        => state.drainCount > 0
           || state.ActiveExplicitAuthorityRecovery is not null
           || (state.AuthoritativeExecutions?.Reader.Count ?? 0) > 0;

    /// <summary>
    /// Ends the current mutation authority: anything holding its token is cancelled, and a new
    /// epoch starts; Alpaca connections never hold it, as when the connection is made.
    /// </summary>
    private static void ResetMutationAuthority(PositionKey state)
    {
        CancellationTokenSource previous = state.MutationAuthorityCts;
        var next = new CancellationTokenSource();
        if (TradingVenueIds.IsAlpaca(state.ProviderId))
            next.Cancel();
        state.MutationAuthorityCts = next;
        state.MutationAuthorityEpoch++;
        previous.Cancel();
    }

    /// <summary>Forgets the running projection drain, so the next projection starts a new one.</summary>
    private static void ResetProjectionDrain(PositionKey state) => state.ForgetProjectionDrain();

    private sealed partial class PositionKey
    {
        public void ForgetProjectionDrain()
        {
            isDraining = false;
            drainTask = null!;
        }
    }

    /// <summary>Asks the session's broker for a reconcile after delayMilliseconds; a shared connection reconciles once for all its sessions.</summary>
    private void RequestReconcile(LiveSessionEntry session, int delayMilliseconds = 0, bool force = false)
    {
        if (!string.IsNullOrWhiteSpace(session.SharedBrokerKey) && sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out PositionKey? state))
        {
            RequestReconcile(state, delayMilliseconds, force);
            return;
        }
        if (session.BrokerClient is not ILiveBrokerClient client)
            return;
        _ = Task.Run(async () =>
        {
            try
            {
                if (delayMilliseconds > 0)
                    await Task.Delay(delayMilliseconds, session.Cts.Token).ConfigureAwait(false);
                await client.ReconcileAsync(session.Cts.Token).ConfigureAwait(false);
                session.LastBrokerSyncAtUtc = DateTime.UtcNow;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Logger.LogWarning(ex, "Broker reconcile failed for live session {SessionId}", session.Id);
            }
        });
    }

    /// <summary>
    /// Reconciles the shared broker connection after delayMilliseconds and keeps the snapshot,
    /// unless authority was invalidated again while it ran. Without force, a snapshot already
    /// taken after the last invalidation is kept.
    /// </summary>
    private void RequestReconcile(PositionKey state, int delayMilliseconds = 0, bool force = false)
    {
        long epoch;
        lock (state.stateLock)
        {
            if (!force && !state.AuthorityInvalidated && state.LastReconcile is not null
                && state.LastReconcileAuthorityEpoch == state.AuthorityInvalidationEpoch)
                return;
            epoch = state.AuthorityInvalidationEpoch;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                if (delayMilliseconds > 0)
                    await Task.Delay(delayMilliseconds).ConfigureAwait(false);
                DateTime requestedAtUtc = DateTime.UtcNow;
                ProtoOAReconcileRes reconcile = await state.BrokerClient.ReconcileAsync().ConfigureAwait(false);
                lock (state.stateLock)
                {
                    if (state.AuthorityInvalidationEpoch != epoch)
                        return;
                    state.LastReconcile = reconcile;
                    state.LastReconcileStartedAtUtc = requestedAtUtc;
                    state.LastReconcileAtUtc = DateTime.UtcNow;
                    state.LastReconcileRequestCompletedAtUtc = state.LastReconcileAtUtc;
                    state.LastReconcileAuthorityEpoch = epoch;
                    state.OpenOrderStateSeeded = true;
                    state.PositionStateSeeded = true;
                    state.AuthorityInvalidated = false;
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Logger.LogWarning(ex, "Broker reconcile failed for shared connection {BrokerKey}", state.Key);
            }
        });
    }
}
