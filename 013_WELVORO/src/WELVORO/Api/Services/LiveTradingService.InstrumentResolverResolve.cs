/*
 * Brings one run's instrument online against a shared broker session, using the parent resolver's
 * owner service and live session. It looks up the shared broker, claims the (market data client,
 * symbol id) pair in the session's pending adds, prepares conversion routes and attaches the
 * instrument to the engine. It then optionally registers a feed, continuity tracking and bar
 * subscription with backfill, subscribes spot prices, and may claim and subscribe a risk
 * conversion symbol. Each subscription is recorded in State, and a final overflow check under
 * State.Gate decides whether the add succeeded.
 */
using WELVORO.Core;
using WELVORO.Core.Models;
using WELVORO.Data;
using WELVORO.Engine;
using WELVORO.Engine.Native;
using WELVORO.Optimization;
using WELVORO.Api.Endpoints;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Models;
using Serilog;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
namespace WELVORO.Api.Services
{
    public sealed partial class LiveTradingService : WELVORO.Api.Services.AccountFigures.IAccountFiguresTargetSource, IDisposable, WELVORO.Api.Services.Notifications.INotificationActionExecutor
    {
        private sealed partial class InstrumentResolver : IRunInstrumentResolver
        {
            private sealed partial class ResolveClosure
            {
                /// <summary>
                /// Any failure surfaces as an exception from this task; steps that already ran are
                /// left recorded in State.
                /// </summary>
                internal async Task ResolveAsync()
                {
                    var owner = Parent._owner;
                    var session = Parent._session;
                    // Every awaited call shares the session's cancellation token, so cancelling
                    // the session aborts the whole add.
                    var ct = session.Cts.Token;

                    // A blank key or a key absent from sharedBrokerStates fails before anything in
                    // the session is changed.
                    if (string.IsNullOrWhiteSpace(Pending.SharedBrokerKey)
                        || !owner.sharedBrokerStates.TryGetValue(Pending.SharedBrokerKey, out var sharedBroker))
                    {
                        throw new InvalidOperationException(
                            $"Shared broker session '{Pending.SharedBrokerKey}' was not found.");
                    }

                    // TryAdd fails when the same client and symbol id pair is already claimed,
                    // which rejects a second concurrent add of that instrument.
                    if (!session.PendingInstrumentAdds.TryAdd((Pending.MarketDataClient, Pending.SymbolId), State))
                    {
                        throw new InvalidOperationException(
                            $"Instrument for run '{InstrumentDto.Id}' is already being added.");
                    }

                    await owner.EnsureConversionRoutesAsync(session, Conversions, ct).ConfigureAwait(false);
                    await owner.AttachInstrumentToEngineAsync(Pending, session.Engine, ct, false, null).ConfigureAwait(false);

                    // For example, a session with the same client, no execution accounts and no
                    // data feeds skips feed registration; any one differing condition registers
                    // it.
                    if (Pending.MarketDataClient != session.MarketDataClient
                        || session.Request.ExecutionAccounts.Count > 0
                        || session.Request.DataFeeds.Count > 0)
                    {
                        owner.RegisterInstrumentFeed(Pending);
                    }

                    if (Pending.MarketDataClient is WELVORO.Core.LiveBroker.ILiveBrokerMarketDataContinuitySource)
                        owner.TrackContinuity(Pending);

                    if (RequiresBarSubscription(Pending))
                    {
                        owner.RegisterBarConsumer(Pending);
                        await owner.SubscribeBarsAsync(Pending, sharedBroker, ct).ConfigureAwait(false);
                        // The flag is set only after SubscribeBarsAsync returns, so an exception
                        // there leaves it false, and backfill runs only once bars are subscribed.
                        State.BarSubscriptionActive = true;
                        await owner.BackfillBarsAsync(Pending, StartedAt, ct).ConfigureAwait(false);
                    }

                    await owner.SubscribeSpotsAsync(Pending, sharedBroker, Pending.SymbolId, Pending.Symbol, ct).ConfigureAwait(false);
                    State.SubscriptionActive = true;
                    // The spot subscription is entered in OwnedSubscriptions under its symbol id
                    // once the subscribe call has returned.
                    State.OwnedSubscriptions.Add(Pending.SymbolId, Pending.Symbol);

                    // The conversion symbol is subscribed only when it is set, differs from the
                    // instrument's own id and no owned subscription satisfies IsMatch.
                    if (Pending.RiskConversionSymbolId > 0
                        && !string.IsNullOrWhiteSpace(Pending.RiskConversionSymbol)
                        && !GetOwnedSubscriptions(Pending).Any(IsMatch)
                        && Pending.RiskConversionSymbolId != Pending.SymbolId)
                    {
                        Symbol? conversionSymbol = Symbol.Parse(Pending.RiskConversionSymbol);
                        // The conversion pair is claimed against the same State object, so both
                        // keys point to one add.
                        if (!session.PendingInstrumentAdds.TryAdd((Pending.MarketDataClient, Pending.RiskConversionSymbolId), State))
                        {
                            throw new InvalidOperationException(
                                $"Risk conversion instrument for run '{InstrumentDto.Id}' is already being added.");
                        }

                        await owner.SubscribeSpotsAsync(Pending, sharedBroker, Pending.RiskConversionSymbolId, conversionSymbol, ct).ConfigureAwait(false);
                        State.OwnedSubscriptions.Add(Pending.RiskConversionSymbolId, conversionSymbol);
                    }

                    // Overflow is read under State.Gate; if set, the add fails even though the
                    // subscriptions above were already made and recorded.
                    lock (State.Gate)
                    {
                        if (State.Overflow)
                        {
                            throw new InvalidOperationException(
                                $"Run '{InstrumentDto.Id}' market lease was stopped before an online subscription was established.");
                        }
                    }
                }
            }
        }
    }
}
