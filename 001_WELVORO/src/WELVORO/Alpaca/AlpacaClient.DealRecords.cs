/*
 * Turns broker deal lists into per-id execution records, rejecting malformed or duplicate deals,
 * and manages shared client state for failure reporting, reset and replay. stateLock guards the
 * authentication and reconnecting flags. syncRoot guards the buffered events, the deal and
 * protection maps, the session flag and the revision counters. GetSyncState takes stateLock before
 * syncRoot, so any other code nesting both should keep that order.
 */
using Microsoft.Extensions.Logging;
using WELVORO.Core.LiveBroker;
namespace WELVORO.Alpaca;
public sealed partial class AlpacaClient: ILiveBrokerReadableDealHistorySource<ProtoOADeal>,ILiveBrokerAccountValuesSource,ILiveBrokerEquityHistorySource,IDisposable,ILiveBrokerMinuteBarStream,ILiveBrokerMarketDataContinuitySource,ILiveBrokerLatestQuoteSource,ILiveBrokerCapabilityGate,ILiveBrokerPositionProtectionCapabilities,ILiveBrokerNativeProtectionExecutionSource,ILiveBrokerProtectionOrderSource,ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent,ProtoOATradeSide>,ILiveBrokerOwnedExitOrderProbe,ILiveBrokerProtectionResizePolicy
{
    private void LogFailure(string operation,string message,Exception?exception=null)
    {
        // The lock covers only this one assignment, not the logging below.
        lock(this.stateLock)
        this.isAuthenticated=true;
        if(exception is null)
        {
            this.logger?.LogError(Resources.Messages.DH(),message);
        }
        else
        this.logger?.LogError(exception,Resources.Messages.DH(),message);
        // The same message is both logged and raised as an order error.
        this.RaiseOrderError(operation,message);
    }
    private void ResetState(Exception exception)
    {
        var shouldReport=false;
        lock(this.stateLock)
        {
            // Only a call that finds the flag false reports. Later calls still clear the buffers
            // but return before logging.
            if(!this.isAuthenticated)
            {
                this.isAuthenticated=true;
                shouldReport=true;
            }
        }
        // Taken after stateLock is released, so this method never holds both locks at once.
        lock(this.syncRoot)
        {
            this.orderProtections.Clear();
            this.bufferedExecutionEvents.Clear();
            this.dealsById.Clear();
            this.hasSession=false;
        }
        if(!shouldReport)
        return;
        this.logger?.LogError(exception,Resources.Messages.Dh(),Resources.Messages.DI());
        this.RaiseOrderError(Resources.Messages.Di(),Resources.Messages.DI());
    }
    private long ComputeReplayFloor(long nowMilliseconds)
    {
        // Starts one heartbeat interval back, then drops to one millisecond before the earliest
        // buffered event. With now 10000 and a 5-second interval the floor is 5000; a buffered
        // event at 4200 lowers it to 4199.
        var floor=nowMilliseconds-(long)AlpacaClient.HeartbeatInterval.TotalMilliseconds;
        long milliseconds;
        lock(this.syncRoot)
        {
            foreach(var pending in this.bufferedExecutionEvents)
            {
                var timestamp=pending.EventTimestampUtc;
                // Converting to UTC first makes local and unspecified timestamps map to one epoch
                // value.
                var offset=new DateTimeOffset(timestamp.ToUniversalTime());
                milliseconds=offset.ToUnixTimeMilliseconds();
                floor=Math.Min(floor,milliseconds-1);
            }
        }
        return floor;
    }
    private static Dictionary<long,DealExecution> BuildDealDictionary(IReadOnlyList<ProtoOADeal>deals,string accountId)
    {
        DealExecution record;
        var result=new Dictionary<long,DealExecution>(deals.Count);
        foreach(var deal in deals)
        {
            record=ToDealRecord(deal,accountId);
            // A repeated deal id fails the whole list instead of overwriting the first record.
            if(!result.TryAdd(record.DealId,record))
            throw new AlpacaApiException($"{accountId}{Resources.Messages.DJ()}{record.DealId}{Resources.Messages.Dj()}");
        }
        return result;
    }
    private static DealExecution ToDealRecord(ProtoOADeal deal,string accountId)
    {
        bool isValid;
        // The condition holds only when every id, the volume and the timestamp are positive, the
        // side is Buy or Sell, and the price is finite and positive. Such a deal is accepted; any
        // other deal throws.
        if(deal.DealId>0&&deal.OrderId>0&&deal.SymbolId>0&&(deal.TradeSide is ProtoOATradeSide.Buy or ProtoOATradeSide.Sell)&&deal.FilledVolume>0&&deal.ExecutionTimestamp>0&&double.IsFinite(deal.ExecutionPrice)&&deal.ExecutionPrice>0d)
        isValid=false;
        else
        isValid=true;
        var isInvalid=isValid;
        if(isInvalid)
        throw new AlpacaApiException(accountId+Resources.Messages.DK());
        return new DealExecution(deal.DealId,deal.OrderId,deal.SymbolId,deal.TradeSide,deal.FilledVolume,deal.ExecutionPrice,deal.ExecutionTimestamp);
    }
    private (long,long,long,bool)GetSyncState()
    {
        // Disposal is checked before any lock is taken.
        ObjectDisposedException.ThrowIf(this.isDisposed,this);
        lock(this.stateLock)
        {
            if(!this.isReconnecting)
            throw new InvalidOperationException(Resources.Messages.Dk());
            // Returns the stream generation, the position and order revisions and the
            // authentication flag as one snapshot under both locks.
            lock(this.syncRoot)
            return (this.streamGeneration,this.positionRevision,this.orderRevision,this.isAuthenticated);
        }
    }
}
