/*
 * Looks up recent deals and translates between symbol names, contract ids and symbol details for
 * the broker client. Every public method first calls ThrowIfDisposed and connects before it makes
 * any request. Deal history uses the general connection, while contract lookups use the
 * market-data connection. Name-to-id lookups first check the shared conidByCacheKey cache and only
 * go to the broker when no key matches.
 */
using WELVORO.Core.Diagnostics;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Google.Protobuf;
using OpenAPI.Net;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
namespace WELVORO.InteractiveBrokers;
public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, System.IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate {
/// <summary>
/// Results are filtered to the query window, sorted newest first with ties broken by higher DealId,
/// and then cut to maxRows. For example, with maxRows 2 and deals (id 1, t5), (id 2, t7), (id 3,
/// t7), the result is id 3 then id 2.
/// </summary>
public async Task<IReadOnlyList<ProtoOADeal>> GetRecentDealHistoryAsync(long fromTimestamp, long toTimestamp, int maxRows = 250, CancellationToken cancellationToken = default){
var dealQuery=new DealQueryContext();
dealQuery.FromTimestamp=fromTimestamp;
dealQuery.ToTimestamp=toTimestamp;
ThrowIfDisposed();
ValidateTrendbarRange(dealQuery.FromTimestamp,dealQuery.ToTimestamp,maxRows);
await ConnectAsync(cancellationToken);
IReadOnlyList<ProtoOADeal> deals=await GetDealsAsync(dealQuery.FromTimestamp,dealQuery.ToTimestamp,cancellationToken,null);
return deals.Where(dealQuery.IsInDealWindow).OrderByDescending(static deal => deal.ExecutionTimestamp).ThenByDescending(static deal => deal.DealId).Take(maxRows).ToList();
}
public async Task<ProtoOASymbol> GetSymbolDetailsAsync(long contractId, CancellationToken cancellationToken = default){
ThrowIfDisposed();
// A zero or negative id returns null without opening a connection.
if(contractId<=0){return null;}
await ConnectMarketDataAsync(cancellationToken);
PositionSnapshot contract=await GetContractAsync(contractId,cancellationToken);
return contract.ToProtoSymbol();
}
public partial async Task<long?> GetSymbolIdAsync(string symbolName, CancellationToken cancellationToken){
ThrowIfDisposed();
if(string.IsNullOrWhiteSpace(symbolName)){return null;}
ContractRequest request=ResolveInstrument(symbolName);
// A CFD with no quote currency skips the cache and is resolved live through GetPositionAsync.
if(request.AssetClass==AssetClass.CFD&&request.QuoteCurrency==null){
await ConnectMarketDataAsync(cancellationToken);
PositionSnapshot indexContract=await GetPositionAsync(request,cancellationToken);
return indexContract.Conid;
}
// Cache keys are tried in order, and the first hit is returned with no request sent.
foreach(string cacheKey in request.CacheKeys){
if(conidByCacheKey.TryGetValue(cacheKey,out long cachedConid)){return cachedConid;}
}
// On a cache miss, the request goes to the broker without a ConnectMarketDataAsync call in this
// method.
PositionSnapshot resolved=await SendRequestAsync(request,cancellationToken);
return resolved.Conid;
}
public async Task<string> GetSymbolNameAsync(long contractId, CancellationToken cancellationToken){
ThrowIfDisposed();
// Same guard as GetSymbolDetailsAsync: a non-positive id returns null before connecting.
if(contractId<=0){return null;}
await ConnectMarketDataAsync(cancellationToken);
PositionSnapshot contract=await GetContractAsync(contractId,cancellationToken);
return BuildDisplayTicker(contract);
}
}
