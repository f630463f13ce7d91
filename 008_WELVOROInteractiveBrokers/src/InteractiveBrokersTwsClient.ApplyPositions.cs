/*
 * Rebuilds open positions from recorded executions and appends them to the broker position list
 * the caller passes in. Tracked trades are grouped by contract key and replayed in a fixed order
 * to get a net quantity and a weighted average price. A group is dropped if the broker's own
 * position disagrees, if groupState finds an unclaimed recent trade, or if the net is zero. For
 * groups with no broker position, an account request supplies a set of currencies, and a contract
 * whose request currency is in that set is skipped rather than synthesized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Resources;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient :
    WELVORO.Core.LiveBroker.ILiveBrokerAccountPositions,
    IInteractiveBrokersClient,
    IDisposable,
    WELVORO.Core.LiveBroker.ILiveBrokerAccountValuesSource,
    WELVORO.Core.LiveBroker.ILiveBrokerEquityHistorySource,
    WELVORO.Core.LiveBroker.ILiveBrokerExecutionFeeSource,
    WELVORO.Core.LiveBroker.ILiveBrokerMarketDataContinuitySource,
    WELVORO.Core.LiveBroker.ILiveBrokerPositionUnrealizedPnlSource,
    IInteractiveBrokersProtectedOrders,
    WELVORO.Core.LiveBroker.ILiveBrokerPositionProtectionCapabilities,
    WELVORO.Core.LiveBroker.ILiveBrokerNativeProtectionExecutionSource,
    WELVORO.Core.LiveBroker.ILiveBrokerProtectionOrderSource,
    WELVORO.Core.LiveBroker.ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    WELVORO.Core.LiveBroker.ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    WELVORO.Core.LiveBroker.ILiveBrokerOwnedExitOrderProbe,
    WELVORO.Core.LiveBroker.ILiveBrokerProtectionResizePolicy,
    WELVORO.Core.LiveBroker.ILiveBrokerCapabilityGate,
    WELVORO.Core.LiveBroker.ILiveBrokerTradePrintStream
{
    private async Task ApplyPositionsAsync(List<ProtoOAPosition> positions, CancellationToken cancellationToken)
    {
        // The scope object is shared by every filter below and also builds the account request
        // arguments, so Client must be set before any query runs.
        PositionIdScope scope = new PositionIdScope();
        scope.Client = this;
        scope.ConidSet = this.contractsBySymbol.Values
            .Where(scope.IsOwnAccountTrade)
            .Select(DelegateCache.Instance.GetExecutionConid)
            .ToHashSet();
        // The conid set comes from own-account trades and is only logged here.
        if (scope.ConidSet.Count > 0)
        {
            this.logger?.LogWarning(Messages.pj(), string.Join(Messages.fN(), scope.ConidSet));
        }

        IGrouping<long, ExecutionRecord>[] groups = this.contractsBySymbol.Values
            .Where(scope.IsTrackedTrade)
            .GroupBy(DelegateCache.Instance.GetConidKey)
            .ToArray();
        // MissingPosition marks groups the broker list has no entry for, and only those get the
        // currency check further down.
        List<(long PositionId, decimal NetQuantity, decimal AveragePrice, long LastUpdate, bool MissingPosition)> rows = new();
        for (int index = 0; index < groups.Length; index++)
        {
            ConidGroupMatcher matcher = new ConidGroupMatcher();
            matcher.Filter = scope;
            matcher.ConidGroup = groups[index];
            GroupState groupState = new GroupState();
            groupState.Group = matcher;
            decimal net = 0m;
            decimal average = 0m;
            groupState.MinTimestamp = 0L;

            // Sorting by timestamp, then order id, then execution id compared ordinally gives the
            // same replay order on every run, which the running average depends on.
            foreach (ExecutionRecord trade in matcher.ConidGroup
                         .OrderBy(DelegateCache.Instance.GetTimestamp)
                         .ThenBy(DelegateCache.Instance.GetOrderId)
                         .ThenBy(DelegateCache.Instance.GetExecutionId, StringComparer.Ordinal))
            {
                decimal quantity = trade.Quantity;
                string side = trade.Side;
                bool isBuy;
                if (side == Messages.HC())
                {
                    isBuy = true;
                }
                else if (side == Messages.eA())
                {
                    isBuy = false;
                }
                else
                {
                    // A side string that matches neither expected value is ignored, so it changes
                    // neither the net nor the average.
                    continue;
                }

                decimal signed = quantity * (isBuy ? 1 : -1);
                decimal next = net + signed;
                // Opening from flat sets the average to the fill price and records in groupState
                // when this open leg began.
                if (net == 0m)
                {
                    average = trade.Price;
                    groupState.MinTimestamp = trade.Timestamp;
                }
                else if (Math.Sign(net) == Math.Sign(signed))
                {
                    // Adding to a position weights the average by size, for example 10 at 100 plus
                    // a buy of 5 at 106 gives (1000 + 530) / 15 = 102.
                    average = (Math.Abs(net) * average + Math.Abs(signed) * trade.Price) / Math.Abs(next);
                }
                else if (next == 0m)
                {
                    // When a reduction leaves the position partly open, no branch matches and the
                    // average is kept, for example 10 minus 4 keeps 100.
                    average = 0m;
                }
                else if (Math.Sign(net) != Math.Sign(next))
                {
                    // A fill that crosses zero, such as net 10 with a sell of 15 giving -5, starts
                    // a new leg at this fill's price and time.
                    average = trade.Price;
                    groupState.MinTimestamp = trade.Timestamp;
                }

                net = next;
            }

            // SingleOrDefault throws if more than one broker position matches this group.
            ProtoOAPosition? position = positions.SingleOrDefault(matcher.MatchesPosition);
            // Broker volume is scaled down by 1,000,000,000 and signed by trade side so it can be
            // compared with the replayed net.
            decimal? brokerNet = position is null
                ? null
                : (decimal)position.TradeData.Volume / 1000000000m * (position.TradeData.TradeSide == ProtoOATradeSide.Buy ? 1 : -1);
            if (brokerNet.HasValue && brokerNet != net)
            {
                this.logger?.LogWarning(Messages.pk(), matcher.ConidGroup.Key, brokerNet.Value, net);
                // On a mismatch the broker figure is not overridden and no row is produced for
                // this group.
                continue;
            }

            if (this.contractsBySymbol.Values.Any(groupState.IsUnclaimedRecentTrade))
            {
                this.logger?.LogWarning(Messages.pK(), matcher.ConidGroup.Key);
                continue;
            }

            if (net != 0m)
            {
                rows.Add((
                    matcher.ConidGroup.Key,
                    net,
                    average,
                    matcher.ConidGroup.Max(DelegateCache.Instance.GetSortTimestamp),
                    position is null));
            }
        }

        // With nothing to synthesize, the account request is skipped altogether.
        if (rows.Count == 0)
        {
            return;
        }

        IReadOnlyList<object[]> accountRows;
        try
        {
            accountRows = await this.session.RequestAsync(
                Messages.KI(),
                scope.BuildRequestArgs,
                Messages.iI(),
                Messages.ii(),
                cancellationToken,
                Messages.Ki(),
                false,
                null,
                60,
                null,
                true).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation still propagates, but any other failure is logged and leaves the
            // position list unchanged.
            this.logger?.LogWarning(ex, Messages.pL());
            return;
        }

        // Only account rows that match the scope and parse as prices contribute, and the text
        // values are kept in an ordinal set.
        HashSet<string> currencies = accountRows
            .Where(scope.MatchesAccountRow)
            .Where(DelegateCache.Instance.CanParseRowPrice)
            .Select(DelegateCache.Instance.GetRowText)
            .Where(DelegateCache.Instance.IsUpperCaseThreeLetter)
            .ToHashSet(StringComparer.Ordinal);

        foreach ((long positionId, decimal netQuantity, decimal averagePrice, long lastUpdate, bool missingPosition) in rows)
        {
            if (missingPosition)
            {
                // Contract details are fetched one contract at a time and only for groups that
                // lack a broker position.
                ContractDetails details = await this.RequestContractDetailsAsync(positionId, cancellationToken).ConfigureAwait(false);
                string currency = ValueReader.ReadText(details.Request, Messages.Hf());
                if (currencies.Contains(currency))
                {
                    if (currencies.Contains(details.Currency))
                    {
                        this.logger?.LogDebug(Messages.pM(), positionId);
                    }
                    else
                    {
                        this.logger?.LogWarning(Messages.pl(), currency, details.Currency, positionId);
                    }

                    // Skipping here means the contract is covered by the account currency set and
                    // gets no synthesized position, and the log level depends on whether
                    // details.Currency is also in the set.
                    continue;
                }
            }

            // The new position is always open, is long for a positive net and short otherwise, and
            // converts its size back with the same 1,000,000,000 scale.
            positions.Add(new ProtoOAPosition
            {
                PositionId = positionId,
                PositionStatus = ProtoOAPositionStatus.PositionStatusOpen,
                Price = (double)averagePrice,
                UtcLastUpdateTimestamp = lastUpdate,
                TradeData = BuildTradeData(
                    positionId,
                    netQuantity > 0m ? ProtoOATradeSide.Buy : ProtoOATradeSide.Sell,
                    ToExactLong(Math.Abs(netQuantity), 1000000000L),
                    null,
                    null),
            });
        }
    }
}
