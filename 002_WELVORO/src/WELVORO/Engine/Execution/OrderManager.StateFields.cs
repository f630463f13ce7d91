/*
 * Holds the state of the order manager and the code that guards and publishes it. The constructor
 * wraps the event bus in an AccountingEventBus that is given this instance, and both Publish
 * overloads send events through that wrapper. Protection fills in historical-quote mode must pass
 * a quote-audit check before their quote is attached. Per-symbol fixed-risk and fixed-margin
 * policies are checked and normalised on entry. Order and trade events call the
 * AccountingStateCommitted callback first and are then forwarded to the bus.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine.Execution
{
    public sealed partial class OrderManager : IOrderExecutionContext
    {
        /// <summary>
        /// A quote's PhasePolicy is compared with these two strings by exact ordinal equality. Any
        /// other value, including a different letter case, makes the quote-audit check fail.
        /// </summary>
        private const string StrictCausalityPhasePolicy = "StrictCausality";
        private const string InclusiveCausalityPhasePolicy = "InclusiveCausality";

        /// <summary>
        /// All three dependencies are required, and a null argument throws ArgumentNullException
        /// naming that parameter. The bus passed in is never stored directly: only the
        /// AccountingEventBus wrapper is kept in coy.
        /// </summary>
        public OrderManager(IEventBus eventBus, IPositionManager positionManager, EquityCurve equityCurve)
        {
            coy = new AccountingEventBus(eventBus ?? throw new ArgumentNullException(nameof(eventBus)), this);
            coz = positionManager ?? throw new ArgumentNullException(nameof(positionManager));
            cpa = equityCurve ?? throw new ArgumentNullException(nameof(equityCurve));
        }

        /// <summary>
        /// When HistoricalQuoteExecutionRequired is false, the order is returned unchanged.
        /// Otherwise the active handoff in cot is preferred. If cot is null, the pending handoff in
        /// cos is used, but only when its symbol and QuoteTimeUtc both match this fill. That
        /// fallback attaches the quote without the deeper checks below. If neither handoff matches,
        /// the method throws.
        /// </summary>
        private Order EnrichProtectionFillOrder(Order fillOrder, DateTime fillTimeUtc)
        {
            if (!HistoricalQuoteExecutionRequired)
            {
                return fillOrder;
            }

            if (cot is not { } activeHandoff)
            {
                if (cos is not { } pendingHandoff ||
                    pendingHandoff.Item1 != fillOrder.Symbol ||
                    pendingHandoff.Item2.QuoteTimeUtc != fillTimeUtc)
                {
                    throw new InvalidOperationException(
                        $"Protection fill for {fillOrder.Symbol} entered the engine without a quote-audit handoff.");
                }

                return fillOrder with { ExecutionQuote = pendingHandoff.Item2 };
            }

            var executionQuote = activeHandoff.Item2;

            var handoffSymbolMismatch = activeHandoff.Item1 != fillOrder.Symbol;
            // Only market fills may take the active handoff's quote, so any other order type fails
            // the check.
            var nonMarketFill = fillOrder.Type != OrderType.Market;
            var platformAgeMissing = executionQuote.EventTimestampNanoseconds is null;
            // A missing platform stamp is flagged on the line above. Reading 0 here only keeps the
            // following arithmetic defined.
            var eventTimestampNanoseconds = executionQuote.EventTimestampNanoseconds.GetValueOrDefault();
            var platformQuoteTimeMismatch = executionQuote.EventTimeUtc != fillTimeUtc;
            // Nanoseconds are divided by 100 to get .NET ticks, and integer division drops any
            // remainder. For example, 1_234_567_899 ns becomes 12_345_678 ticks, so the 99 ns
            // remainder is ignored when comparing with fillTimeUtc.
            var platformStampMismatch =
                DateTime.UnixEpoch.AddTicks(eventTimestampNanoseconds / 100L) != fillTimeUtc;
            // Written as a negated comparison, so any ordinal that is not zero or greater is
            // treated as missing.
            var quoteOrdinalMissing = !(executionQuote.QuoteOrdinal >= 0);
            var quoteOrdinalBasisMissing = string.IsNullOrWhiteSpace(executionQuote.QuoteOrdinalBasis);
            // A source stamp later than the platform stamp always fails. Under StrictCausality an
            // equal stamp fails too, so the source must come strictly first. Under
            // InclusiveCausality a source stamp equal to the platform stamp is allowed.
            var sourceAfterPlatform =
                executionQuote.SourceTimestampNanoseconds > eventTimestampNanoseconds ||
                (executionQuote.PhasePolicy == StrictCausalityPhasePolicy &&
                 executionQuote.SourceTimestampNanoseconds >= eventTimestampNanoseconds);
            var phasePolicyUnknown = executionQuote.PhasePolicy != StrictCausalityPhasePolicy &&
                                     executionQuote.PhasePolicy != InclusiveCausalityPhasePolicy;
            var sourceQuoteTimeMismatch = executionQuote.QuoteTimeUtc !=
                                          DateTime.UnixEpoch.AddTicks(executionQuote.SourceTimestampNanoseconds / 100L);
            // The stated age must equal the stamp difference exactly in decimal seconds. For
            // example, platform 2_000_000_000 ns and source 1_500_000_000 ns give 500_000_000 /
            // 1_000_000_000 = 0.5, so QuoteAgeSeconds must be exactly 0.5.
            var quoteAgeInconsistent =
                executionQuote.QuoteAgeSeconds !=
                (decimal)(eventTimestampNanoseconds - executionQuote.SourceTimestampNanoseconds) /
                1_000_000_000m;
            // All checks are computed first and tested together, so a single generic message
            // covers whichever combination failed.
            if (handoffSymbolMismatch ||
                nonMarketFill ||
                platformAgeMissing ||
                platformQuoteTimeMismatch ||
                platformStampMismatch ||
                quoteOrdinalMissing ||
                quoteOrdinalBasisMissing ||
                sourceAfterPlatform ||
                phasePolicyUnknown ||
                sourceQuoteTimeMismatch ||
                quoteAgeInconsistent)
            {
                throw new InvalidOperationException(
                    $"Protection fill for {fillOrder.Symbol} carried an incomplete quote-audit handoff.");
            }

            // The record `with` expression returns a new order carrying the active quote, leaving
            // fillOrder itself unmodified.
            return fillOrder with { ExecutionQuote = executionQuote };
        }

        internal int RetainedBrokerFillApplicationCount => _brokerFillApplications.Count;

        /// <summary>
        /// Walks every retained record on each read and counts those whose Reconciled flag is
        /// false, so its cost grows with _brokerFillApplications.
        /// </summary>
        internal int RetainedPendingBrokerFillApplicationCount =>
            _brokerFillApplications.Values.Count(application => !application.Reconciled);

        internal Action<DateTime>? AccountingStateCommitted
        {
            get => crz;
            set => crz = value;
        }

        public ulong AccountingMutationVersion => cry;

        private readonly List<Order> _pendingMarketOrders = new();

        private readonly List<Order> _pendingStopOrders = new();

        private readonly Dictionary<Symbol, List<Order>> _activeOrdersBySymbol = new();

        private readonly Dictionary<long, Order> _liveOrdersById = new();
        private readonly Dictionary<long, decimal> _orderQuantitiesById = new();
        private readonly Dictionary<long, int> _orderIndexesById = new();
        private readonly HashSet<long> _releasedOrderIds = new();
        private readonly HashSet<long> _committedOrderIds = new();
        /// <summary>
        /// Keyed by the full broker fill identity. _brokerApplicationsByOrderId groups the same
        /// identities by order id, so the two must be kept in step when records are added or
        /// removed.
        /// </summary>
        private readonly Dictionary<AuthoritativeBrokerFillIdentity, BrokerFillApplicationRecord>
            _brokerFillApplications = new();
        private readonly Dictionary<long, List<AuthoritativeBrokerFillIdentity>> _brokerApplicationsByOrderId = new();
        private readonly Queue<AuthoritativeBrokerFillIdentity> _retainedLiveBrokerApplications = new();
        private readonly Dictionary<long, DateTime> _lastResourceReleaseTimesByOrderId = new();
        private readonly Dictionary<Symbol, bool> _backtestBrokerManagedSymbols = new();
        private readonly Dictionary<Symbol, FillStyle> _backtestBrokerManagedFillStyles = new();
        private readonly Dictionary<Symbol, PositionProtection> _backtestBrokerManagedProtections = new();
        private readonly Dictionary<long, PositionProtection> _backtestPendingProtectionsByOrderId = new();

        private readonly HashSet<(Symbol Symbol, DateTime Expiry)> _pendingFilledOfferExpiries = new();
        private readonly HashSet<(long OrderId, DateTime Expiry)> _pendingExitExpiries = new();
        private readonly Dictionary<long, Trade> _trades7DayExitPendingByOrderId = new();
        private readonly HashSet<long> _brokerTradeExitCorrelationKeys = new();
        private readonly Dictionary<long, long> _brokerExitBarAuthorityOrderByOrderId = new();

        private readonly List<Trade> _historicalTradeHistory = new();
        private readonly Dictionary<long, int> _tradeHistoryIndexByLegacyOrderId = new();
        private readonly Dictionary<Symbol, Trade> _inFlightTrades = new();
        private readonly Dictionary<Symbol, decimal> _totalOpenExposures = new();
        private readonly Dictionary<Symbol, decimal> _totalOpenContracts = new();
        private readonly Dictionary<Symbol, MarginScheduleConfig> _activeMarginSchedules = new();
        private readonly Dictionary<Symbol, decimal> _totalOpenMaintenanceMargins = new();
        private readonly Dictionary<Symbol, decimal> _totalOpenStopLossValues = new();
        private readonly Dictionary<Symbol, decimal> _totalOpenRiskAmounts = new();
        private readonly Dictionary<Symbol, OpenPositionRiskExposure> _openRiskExposuresBySymbol = new();
        private readonly Dictionary<Symbol, PortfolioRiskExposure> _exactRunDayRiskBySymbol = new();
        private readonly Dictionary<Symbol, bool> _runDayRiskOpenedBySymbol = new();
        private readonly Dictionary<Symbol, RunDayRiskBaseline> _runDayRiskBaselinesBySymbol = new();
        private readonly Dictionary<RunDayRiskExitKey, decimal> _appliedRunDayExitQuantities = new();
        private readonly Dictionary<ContractCommissionQuoteKey, PreparedContractCommission>
            _preparedContractCommissions = new();
        private readonly Dictionary<CommissionScheduleKey, CommissionSchedule> _commissionSchedules = new();
        private readonly Dictionary<ContractValueQuoteKey, PreparedContractValue>
            _preparedContractValues = new();
        private readonly List<CommissionSettlement> _commissionSettlements = new();
        private readonly Dictionary<Symbol, decimal> _settledCommissionsBySymbol = new();
        private readonly Dictionary<Symbol, decimal> _reservedCommissionsBySymbol = new();
        private readonly Dictionary<Symbol, ExecutionSpreadModel> _spreadModelsBySymbol = new();
        private readonly Dictionary<Symbol, string> _activeStackGroupsBySymbol = new();
        private readonly Dictionary<Symbol, string> _activeScaleInContainerIdsBySymbol = new();
        private readonly HashSet<Symbol> _preparedCommissionSymbols = new();
        /// <summary>
        /// Uses an ordinal comparer, so contract keys that differ only in letter case are treated
        /// as separate claims.
        /// </summary>
        private readonly Dictionary<string, CommissionInstrumentClaim> _commissionContractClaims = new(StringComparer.Ordinal);
        private readonly Dictionary<Symbol, CommissionInstrumentClaim> _commissionSymbolClaims = new();
        private readonly HashSet<Symbol> _commissionScheduleSymbols = new();
        private readonly Dictionary<Symbol, int> _commissionSnapshotSymbolCounts = new();
        private readonly Dictionary<Symbol, decimal> _maxOpenCommissionQuoteQuantities = new();
        private readonly Dictionary<long, decimal> _pendingCommissionQuantitiesByOrderId = new();
        private readonly Dictionary<Symbol, CommissionReductionClaim>
            _activeSccCommissionEntryClaims = new();
        private readonly Dictionary<Symbol, AccountCurrencyMarginState> _authoritativeMarginStates = new();
        private readonly Dictionary<Symbol, AccountCurrencyMarginState> _pendingMarginStates = new();

        /// <summary>
        /// Stored as a delegate so the value is read at each call rather than captured once when it
        /// is assigned.
        /// </summary>
        public Func<bool>? IsWarmingUp
        {
            get => csg;
            set => csg = value;
        }

        public void ConfigureBrokerManagedExecution(bool brokerManagedExecution)
        {
            csc = brokerManagedExecution;
        }

        /// <summary>
        /// These four maps are ConcurrentDictionary instances, unlike the plain Dictionary fields
        /// above. Policy removal here uses TryRemove, which does nothing when the symbol has no
        /// entry.
        /// </summary>
        private readonly ConcurrentDictionary<Symbol, FixedCurrencyRiskPolicy> _fixedRiskPolicies = new();
        private readonly ConcurrentDictionary<Symbol, FixedRiskSizingDecision> _fixedRiskSizingDecisions = new();
        private readonly ConcurrentDictionary<Symbol, FixedMarginPolicy> _fixedMarginPolicies = new();
        private readonly ConcurrentDictionary<Symbol, FixedMarginSizingDecision> _fixedMarginSizingDecisions = new();

        /// <summary>
        /// Passing a null policy removes the symbol's policy, and removing one that is not there is
        /// a no-op. A non-null policy needs a positive Version, non-blank risk and quote
        /// currencies, a positive RiskAmount and ContractMultiplier, and a ResolveConversionQuote
        /// delegate. The stored copy has both currency codes trimmed and upper-cased, so " usd " is
        /// stored as "USD". A later call for the same symbol replaces the earlier policy.
        /// </summary>
        public void ConfigureFixedCurrencyRisk(Symbol symbol, FixedCurrencyRiskPolicy? policy)
        {
            ArgumentNullException.ThrowIfNull(symbol);
            if (policy is null)
            {
                _fixedRiskPolicies.TryRemove(symbol, out _);
                return;
            }
            if (policy.Version <= 0)
                throw new ArgumentOutOfRangeException(nameof(policy),
                    "Fixed-currency risk policy must use a positive complete-quote version.");
            if (string.IsNullOrWhiteSpace(policy.RiskCurrency) || string.IsNullOrWhiteSpace(policy.QuoteCurrency))
                throw new ArgumentException("Risk and quote currencies must be supplied explicitly.", nameof(policy));
            if (policy.RiskAmount <= 0)
                throw new ArgumentOutOfRangeException(nameof(policy), "Risk target must be greater than zero.");
            if (policy.ContractMultiplier <= 0)
                throw new ArgumentOutOfRangeException(nameof(policy), "Contract multiplier must be greater than zero.");
            ArgumentNullException.ThrowIfNull(policy.ResolveConversionQuote);
            _fixedRiskPolicies[symbol] = policy with
            {
                RiskCurrency = policy.RiskCurrency.Trim().ToUpperInvariant(),
                QuoteCurrency = policy.QuoteCurrency.Trim().ToUpperInvariant()
            };
        }

        /// <summary>
        /// Works like ConfigureFixedCurrencyRisk. A null policy clears the entry, and a non-null
        /// one needs a positive Version and MarginAmount, a non-blank MarginCurrency, and a
        /// ResolveMarginPerQuantity delegate. MarginCurrency is trimmed and upper-cased before the
        /// copy is stored.
        /// </summary>
        public void ConfigureFixedMargin(Symbol symbol, FixedMarginPolicy? policy)
        {
            ArgumentNullException.ThrowIfNull(symbol);
            if (policy is null)
            {
                _fixedMarginPolicies.TryRemove(symbol, out _);
                return;
            }
            if (policy.Version <= 0)
                throw new ArgumentOutOfRangeException(nameof(policy),
                    "Fixed-margin policy must use a positive complete-quote version.");
            if (string.IsNullOrWhiteSpace(policy.MarginCurrency))
                throw new ArgumentException("Margin currency must be supplied explicitly.", nameof(policy));
            if (policy.MarginAmount <= 0)
                throw new ArgumentOutOfRangeException(nameof(policy), "Margin target must be greater than zero.");
            ArgumentNullException.ThrowIfNull(policy.ResolveMarginPerQuantity);
            _fixedMarginPolicies[symbol] = policy with
            {
                MarginCurrency = policy.MarginCurrency.Trim().ToUpperInvariant()
            };
        }

        /// <summary>
        /// Returns null when no decision has been recorded for the symbol.
        /// </summary>
        public FixedMarginSizingDecision? GetLastFixedMarginSizingDecision(Symbol symbol) =>
            _fixedMarginSizingDecisions.TryGetValue(symbol, out var decision) ? decision : null;

        /// <summary>
        /// Starts at PortfolioRiskActiveStops.None.
        /// </summary>
        private string _activeStop = PortfolioRiskActiveStops.None;
        private readonly Dictionary<Symbol, BacktestExecutionSession> _backtestExecutionSessions = new();
        private readonly ConcurrentDictionary<Symbol, StaleRiskQuoteRefusal> _staleRiskQuoteRefusals = new();

        /// <summary>
        /// The accounting callback runs only for cancelled or rejected orders, and only when a
        /// callback is set. Its time is the order's FilledTime if present. Otherwise it is the last
        /// resource-release time recorded for the order id, and if neither exists it falls back to
        /// cru. The callback always runs before the event reaches the bus.
        /// </summary>
        private void Publish(OrderEvent evt)
        {
            if ((evt.Order.Status == OrderStatus.Cancelled ||
                 evt.Order.Status == OrderStatus.Rejected) &&
                AccountingStateCommitted is { } accountingConsumer)
            {
                var cycleTime = evt.Order.FilledTime ?? _lastResourceReleaseTimesByOrderId
                    .GetValueOrDefault(evt.Order.Id, cru);
                accountingConsumer(cycleTime);
            }
            coy.Publish(evt);
        }

        /// <summary>
        /// Entries pass cru to the callback, and exits pass the trade's ExitTime. The `.Value`
        /// access throws when an exit trade has no ExitTime, and in that case the event is not
        /// published.
        /// </summary>
        private void Publish(TradeEvent evt)
        {
            AccountingStateCommitted?.Invoke(evt.IsEntry ? cru : evt.Trade.ExitTime!.Value);
            coy.Publish(evt);
        }
    }
}
