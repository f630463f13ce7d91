/*
 * Releases one symbol's market-data subscription and lets callers wait for authentication.
 * ReleaseSymbolSubscriptionAsync decrements the symbol's count and may start or resubscribe. If
 * either step throws, it restores the count, stops the client and rethrows. RunWorkerAsync reads
 * state under depthLock and awaits the shared authSignal task outside it.
 */
using Orders;
using System;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;
#pragma warning disable CS0067


namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient:WELVORO.Core.LiveBroker.ILiveBrokerReadableDealHistorySource<ProtoOADeal>,WELVORO.Core.LiveBroker.ILiveBrokerAccountValuesSource,WELVORO.Core.LiveBroker.ILiveBrokerEquityHistorySource,IDisposable,WELVORO.Core.LiveBroker.ILiveBrokerMinuteBarStream,WELVORO.Core.LiveBroker.ILiveBrokerMarketDataContinuitySource,WELVORO.Core.LiveBroker.ILiveBrokerLatestQuoteSource,WELVORO.Core.LiveBroker.ILiveBrokerCapabilityGate,WELVORO.Core.LiveBroker.ILiveBrokerPositionProtectionCapabilities,WELVORO.Core.LiveBroker.ILiveBrokerNativeProtectionExecutionSource,WELVORO.Core.LiveBroker.ILiveBrokerProtectionOrderSource,WELVORO.Core.LiveBroker.ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,WELVORO.Core.LiveBroker.ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent,ProtoOATradeSide>,WELVORO.Core.LiveBroker.ILiveBrokerOwnedExitOrderProbe,WELVORO.Core.LiveBroker.ILiveBrokerProtectionResizePolicy
{
private async Task ReleaseSymbolSubscriptionAsync(long symbolId,CancellationToken cancellationToken)
{
ObjectDisposedException.ThrowIf(isDisposed,this);
// The gate serializes releases, so checking and decrementing a count never interleave.
await unsubscribeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
try
{
// Unknown symbols return early; finally still releases the gate.
if(!OrderSymbolIds.ContainsKey(symbolId))return;
DecrementSubscription(symbolId);
try
{
if(heartbeatLoopTask!=null)await StartAsync(cancellationToken).ConfigureAwait(false);
if(!HasMarketDataSubscriptions)await ResubscribeAsync().ConfigureAwait(false);
}
catch(Exception)
{
// Restores the decrement: inserts 1 if the entry is gone, otherwise increments.
OrderSymbolIds.AddOrUpdate(symbolId,1,static(_,count)=>count+1);
await StopAsync().ConfigureAwait(false);
throw;
}
}
finally{unsubscribeGate.Release();}
}

private async Task RunWorkerAsync(CancellationToken cancellationToken)
{
Task authentication;
// The task is captured under the lock and awaited after leaving it.
lock(depthLock)
{
if(isAuthenticating)return;
if(faultException!=null)
throw new WebSocketException(Resources.Messages.MC(),faultException);
authentication=authSignal.Task;
}
// Cancellation ends only this wait, not authentication.
await authentication.WaitAsync(cancellationToken).ConfigureAwait(false);
}

}
