/*
 * Reads the account's open positions from the TWS session and turns them into ProtoOAPosition
 * records. GetPositionsAsync keeps only rows for AccountCode with an allowed security type and a
 * non-zero quantity, then looks up contract details for each row. It applies the list, syncs
 * protection levels, and stores a clone of each position in positionsById. TryGetPositionAsync
 * connects first, then reduces that list to one signed volume.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Trading;
namespace WELVORO.InteractiveBrokers;
public sealed partial class InteractiveBrokersTwsClient 
: ILiveBrokerAccountPositions,
IInteractiveBrokersClient, 
IDisposable, 
ILiveBrokerAccountValuesSource, 
ILiveBrokerEquityHistorySource, 
ILiveBrokerExecutionFeeSource, 
ILiveBrokerMarketDataContinuitySource,
ILiveBrokerPositionUnrealizedPnlSource, 
IInteractiveBrokersProtectedOrders, 
ILiveBrokerPositionProtectionCapabilities, 
ILiveBrokerNativeProtectionExecutionSource, 
ILiveBrokerProtectionOrderSource, 
ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, 
ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
ILiveBrokerOwnedExitOrderProbe, 
ILiveBrokerProtectionResizePolicy, 
ILiveBrokerCapabilityGate, 
ILiveBrokerTradePrintStream
{
private async Task<IReadOnlyList<ProtoOAPosition>> GetPositionsAsync(CancellationToken cancellationToken)
{
// Row slots used are 1 for the account, 3 for the contract, 4 for the signed quantity and 5 for
// the average cost. An average cost of zero or less throws InvalidDataException. Price is the cost
// per unit of the contract multiplier: a cost of 5000 with a multiplier of 50 gives 100. Quantity
// sign gives the side, and its absolute value passes through ToExactLong with 1000000000. Only the
// clones go into positionsById, so callers changing the returned objects don't touch the cache.
IReadOnlyList<object[]> rows = await session.RequestAsync(Resources.Messages.KE(), new Func<int, object[]>(BuildRequestArgs), Resources.Messages.Jn(), Resources.Messages.ih(), cancellationToken, Resources.Messages.Kg(), false, default(int?), 60, (IReadOnlyCollection<int>)null, true).ConfigureAwait(false);var positions = new List<ProtoOAPosition>();foreach(object[] row in rows){if(ValueReader.ToInvariantString(row[1])!=AccountCode){continue;}object contract = row[3];string securityType = ValueReader.ReadText(contract, Resources.Messages.HF());if(!IsAllowedSecurityType(securityType)){continue;}decimal quantity=ValueReader.ToDecimal(row[4]);if(quantity==decimal.Zero){continue;}ContractDetails details = await RequestContractDetailsAsync(ValueReader.ToLong(ValueReader.ReadMember(contract, Resources.Messages.hq())), cancellationToken).ConfigureAwait(false);decimal averageCost=ValueReader.ToDecimal(row[5]);if(averageCost<=decimal.Zero){throw new InvalidDataException(Resources.Messages.Qk());}positions.Add(new() { PositionId=details.Id, PositionStatus = ProtoOAPositionStatus.PositionStatusOpen, Price =(double)(averageCost / details.Quantity.ContractMultiplier), UtcLastUpdateTimestamp = Now, TradeData = BuildTradeData(details.Id, quantity > decimal.Zero ? ProtoOATradeSide.Buy : ProtoOATradeSide.Sell, ToExactLong(Math.Abs(quantity), 1000000000L), null, null) });}await ApplyPositionsAsync(positions, cancellationToken).ConfigureAwait(false);foreach(ProtoOAPosition position in positions){SyncProtectionLevels(position);positionsById[position.PositionId] = position.Clone();}return positions;}
public async Task<LiveBrokerAccountPosition> TryGetPositionAsync(long positionId, CancellationToken cancellationToken)
{
    await ConnectAsync(cancellationToken).ConfigureAwait(false);

    // The time is taken before the fetch, so the result is stamped no later than the data it
    // reports.
    var requestTime=DateTime.UtcNow;
    IReadOnlyList<ProtoOAPosition> positions = await GetPositionsAsync(cancellationToken).ConfigureAwait(false);
    // SingleOrDefault throws if two positions share the id.
    ProtoOAPosition? position = positions.SingleOrDefault(candidate=>candidate.PositionId==positionId);
    // A missing position gives 0, a Sell gives a negative volume.
    long volume=position == null ? 0L : position.TradeData.TradeSide == ProtoOATradeSide.Buy ? position.TradeData.Volume : -position.TradeData.Volume;
    return new LiveBrokerAccountPosition(positionId, volume, requestTime);
}
}
