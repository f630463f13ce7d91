/*
 * Classifies an execution event by which order owns it. OrderContext bundles flags for the
 * connection and account with lookup delegates. OwnershipResolver reads those flags and delegates
 * to do the classifying. ResolveOwnership tries its sources in a fixed order and returns the first
 * one that matches. ResolveLocalOrderId is one of those steps: it matches a closing order against
 * a recorded reduction dispatch.
 */
namespace Backtesting
{
using
global::WELVORO.Api.Services;
using
global::WELVORO.CTrader;
using
System;
using
System.Collections.Generic;
using
System.IO;

readonly internal partial struct OrderContext:IEquatable<OrderContext>
{
readonly string _connectionName;
readonly string _accountLabel;
readonly long _accountId;
readonly bool _usesAccountEvents;
readonly bool _isManualSession;
readonly bool _isTwsSession;
/// <summary>
/// The lookups come in as delegates, so the context holds no order state of its own. The resolver
/// treats a null result from any of them as no match.
/// </summary>
readonly Func<string,bool>_isManagedLabel;
readonly Func<long,long?>_findMappedLocalOrderIdByBrokerOrderId;
readonly Func<long,long?>_findMappedBrokerOrderIdByLocalOrderId;
readonly Func<long,long?>_findOrderSnapshotLocalIdByBrokerOrderId;
readonly Func<long,L?>_findOwnedReductionDispatch;
readonly Func<long,long?>_findOrderSnapshotBrokerIdByLocalId;
readonly Func<string,long?>_parseLocalOrderIdFromLabel;
readonly Func<string,string,(bool,string)>_validateLabel;
readonly bool _ownershipEnabled;
public
bool
Equals(OrderContext other)
{
// The default comparer compares delegates by target and method. Contexts built from different
// closures are therefore unequal even when they behave the same.
return
EqualityComparer<string>.Default.Equals(_connectionName,other._connectionName)
&&EqualityComparer<string>.Default.Equals(_accountLabel,other._accountLabel)
&&EqualityComparer<long>.Default.Equals(_accountId,other._accountId)
&&EqualityComparer<bool>.Default.Equals(_usesAccountEvents,other._usesAccountEvents)
&&EqualityComparer<bool>.Default.Equals(_isManualSession,other._isManualSession)
&&EqualityComparer<bool>.Default.Equals(_isTwsSession,other._isTwsSession)
&&EqualityComparer<Func<string,bool>>.Default.Equals(_isManagedLabel,other._isManagedLabel)
&&EqualityComparer<Func<long,long?>>.Default.Equals(_findMappedLocalOrderIdByBrokerOrderId,other._findMappedLocalOrderIdByBrokerOrderId)
&&EqualityComparer<Func<long,long?>>.Default.Equals(_findMappedBrokerOrderIdByLocalOrderId,other._findMappedBrokerOrderIdByLocalOrderId)
&&EqualityComparer<Func<long,long?>>.Default.Equals(_findOrderSnapshotLocalIdByBrokerOrderId,other._findOrderSnapshotLocalIdByBrokerOrderId)
&&EqualityComparer<Func<long,L?>>.Default.Equals(_findOwnedReductionDispatch,other._findOwnedReductionDispatch)
&&EqualityComparer<Func<long,long?>>.Default.Equals(_findOrderSnapshotBrokerIdByLocalId,other._findOrderSnapshotBrokerIdByLocalId)
&&EqualityComparer<Func<string,long?>>.Default.Equals(_parseLocalOrderIdFromLabel,other._parseLocalOrderIdFromLabel)
&&EqualityComparer<Func<string,string,(bool,string)>>.Default.Equals(_validateLabel,other._validateLabel)
&&EqualityComparer<bool>.Default.Equals(_ownershipEnabled,other._ownershipEnabled)
;
}
}
static
partial
class
OwnershipResolver
{
/// <summary>
/// Accepts only a closing order with a positive id whose label parses to a local id that has an
/// owned reduction dispatch. Symbol, side, volume, label and comment must all agree with that
/// dispatch, and any mismatch returns null.
/// </summary>
public
static
long?
ResolveLocalOrderId(in OrderContext ctx,ProtoOAExecutionEvent executionEvent)
{
ProtoOAOrder order=executionEvent.Order;
if(order==null||!order.ClosingOrder||order.OrderId<=0L)
return null;
ProtoOATradeData tradeData=order.TradeData;
if(tradeData==null)
return null;
long? localOrderId=ctx.ParseLocalOrderIdFromLabel.Invoke(tradeData.Label);
if(!localOrderId.HasValue)
return null;
L? dispatch=ctx.FindOwnedReductionDispatch.Invoke(localOrderId.Value);
if(!dispatch.HasValue)
return null;
L reduction=dispatch.GetValueOrDefault();
if(tradeData.SymbolId!=reduction.SymbolId)
return null;
if((int)tradeData.TradeSide!=reduction.ClosingSide)
return null;
// The volume must be positive and no larger than the dispatched volume. With a dispatch of 500, a
// volume of 300 passes, while 600 or 0 returns null.
if(tradeData.Volume<=0L||tradeData.Volume>reduction.Volume)
return null;
if(tradeData.Label!=reduction.Label||tradeData.Comment!=reduction.Comment)
return null;
long? mappedBrokerOrderId=ctx.FindMappedBrokerOrderIdByLocalOrderId.Invoke(localOrderId.Value);
// If the local id is already mapped to a different positive broker order id, this throws instead
// of returning null.
if(mappedBrokerOrderId.HasValue&&mappedBrokerOrderId.GetValueOrDefault()>0L&&mappedBrokerOrderId.Value!=order.OrderId)
throw
new
InvalidDataException
(
Localization.Messages.Zi()
);
return localOrderId;
}
/// <summary>
/// The first matching rule wins, so reordering the steps changes which kind is reported.
/// </summary>
public
static
k
ResolveOwnership(in OrderContext ctx,ProtoOAExecutionEvent executionEvent,long?explicitLocalOrderId=default(long?))
{
// Without account events, every event is classified as Unknown.
if(!ctx.UsesAccountEvents)
return new k(IbOrderOwnershipKind.Unknown,default(long?));
// A caller-supplied local id takes priority over every lookup.
if(explicitLocalOrderId.HasValue)
return new k(IbOrderOwnershipKind.ExplicitLocalOrder,explicitLocalOrderId);
long? brokerOrderId;
// The order id is preferred over the deal id. A null Order or Deal makes the comparison false, so
// that source is skipped.
if(executionEvent.Order?.OrderId>0L)
brokerOrderId=executionEvent.Order.OrderId;
else if(executionEvent.Deal?.OrderId>0L)
brokerOrderId=executionEvent.Deal.OrderId;
else
brokerOrderId=default(long?);
if(brokerOrderId.HasValue)
{
long? mappedLocalOrderId=ctx.FindMappedLocalOrderIdByBrokerOrderId.Invoke(brokerOrderId.Value);
if(mappedLocalOrderId.HasValue)
return new k(IbOrderOwnershipKind.ExplicitLocalOrder,mappedLocalOrderId.GetValueOrDefault());
}
// An InvalidDataException thrown here propagates to the caller.
long? dispatchedLocalOrderId=ResolveLocalOrderId(in ctx,executionEvent);
if(dispatchedLocalOrderId.HasValue)
return new k(IbOrderOwnershipKind.DispatchedOwnedReduction,dispatchedLocalOrderId.GetValueOrDefault());
if(ctx.IsTwsSession||A(in ctx,executionEvent.Order))
{
ProtoOAOrder order=executionEvent.Order;
if(order!=null&&order.ClosingOrder&&order.OrderId>0L)
{
ProtoOATradeData orderTradeData=order.TradeData;
if(orderTradeData!=null&&B(in ctx,orderTradeData))
return new k(IbOrderOwnershipKind.ManagedFallback,default(long?));
}
}
// Position trade data is used when the order is missing or carries no trade data.
ProtoOATradeData tradeData=executionEvent.Order?.TradeData??executionEvent.Position?.TradeData;
if(A(in ctx,tradeData))
return new k(IbOrderOwnershipKind.ManagedByLabel,default(long?));
// The snapshot lookup runs only after the label checks, so a label-based classification wins over
// a snapshot match.
if(brokerOrderId.HasValue)
{
long? snapshotLocalOrderId=ctx.FindOrderSnapshotLocalIdByBrokerOrderId.Invoke(brokerOrderId.Value);
if(snapshotLocalOrderId.HasValue)
return new k(IbOrderOwnershipKind.ExplicitLocalOrder,snapshotLocalOrderId.GetValueOrDefault());
}
// Only a manual session with a positive symbol id yields ExternalHumanOrUnowned. Everything else
// ends as Unknown.
if(ctx.IsManualSession&&tradeData!=null&&tradeData.SymbolId>0L)
return new k(IbOrderOwnershipKind.ExternalHumanOrUnowned,default(long?));
return new k(IbOrderOwnershipKind.Unknown,default(long?));
}
}
}
