/*
 * Handles the history and price side of a live session. It keeps a session's external quantity
 * adjustment ranks in step with the owner's deals and audit entries, and picks how far back
 * history is requested for each venue. It rejects history responses whose scope or rows fall
 * outside the session's account, and turns fetch failures into a logged, empty history result that
 * carries a fetch-issue record. It also routes spot events to the execution owner, to linked
 * mirrors' risk conversion rates, and to the owner's secondary instruments.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Engine;
using WELVORO.Massive;
using WELVORO.Alpaca;
using WELVORO.InteractiveBrokers;
using WELVORO.Execution;
using WELVORO.Simulation;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using OpenAPI.Net.Helpers;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : AccountFigures.IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Rebuilds the rank map in place: stale deal ids are removed first, then every id from the
    /// freshly built map is assigned, so existing ids are overwritten and new ids added.
    /// </summary>
    private static void SyncAllocationAdjustments(LiveSessionEntry execution, IReadOnlyList<ProtoOADeal> ownerDeals
        , IEnumerable<ExternalAllocationAdjustmentAuditEntry> ownerAdjustmentEntries)
    {
        // Without a quantity contract the existing ranks are left untouched, including any stale
        // ones.
        if (execution.QuantityContract is null)
            return;

        // Audit entries without a quantity contract are excluded, so they never receive a rank.
        // Each entry contributes its deal id, created sequence and creation time in Unix
        // milliseconds.
        var orderedQuantityAdjustments = BuildOrderPositionMap(ownerDeals
            , ownerAdjustmentEntries.Where(entry => entry.QuantityContract is not null)
                .Select(entry => (entry.BrokerDealId, entry.CreatedSequence, entry.CreatedUtc.ToUnixTimeMilliseconds())));

        // Keys are copied to an array so removal does not run while the dictionary's own key
        // collection is being enumerated.
        var presentQuantityDealIds = execution.ExternalQuantityAdjustmentRank.Keys.ToArray();
        foreach (var dealId in presentQuantityDealIds)
        {
            if (!orderedQuantityAdjustments.ContainsKey(dealId))
                execution.ExternalQuantityAdjustmentRank.TryRemove(dealId, out _);
        }

        foreach (var kvp in orderedQuantityAdjustments)
            execution.ExternalQuantityAdjustmentRank[kvp.Key] = kvp.Value;
    }

    /// <summary>
    /// Uses the session's stored venue options and resolves them from the request only when none
    /// are stored. Alpaca looks back 30 days and Binance 7 days from the current UTC time. IBKR,
    /// Massive, Simulation and any unrecognised venue start one millisecond after the Unix epoch.
    /// </summary>
    private DateTime GetHistoryStartTime(LiveSessionEntry session)
        => TradingVenueIds.Normalize((session.BrokerVenueOptions ?? ResolveVenueConnectionOptions(
            session.Request,
            session.Request.BrokerId)).ProviderId) switch
        {
            TradingVenueIds.Ibkr => DateTime.UnixEpoch.AddMilliseconds(1),
            TradingVenueIds.Alpaca => DateTime.UtcNow.AddDays(-30),
            TradingVenueIds.Binance => DateTime.UtcNow.AddDays(-7),
            TradingVenueIds.MassiveMarketData => DateTime.UnixEpoch.AddMilliseconds(1),
            TradingVenueIds.Simulation => DateTime.UnixEpoch.AddMilliseconds(1),
            _ => DateTime.UnixEpoch.AddMilliseconds(1),
        };

    /// <summary>
    /// The expected scope id is the normalized provider id and the account identifier joined by a
    /// colon, so provider p with account 123 gives "p:123". All comparisons are ordinal, so case
    /// differences count as mismatches.
    /// </summary>
    private static void ValidateHistoryResponse(BrokerHistoryResponse response
        , LiveVenueConnectionOptions connection)
    {
        var providerId = TradingVenueIds.Normalize(connection.ProviderId);
        var accountId = connection.GetAccountIdentifier();
        var scopeId = providerId + ":" + accountId;
        if (response.Scope != BrokerHistoryScopes.TradingApi
            || !string.Equals(response.ScopeId, scopeId, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"The broker history response provided '{response.Scope}/{response.ScopeId}' "
                + $"instead of the audited account boundary '{scopeId}'.");
        }

        foreach (var (rowOwner, expectedOwner, rowProviderId, rowAccountId, rowScopeId) in EnumerateHistoryRowScopes(response))
        {
            // A single row with a blank owner, or any mismatch in owner, provider, account or
            // scope, rejects the whole response rather than dropping that row.
            if (string.IsNullOrWhiteSpace(rowOwner)
                || !string.Equals(rowOwner, expectedOwner, StringComparison.Ordinal)
                || !string.Equals(rowProviderId, providerId, StringComparison.Ordinal)
                || !string.Equals(rowAccountId, accountId, StringComparison.Ordinal)
                || !string.Equals(rowScopeId, scopeId, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The broker history response mixed rows from another trading-account boundary.");
            }
        }
    }

    /// <summary>
    /// Never faults the returned task; the result is always an already-completed empty history.
    /// Partial orders or deals collected before the failure are kept, and nulls become empty lists.
    /// A preview failure skips the locally built adjustments.
    /// </summary>
    private Task<BrokerHistoryResponse> BuildHistoryFailureResponse(LiveSessionEntry session
        , LiveVenueConnectionOptions connection
        , DateTime from
        , DateTime to
        , int cap
        , string operation
        , Exception ex
        , CancellationToken cancellationToken
        , List<BrokerOrderHistoryEntryDto> orders = null
        , List<BrokerDealHistoryEntryDto> deals = null
        , bool previewFailure = false)
    {
        var fetchIssue = CreateHistoryFetchIssue(connection, operation, ex);
        var isTimeoutOrCancelled = ex is TimeoutException or TaskCanceledException;

        // Timeouts and task cancellations log only the exception message. Other failures pass the
        // exception to the logger so its full details are recorded.
        if (isTimeoutOrCancelled)
        {
            Logger.LogWarning("Session {SessionId} could not fetch {BrokerId} {Operation} for account {AccountId} ({AccountCode}) in time: {Reason}",
                session.Id, connection.ProviderId, operation, connection.AccountId, connection.AccountCode, ex.Message);
        }
        else
        {
            Logger.LogWarning(ex, "Session {SessionId} failed to fetch {BrokerId} {Operation} for account {AccountId} ({AccountCode}).",
                session.Id, connection.ProviderId, operation, connection.AccountId, connection.AccountCode);
        }

        return Task.FromResult(CreateEmptyHistory(session, connection, from, to, cap, false, false
            , orders ?? new List<BrokerOrderHistoryEntryDto>()
            , deals ?? new List<BrokerDealHistoryEntryDto>()
            , previewFailure ? new List<BrokerHistoryAdjustmentDto>() : BuildHistoryAdjustments(session, from, to, cap)
            , fetchIssue
            , previewFailure
            , null));
    }

    /// <summary>
    /// Builds the user-facing issue record. Known operations get fixed labels, and any other
    /// operation has its underscores turned into spaces, so "account_summary" reads "account
    /// summary".
    /// </summary>
    private BrokerHistoryFetchIssueDto CreateHistoryFetchIssue(LiveVenueConnectionOptions opt, string operation, Exception ex)
    {
        var normalizedOpt = TradingVenueIds.Normalize(opt.ProviderId);
        var displayName = GetProviderDisplayName(normalizedOpt);
        var accountId = opt.GetAccountIdentifier();
        var operationLabel = operation switch
        {
            "orders" => "order history",
            "deals" => "deal history",
            "adjustments" => "account adjustments",
            _ => operation.Replace('_', ' ')
        };
        var message = ex is TimeoutException or TaskCanceledException
            ? $"{displayName} timed out while fetching {operationLabel} for account {accountId}."
            : $"Failed to fetch {displayName} {operationLabel} for account {accountId}.";
        var innerMessage = ex.InnerException?.Message;
        // The inner exception's message is appended only when it is non-blank and not already
        // contained in the outer message, which avoids repeating the same text.
        var details = !string.IsNullOrWhiteSpace(innerMessage)
            && !ex.Message.Contains(innerMessage, StringComparison.Ordinal)
            ? ex.Message + " (Cause: " + innerMessage + ")"
            : ex.Message;

        // Advice is chosen by the normalized venue id; unrecognised venues fall back to generic
        // reconnect-and-retry guidance.
        var recommendedAction = normalizedOpt switch
        {
            var value when value == TradingVenueIds.MassiveMarketData =>
                "Massive market data is the no-trading modelled history source. Confirm POLYGON_API_KEY, confirm the selected asset is supported by Massive, and compare the owned history against the licensed configuration/history audits below.",
            var value when value == TradingVenueIds.Ibkr =>
                "For missing or span-limited IBKR history, reconnect your IBKR client credentials and confirm the TWS/Gateway historical-data route. Equity history is bounded by IBKR's 1-to-365-day receipt API; execution-evaluation history also has account symbol-set caps.",
            var value when value == TradingVenueIds.Alpaca =>
                "For missing or span-limited Alpaca history, verify the Alpaca access token and account activity permissions, then retry. Alpaca activity receipts are single-day, so WELVORO performs one owned request per covered day.",
            var value when value == TradingVenueIds.Binance =>
                "For missing or span-limited Binance history, verify the Binance API key/secret and clock synchronization, then retry. Binance account/order/exchange receipts have venue retention limits and are queried in bounded slices.",
            _ =>
                "Reconnect or update broker credentials and retry after broker throughput recovers."
        };

        return new BrokerHistoryFetchIssueDto
        {
            BrokerId = normalizedOpt,
            BrokerName = displayName,
            Operation = operation,
            ErrorType = ex.GetType().Name,
            Message = message,
            Details = details,
            RecommendedAction = recommendedAction,
            OccurredAtUtc = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// Spot events are applied to the execution owner, or to the session itself when it has no
    /// owner. Note that the fallback flag is passed negated to TryApplySpotEvent.
    /// </summary>
    private void HandleSpotEvent(LiveSessionEntry session, ProtoOASpotEvent ev, bool allowOwnerRiskFallback)
    {
        var owner = session.ExecutionOwner ?? session;
        var positionAttributionUpdated = TryApplySpotEvent(
            owner,
            session.MarketDataClient,
            ev,
            !allowOwnerRiskFallback);

        // Mirror risk conversion rates are updated before the early return, so they change even
        // when position attribution consumed the event.
        foreach (var mirror in GetLinkedExecutionUsers(owner))
        {
            // Only mirrors fed by the very same market data client instance are considered, so
            // symbol ids are matched only within one client's feed.
            if (!ReferenceEquals(mirror.MarketDataClient, session.MarketDataClient))
                continue;

            if (ev.SymbolId != mirror.RiskConversionSymbolId)
                continue;

            UpdateRiskConversionRate(mirror, ev);
        }

        if (positionAttributionUpdated)
            return;

        // A primary-symbol event from the owner's own client only refreshes the spot timestamp.
        // Secondary instruments are updated and notified, and events matching neither are ignored.
        if (ReferenceEquals(owner.MarketDataClient, session.MarketDataClient) && ev.SymbolId == owner.SymbolId)
        {
            UpdateSpotTimestamp(owner, ev, false);
            return;
        }

        var secondary = owner.AdditionalInstruments.FirstOrDefault(item => item.SymbolId == ev.SymbolId);
        if (secondary is null)
            return;

        UpdateAndNotifyUser(owner, secondary, ev, false);
    }
}
