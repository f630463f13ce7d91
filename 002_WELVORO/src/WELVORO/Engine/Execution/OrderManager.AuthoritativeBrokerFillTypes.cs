using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using WELVORO.Core.Models;
using WELVORO.Core.Events;
using WELVORO.Data;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging.Abstractions;

namespace WELVORO.Engine.Execution;

/// <summary>
/// Concrete implementation of <see cref="IOrderExecutionContext"/>.
/// </summary>
public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>Resolves the account-currency conversion value for the given sizing state.</summary>
    /// <param name="state">The sizing state.</param>
    /// <returns>The operation result.</returns>
    private decimal ResolveAccountCurrencyConversion(ut state)
    {
        return A(state.Config.AccountCurrency, crv, A(state), cru);
    }

    /// <summary>Determines whether the configured stop-out level applies to the given sizing state.</summary>
    /// <param name="state">The sizing state.</param>
    /// <returns><c>true</c> when a stop-out level is configured and applies; otherwise <c>false</c>.</returns>
    private bool ShouldApplyStopOutLevel(ut state)
    {
        // Short-circuits, so C is never evaluated when no stop-out percentage is configured.
        return state.Config.StopOutLevelPct.HasValue && C(state);
    }

    /// <summary>Records a fixed-margin sizing decision for the symbol.</summary>
    private void RecordFixedMarginSizingDecision(
        Symbol symbol,
        FixedMarginSizingPolicy policy,
        bool accepted,
        string reason,
        decimal? marginPerQuantity = null,
        decimal? rawQuantity = null,
        decimal? normalizedQuantity = null)
    {
        // This overwrites any earlier decision for the symbol, so only the latest one is kept.
        // EstimatedMargin is null when either factor is null; for example, 3 × 250 gives 750.
        crh[symbol] = new FixedMarginSizingDecision
        {
            PolicyVersion = policy.Version,
            TimestampUtc = DateTime.UtcNow,
            Accepted = accepted,
            RequestedMarginAmount = policy.MarginAmount,
            MarginCurrency = policy.MarginCurrency,
            MarginPerQuantity = marginPerQuantity,
            RawQuantity = rawQuantity,
            NormalizedQuantity = normalizedQuantity,
            EstimatedMargin = normalizedQuantity * marginPerQuantity,
            Reason = reason,
        };
    }

    /// <summary>Creates a rejected fixed-risk sizing decision and optionally records it for the symbol.</summary>
    private FixedRiskSizingDecision RecordFixedRiskSizingRejection(
        Symbol symbol,
        FixedRiskSizingPolicy policy,
        bool recordDecision,
        string reason,
        decimal? entryPrice = null,
        decimal? stopPrice = null,
        decimal? stopDistance = null,
        decimal? conversionRate = null,
        string? conversionSource = null,
        decimal? rawQuantity = null)
    {
        // The decision is always a rejection, whatever values are supplied.
        var decision = new FixedRiskSizingDecision
        {
            PolicyVersion = policy.Version,
            TimestampUtc = DateTime.UtcNow,
            Accepted = false,
            RequestedRiskAmount = policy.RiskAmount,
            RiskCurrency = policy.RiskCurrency,
            EntryPrice = entryPrice,
            StopPrice = stopPrice,
            StopDistance = stopDistance,
            ConversionRate = conversionRate,
            ConversionSource = conversionSource,
            RawQuantity = rawQuantity,
            Reason = reason,
        };

        // When recording is off, the decision is still returned, and any decision already stored
        // for the symbol stays in place.
        if (recordDecision)
        {
            crf[symbol] = decision;
        }

        return decision;
    }

    /// <summary>
    /// Event bus decorator that marks trade and order events as futures-roll events
    /// while a roll group is active on the owning order manager.
    /// </summary>
    private sealed class FuturesRollEventBus : IEventBus
    {
        private readonly IEventBus _inner;
        private readonly OrderManager _owner;

        public FuturesRollEventBus(IEventBus inner, OrderManager owner)
        {
            _inner = inner;
            _owner = owner;
        }

        public void Publish<T>(T @event) where T : EngineEvent
        {
            // The roll group is read on every publish, so events published after the group ends go
            // out unmarked. When no group is active, every event passes through unchanged.
            if (_owner.coo is long rollGroupId)
            {
                if (@event is TradeEvent tradeEvent)
                {
                    // Records are copied with "with", so the caller's event and trade keep their
                    // original flags. Only the marked copy reaches the inner bus.
                    _inner.Publish(tradeEvent with
                    {
                        Trade = tradeEvent.Trade with { IsRollLeg = true, RollGroupId = rollGroupId },
                        IsFuturesRoll = true,
                    });
                    // Returning here keeps the same trade from being published twice, once marked
                    // and once unmarked.
                    return;
                }

                if (@event is OrderEvent orderEvent)
                {
                    // Order events carry only the roll flag and get no roll group id.
                    _inner.Publish(orderEvent with { IsFuturesRoll = true });
                    return;
                }
            }

            // Event types other than trade and order events are never marked, even during a roll.
            _inner.Publish(@event);
        }

        public bool HasSubscribers<T>() where T : EngineEvent
        {
            return _inner.HasSubscribers<T>();
        }

        /// <summary>
        /// Subscriptions go straight to the inner bus, so handlers receive the marked copies
        /// published above.
        /// </summary>
        public IDisposable Subscribe<T>(Action<T> handler) where T : EngineEvent
        {
            return _inner.Subscribe(handler);
        }

        public IDisposable Subscribe<T>(Func<T, Task> handler) where T : EngineEvent
        {
            return _inner.Subscribe(handler);
        }
    }

    /// <summary>Identifies a broker fill by its source, account and deal.</summary>
    public sealed record AuthoritativeBrokerFillIdentity(string Source, string AccountIdentity, string DealIdentity);

    /// <summary>Trade events and the order event produced by an authoritative broker fill.</summary>
    public sealed record AuthoritativeBrokerFillResult(IReadOnlyList<TradeEvent> TradeEvents, OrderEvent OrderEvent);

    /// <summary>Trade events and the optional order event produced by an authoritative broker reduction.</summary>
    public sealed record AuthoritativeBrokerReductionResult(IReadOnlyList<TradeEvent> TradeEvents, OrderEvent? OrderEvent = null);

    /// <summary>Conversion quote from the quote currency into the account currency used for fixed-risk sizing.</summary>
    public sealed partial record FixedRiskConversionQuote(decimal AccountCurrencyPerQuoteCurrency, DateTime ObservedAtUtc, string Source);
}
