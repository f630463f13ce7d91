/*
 * Supports continuous futures rolls and session bookkeeping for the live trading service. The roll
 * deadline is worked out from the symbol's contract month and the product's roll rules, in Chicago
 * market time. An automatic roll starts only after a series of session checks, and the final claim
 * is made under the futures gate lock before the roll work moves to the thread pool. Roll
 * notifications go to a bounded in-memory queue and to the optional publisher. The file also maps
 * broker deals back to local orders, raises state-change events only when a session's status
 * string changes, and saves a release checkpoint under actionLock and then syncRoot.
 */
using System.Collections.Concurrent;
using Serilog.Context;
using System.Net.WebSockets;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Api.Services.Notifications;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Core;
using WELVORO.Core.Events;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private (DateOnly, DateTime)? GetSafeRollTime(MarketContext market, string symbol)
    {
        try
        {
            // The date is taken in Chicago time because TryParse uses it to work out the contract
            // year and month from the symbol.
            var today = DateOnly.FromDateTime(CmeGlobexSession.ToChicago(ContinuousFuturesClock()));
            if (!FuturesSymbology.TryParse(symbol, today, out var parts))
            {
                return null;
            }

            var contractDates = market.GetContractDates(symbol);
            // Expiration and first-notice dates are passed as null when the market has no contract
            // dates, and a null result means no safe day could be found.
            var lastSafeDay = FuturesRollRules.GetLastSafeDay(
                market.Product,
                parts.Value.Year,
                parts.Value.Month,
                contractDates?.ExpirationDate,
                contractDates?.FirstNoticeDate);
            if (!lastSafeDay.HasValue)
            {
                return null;
            }

            var safeDay = lastSafeDay.GetValueOrDefault();
            // The safe day is paired with the UTC instant of the product's roll session time on
            // that day.
            return (safeDay, FuturesRollRules.GetSessionTimeUtc(safeDay, GetRollSessionTime(market.Product)));
        }
        catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is IOException)
        {
            // Only argument, invalid-operation and IO errors turn into a null result; any other
            // exception still propagates.
            Logger.LogDebug(ex, "Could not resolve the safe roll day for {Symbol}", symbol);
            return null;
        }
    }

    private void PublishNotification(LiveSessionEntry session, MarketContext market, string marketState, string title, string message, string eventType, string reason)
    {
        // A cancelled session publishes nothing, not even to the test queue.
        if (session.Cts.IsCancellationRequested)
        {
            return;
        }

        var envelope = new NotificationEnvelope
        {
            SourceKind = NotificationEvents.SourceContinuousFuturesGate,
            SourceId = session.Id,
            Title = title,
            Message = message,
            Symbol = session.Request.Symbol,
            SourceSessionId = session.Id,
            Market = market.ProviderId,
            Context = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [NotificationEvents.Identity] = session.Id,
                [NotificationEvents.Source] = NotificationEvents.SourceContinuousFuturesGate,
                ["marketState"] = marketState,
                ["eventType"] = eventType,
                ["reason"] = reason
            }
        };

        FuturesEventNotificationsForTesting.Enqueue(envelope);
        // The oldest entries are dropped until at most 200 remain, so the queue cannot grow
        // without bound.
        while (FuturesEventNotificationsForTesting.Count > 200)
        {
            FuturesEventNotificationsForTesting.TryDequeue(out _);
        }

        // With no publisher, the envelope reaches only the test queue; a rejected enqueue is
        // logged and not retried.
        if (NotificationPublisher != null && !NotificationPublisher.TryEnqueue(envelope))
        {
            Logger.LogWarning("Could not queue notification {MarketState} {EventType} for session {SessionId}", marketState, eventType, session.Id);
        }
    }

    private bool TryStartAutoRoll(LiveSessionEntry session, Symbol symbol)
    {
        var state = new RollState();
        state.Service = this;
        state.Session = session;
        state.Futures = state.Session.ContinuousFutures;

        if (state.Futures == null)
        {
            return false;
        }

        if (state.Session.IsRemote)
        {
            return false;
        }

        if (state.Session.Status != LiveSessionStatus.Running)
        {
            return false;
        }

        if (!string.Equals(symbol.Ticker, GetSessionSymbol(state.Session).Ticker, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var now = ContinuousFuturesClock();
        if (CmeGlobexSession.GetClosureReason(state.Futures.TradedContract, now) != null)
        {
            return false;
        }

        var brokerClient = state.Session.BrokerClient;
        if (brokerClient == null || !brokerClient.IsConnected)
        {
            return false;
        }

        // stopRequested is read with Volatile because another thread may set it.
        if (Volatile.Read(ref state.Futures.stopRequested) != 0)
        {
            return false;
        }

        // RollPending, the pending volume and the Running flag are checked and Running is set
        // inside one lock, so two callers cannot both start a roll for the same session.
        lock (state.Futures.Gate)
        {
            if (!state.Futures.RollPending)
            {
                return false;
            }

            var pendingVolume = state.Futures.PendingPositionVolume;
            // A missing or zero pending volume means there is nothing to roll.
            if (!pendingVolume.HasValue || pendingVolume.GetValueOrDefault() == 0L)
            {
                return false;
            }

            if (state.Futures.AutoRoll.Running)
            {
                return false;
            }

            state.Futures.AutoRoll.Running = true;
        }

        // The task is not awaited, so true means the roll was launched, not that it finished.
        Task.Run(state.RunAsync);
        return true;
    }

    private static string GetParameterString(IReadOnlyDictionary<string, object> parameters, string key)
    {
        // Missing keys and null values give null; JSON strings are unwrapped, booleans become
        // "True" or "False", and everything else uses ToString.
        if (!parameters.TryGetValue(key, out var value)) return null;
        if (value is null) return null;
        if (value is string text) return text;
        if (value is JsonElement json) return json.ValueKind switch {
            JsonValueKind.String => json.GetString(), JsonValueKind.Number => value.ToString(),
            JsonValueKind.True => bool.TrueString, JsonValueKind.False => bool.FalseString,
            _ => value.ToString()
        };
        if (value is bool flag) return flag ? bool.TrueString : bool.FalseString;
        return value.ToString();
    }

    private static List<BrokerDealHistoryEntryDto> ConvertDealHistory(LiveSessionEntry managedSession, List<BrokerDealHistoryEntryDto> deals)
    {
        // An empty list is returned as the same instance.
        if (deals.Count == 0) return deals;
        // Only sessions whose event bus is a RollLegEventBus that has roll legs get deals mapped.
        var context = managedSession.EventBus as RollLegEventBus;

        if (context?.HasRollLegs is true)
        {
            Dictionary<long, long>? entries = null;
            foreach (var snapshot in managedSession.Snapshots.Values)
            {
                // Builds a map from broker order id to local order id, skipping non-positive ids;
                // TryAdd keeps the first snapshot seen for each id.
                if (snapshot.BrokerOrderId is not { } dealId || dealId <= 0 || snapshot.LocalOrderId <= 0) continue;
                entries ??= new Dictionary<long, long>();
                entries.TryAdd(dealId, snapshot.LocalOrderId);
            }

            // An existing source entry id is kept; otherwise the DealId is looked up as a broker
            // order id. For example, a snapshot with BrokerOrderId 42 and LocalOrderId 7 gives a
            // deal with DealId 42 the source id 7.
            return deals.Select(deal => deal with {
                ContinuousFuturesSourceEntryId = deal.ContinuousFuturesSourceEntryId
                        ?? (entries is not null && deal.DealId is { } dealId && entries.TryGetValue(dealId, out var entry) ? entry : null)
            }).ToList();
        }


        return deals;
    }

    private void LogStateChange(string sessionId)
    {
        if (!IsRunning)
        {
            return;
        }

        string state;
        if (!sessions.TryGetValue(sessionId, out var session))
        {
            state = "missing";
        }
        else
        {
            if (IsSessionStopping(session))
            {
                return;
            }

            if (session.IsRemote)
            {
                return;
            }

            // The state string combines status, whether the account has a recorded failure, and
            // the portfolio id; a missing session is recorded as "missing".
            state = $"{session.Status}][{accountFailures.ContainsKey(session.Id)}][{session.PortfolioId}";
        }

        // accountSymbols holds the last state string seen for each session, so an unchanged state
        // sends no notification.
        if (accountSymbols.TryGetValue(sessionId, out var previous) && previous == state)
        {
            return;
        }

        accountSymbols[sessionId] = state;
        NotifyStateChanged();
    }

    internal void PersistReleaseCheckpoint()
    {
        string expected;
        LiveReleaseCheckpoint checkpoint;
        string json;
        lock (actionLock)
        {
            try
            {
                // Nothing is saved while the service is stopped or while initializationState is
                // not zero.
                if (!IsRunning || Volatile.Read(ref initializationState) != 0)
                    return;

                lock (syncRoot)
                {
                    // A stored checkpoint with any status other than released is left in place.
                    expected = ReleaseCheckpointStore.Load()?.Status;
                    if (expected is not null && expected != LiveReleaseCheckpoint.ReleasedStatus)
                        return;
                }

                checkpoint = CaptureSchedulingOnlyCheckpoint();
                json = JsonSerializer.Serialize(checkpoint, WelvoroJsonSerializerContext.Default.LiveReleaseCheckpoint);
                // The JSON is compared before PreparedAtUtc is set, so the changing timestamp does
                // not cause a save when nothing else has changed.
                if (json == currentBrokerState)
                    return;

                ReleaseCheckpointStore.Save(checkpoint with { PreparedAtUtc = DateTime.UtcNow });
                currentBrokerState = json;
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed; currentBrokerState is not updated, so the
                // next call tries again.
                Logger.LogDebug(ex, "Could not persist the release checkpoint");
            }
        }
    }
}
