/*
 * Attaches one more instrument to a live run that is already going. StartSession first checks the
 * shared ClientSession for overflow and checks for cancellation. It then builds a new run request
 * with the pending instrument definition and any extra currency routes appended, and writes it to
 * the trade audit store. Only after that does it publish the pending entry and swap in the new
 * request, setting Persisted and then Committed on the shared state as each step finishes. Last,
 * it sets up fixed-risk sizing if enabled, replays buffered events and starts the instrument on
 * the thread pool.
 */
using System.IO;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine;
using WELVORO.CTrader.Api;
using WELVORO.Api.Models;
using Microsoft.Extensions.Logging;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : WELVORO.Api.Services.AccountFigures.IAccountFiguresTargetSource, IDisposable, WELVORO.Api.Services.Notifications.INotificationActionExecutor
{
    private sealed partial class InstrumentResolver : IRunInstrumentResolver
    {
        private sealed partial class ResolveClosure
        {
            public InstrumentResolver Parent;
            public LiveSessionEntry Pending;
            public ClientSession State;
            public LiveSessionInstrumentDto InstrumentDto;
            public CurrencyPathAddition Conversions;
            public DateTime StartedAt;
            public Func<(long, Symbol), bool> IsMatch;
            /// <summary>
            /// Created on the first StartSession call and kept, so every later replay reuses the
            /// same handler instance.
            /// </summary>
            public Action<ILiveBrokerClient, ProtoOASpotEvent> OnSpotEvent;
            /// <summary>
            /// Cached in the same way as OnSpotEvent, so repeated starts pass the same delegate to
            /// Task.Run.
            /// </summary>
            public Func<Task> StartAsync;
            public Func<KeyValuePair<(ILiveBrokerClient, long), ClientSession>, bool> IsPending;
            public Predicate<AdditionalInstrument> Matches;

            internal Task StartSession(SymbolConfig config, CancellationToken cancellationToken)
            {
                // The overflow flag is read under the gate, and cancellation is checked before any
                // state changes.
                lock (State.Gate)
                {
                    if (State.Overflow)
                    {
                        throw new InvalidOperationException(Messages.ErrorText.CJ() + InstrumentDto.Id + Messages.ErrorText.FEq());
                    }
                }

                var token = Parent.uym.Cts.Token;
                token.ThrowIfCancellationRequested();

                // Holds the request as it was before this attach, since the swap to the new
                // request happens later.
                State.OriginalRequest = Parent.uym.Request;
                // The run's current instruments from bn, with the pending definition appended
                // last. Two existing instruments give an array of three.
                var instruments = LiveTradingService.bn(Parent.uym)
                    .Append(Pending.InstrumentDefinition)
                    .ToArray();
                // When Conversions is null, an empty list is appended, so the routes equal the
                // request's existing ones.
                var routes = Parent.uym.Request.CurrencyConversionRoutes
                    .Concat(Conversions?.Requests ?? new List<LiveCurrencyConversionRouteRequest>())
                    .ToArray();
                var request = LiveTradingService.A(
                    Parent.uym.Request,
                    null, null, null, null, null, null,
                    instruments,
                    null, null, null, null, null, null, null, null, null,
                    routes,
                    null, null, null);

                // The run id is required before the updated request is persisted.
                if (string.IsNullOrWhiteSpace(Parent.uym.StrategyRunId))
                {
                    throw new InvalidOperationException(Messages.ErrorText.FER());
                }

                Parent.uyl.TradeAuditStore.UpdateStrategyRunRequest(Parent.uym.StrategyRunId, request);
                // Persisted and Committed mark how far the attach got: after the store write, and
                // after the request swap.
                State.Persisted = true;
                LiveTradingService.AddCurrencyRoutes(Parent.uym, Conversions);

                // Engine fields are set before TryAdd, so the entry is complete once it becomes
                // visible.
                Pending.Engine = Parent.uym.Engine;
                Pending.EventBus = Parent.uym.EventBus;
                Pending.IsEngineReady = true;

                // A duplicate instrument id throws here, after the request has already been
                // persisted.
                if (!Parent.uym.ExecutionInstruments.TryAdd(InstrumentDto.Id, Pending))
                {
                    throw new InvalidOperationException(Messages.ErrorText.CJ() + InstrumentDto.Id + Messages.ErrorText.FEr());
                }

                // Runs only after TryAdd succeeds, so a duplicate id never adds a second
                // additional-instrument record.
                Parent.uym.AdditionalInstruments.Add(LiveTradingService.bo(Pending));
                Parent.uym.Request = request;
                State.Committed = true;

                if (Pending.Request.EnableFixedRiskSizing)
                {
                    // When RiskValuationCurrency is null, BF(Pending) supplies both currency
                    // arguments.
                    Parent.uyl.A(
                        Pending,
                        Parent.uym.Engine,
                        Pending.RiskValuationCurrency ?? LiveTradingService.BF(Pending),
                        LiveTradingService.BF(Pending),
                        null);
                }

                Parent.uyl.h(Pending);
                // Buffered events are replayed only after the entry is registered and h has run on
                // it.
                Parent.uyl.ReplayBufferedEvents(
                    Parent.uym,
                    OnSpotEvent ??= (client, spot) => Parent.uyl.A(Parent.uym, client, spot));
                Parent.uyl.Logger.LogInformation(
                    Messages.ErrorText.FES(),
                    Parent.uym.Id,
                    InstrumentDto.Id,
                    InstrumentDto.Symbol,
                    InstrumentDto.AddedAtUtc);

                // The start runs on the thread pool. The returned task completes without waiting
                // for it.
                Task.Run(StartAsync ??= () => Parent.uyl.A(Parent.uym, State));
                return Task.CompletedTask;
            }
        }
    }
}
