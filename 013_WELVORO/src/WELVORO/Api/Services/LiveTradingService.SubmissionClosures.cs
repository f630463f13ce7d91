/*
 * Nested helpers of the live trading service. A sender routes manual order commands either to a
 * client placement call or to native submission. A one-shot work item builds a market order under
 * engine and offer locks and completes a task source with the submitted order. The remaining
 * classes hold captured fields that they compare against account rows, broker orders and
 * positions, deal history entries and closed trades.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine;
using WELVORO.Engine.Native;
using WELVORO.CTrader;
using Google.Protobuf;
using Google.Protobuf.Collections;


namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : AccountFigures.IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private sealed partial class ManualCommandSender
    {
        internal async Task<ProtoOAExecutionEvent> SendAsync(NativeLiveOrderCommand command, CancellationToken cancellationToken)
        {
            // When native submission is off, the command goes to PlaceOrderAsync together with the
            // sender's label, comment and protection settings.
            if (!UseNativeSubmission)
            {
                return await PlaceOrderAsync(Client, command, OrderLabel, OrderComment, Protection, cancellationToken).ConfigureAwait(false);
            }

            // Native submission accepts only the session's own broker symbol and no protection.
            // Anything else throws, with the exception marked as not sent before any send is
            // attempted.
            if (command.SymbolId != Session.BrokerSymbolId || Protection != null)
            {
                throw LiveBrokerExceptionData.MarkSubmissionNotSent(new InvalidOperationException(Localization.Messages.FeJ()));
            }

            return await SubmitNativeOrder(command, SendCommandAsync, cancellationToken).ConfigureAwait(false);
        }
    }

    private sealed class AccountRowMatcher
    {
        public string Label;
        public BrokerPositionAccountDto Template;
        public HashSet<string> SessionFilter;

        /// <summary>
        /// A row is rejected if it is running somewhere else. Its key must match
        /// case-insensitively, and its mode and broker must be equal. For example, row AccountId 7
        /// against template 5 still passes when the profile ids match and ScopeId is blank.
        /// </summary>
        internal bool MatchesRow(BrokerPositionAccountDto row)
        {
            if (!string.IsNullOrEmpty(row.RunningOn))
            {
                return false;
            }

            if (!string.Equals(row.AccountKey, Template.AccountKey, StringComparison.OrdinalIgnoreCase)
                || row.AccountMode != Template.AccountMode
                || row.BrokerId != Template.BrokerId)
            {
                return false;
            }

            if (row.AccountId != Template.AccountId
                && !(row.AccountProfileId == Template.AccountProfileId && string.IsNullOrWhiteSpace(row.ScopeId)))
            {
                return false;
            }

            // A row with no reporting session ids yields false here, because Any over an empty
            // sequence is false.
            return row.ReportedBySessionIds.Any(SessionFilter.Contains);
        }
    }

    private sealed class SubmitOrderWork
    {
        /// <summary>
        /// Acts as a 0/1 flag that CompareExchange flips once, so the submission body runs at most
        /// once even under concurrent calls.
        /// </summary>
        public int Started;
        public Backtesting.ApprovalRecord Offer;
        public LiveSessionEntry Host;
        public Order Request;
        public TaskCompletionSource<Order> Completion;

        internal Task ExecuteSubmission()
        {
            if (Interlocked.CompareExchange(ref Started, 1, 0) != 0)
            {
                return Task.CompletedTask;
            }

            // The request context carries the offer id for the whole submission. The finally block
            // clears it so later work on this context does not see it.
            RequestContextLocal.Value = new Backtesting.RequestScope(null, null) { SendAnywayOfferId = Offer.Id };
            try
            {
                Order submitted;
                // The engine gate is taken first and the offer gate inside it. The withdrawal
                // check and the submit therefore happen under the same engine lock.
                lock (Host.EngineGate)
                {
                    string withdrawnMessage;
                    lock (Offer.Gate)
                    {
                        withdrawnMessage = Offer.WithdrawnMessage;
                    }

                    if (withdrawnMessage != null)
                    {
                        // On this throw and the ones below, Completion is not set by this method;
                        // only the success path calls TrySetResult.
                        throw new WithdrawnException(withdrawnMessage);
                    }

                    BacktestEngine engine = Host.Engine ?? throw new InvalidOperationException(Localization.Messages.dYg());
                    // The market order is rebuilt from the request, stamped with the engine's
                    // current time, passes null in the ninth argument, and copies Tag and
                    // TimeInForce through the with-expression.
                    Order order = Order.Market(
                        Request.Symbol,
                        Request.Quantity,
                        Request.Direction,
                        engine.CurrentTime,
                        Request.Intent,
                        Request.TargetPositionId,
                        Request.Label,
                        Request.EnableExtendedHours,
                        null,
                        Request.EntryProtection,
                        Request.SubmissionSource) with { Tag = Request.Tag, TimeInForce = Request.TimeInForce };

                    // A non-null refusal aborts with a message made of the refusal text plus a
                    // localized suffix.
                    string refusal = A(engine.Orders, order);
                    if (refusal != null)
                    {
                        throw new SubmissionException(refusal + Localization.Messages.eje());
                    }

                    submitted = engine.Orders.SubmitOrderOverridingStaleRiskQuote(order);
                }

                // TrySetResult does not throw if the task source was already completed.
                Completion.TrySetResult(submitted);
            }
            finally
            {
                RequestContextLocal.Value = null;
            }

            return Task.CompletedTask;
        }
    }

    private sealed class OrderAndPositionFilter
    {
        public LiveSessionEntry Target;
        public HashSet<long> OrderIds;
        public (int, HashSet<long>) PositionScope;
        public HashSet<long> OpenPositionIds;
        public bool IsRefreshed;
        public PositionSnapshot? Snapshot;

        internal bool IsOrderOfInterest(ProtoOAOrder order)
        {
            // A missing TradeData makes symbolId null before it is compared with the target
            // symbol.
            long? symbolId = order.TradeData?.SymbolId;
            if (symbolId != Target.BrokerSymbolId)
            {
                return false;
            }

            if (br(Target) && order.ClosingOrder)
            {
                return false;
            }

            // Explicitly tracked order ids are accepted before the broader checks run.
            if (OrderIds.Contains(order.OrderId))
            {
                return true;
            }

            if (A(order, (IReadOnlySet<long>)OrderIds))
            {
                return true;
            }

            return a(Target, order.TradeData);
        }

        internal bool IsPositionOfInterest(ProtoOAPosition p)
        {
            long? symbolId = p.TradeData?.SymbolId;
            if (symbolId != Target.BrokerSymbolId)
            {
                return false;
            }

            if (!A(Target, p, (IReadOnlySet<long>)PositionScope.Item2))
            {
                return false;
            }

            // Positions outside the open set fall back to the trade-data check. Open ones are
            // accepted outright when refreshed or when there is no snapshot.
            if (!OpenPositionIds.Contains(p.PositionId))
            {
                return a(Target, p.TradeData);
            }

            if (IsRefreshed || !Snapshot.HasValue)
            {
                return true;
            }

            // Snapshot.Value is read only here, after HasValue has been confirmed.
            return A(p, Snapshot.Value.SignedVolume);
        }
    }

    private sealed class DealMatcher
    {
        public LiveTradeAuditEventDto AuditEvent;
        public decimal Lots;
        public decimal Price;
        public string Side;

        internal bool MatchesDeal(BrokerDealHistoryEntryDto d)
        {
            // Requiring a positive position id stops entries with id 0 from matching an event
            // whose position id is also 0. Lots and price use exact decimal equality, and the
            // converted side must differ from Side.
            return d.PositionId == AuditEvent.CTraderPositionId
                && d.PositionId > 0L
                && d.QuantityLots == Lots
                && d.EntryPrice == Price
                && d.ExecutionType == Localization.Messages.kb()
                && Q(d.Side) != Side;
        }
    }

    private sealed class TradeMatcher
    {
        public string Symbol;
        public string Direction;
        public DateTime EntryTime;
        public decimal EntryPrice;
        public decimal Quantity;
        public DateTime ReferenceTime;
        public decimal ExitPrice;

        internal bool MatchesTrade(LiveTradeDto trade)
        {
            // Only closed trades are candidates; symbol and direction are compared
            // case-insensitively, while entry fields must match exactly.
            if (trade.IsOpen)
            {
                return false;
            }

            if (!string.Equals(trade.Symbol, Symbol, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(trade.Direction, Direction, StringComparison.OrdinalIgnoreCase)
                || trade.EntryTime != EntryTime
                || trade.EntryPrice != EntryPrice
                || trade.Quantity != Quantity)
            {
                return false;
            }

            // When the exit time differs from the reference time, the decision is left to A;
            // otherwise the exit price must match exactly.
            if (trade.ExitTime != ReferenceTime)
            {
                return A(trade, ReferenceTime);
            }

            return trade.ExitPrice == ExitPrice;
        }
    }
}
