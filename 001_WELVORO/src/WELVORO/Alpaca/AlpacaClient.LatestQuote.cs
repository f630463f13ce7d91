/*
 * Answers three read-only broker questions: whether fractional trading is enabled, the latest bid
 * and ask for a position symbol, and the current record of one order. The fractional check caches
 * its answer in a shared field and runs its request under requestGate, so callers never overlap
 * and stop requesting once an answer is stored. Quotes come from dataService, and a missing
 * snapshot is returned as null. Order lookups go through SendWithRetryAsync; an id with no mapped
 * path or a not-found reply gives null, and any other failure throws.
 */
using System.Net;
using System.Text.Json;
using Orders;
using Messages=Resources.Messages;
namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient :
WELVORO.Core.LiveBroker.ILiveBrokerReadableDealHistorySource<OpenAPI.Net.ProtoOADeal>,
WELVORO.Core.LiveBroker.ILiveBrokerAccountValuesSource,
WELVORO.Core.LiveBroker.ILiveBrokerEquityHistorySource,
IDisposable,
WELVORO.Core.LiveBroker.ILiveBrokerMinuteBarStream,
WELVORO.Core.LiveBroker.ILiveBrokerMarketDataContinuitySource,
WELVORO.Core.LiveBroker.ILiveBrokerLatestQuoteSource,
WELVORO.Core.LiveBroker.ILiveBrokerCapabilityGate,
WELVORO.Core.LiveBroker.ILiveBrokerPositionProtectionCapabilities,
WELVORO.Core.LiveBroker.ILiveBrokerNativeProtectionExecutionSource,
WELVORO.Core.LiveBroker.ILiveBrokerProtectionOrderSource,
WELVORO.Core.LiveBroker.ILiveBrokerOwnedProtectionAmend<OpenAPI.Net.ProtoOAExecutionEvent>,
WELVORO.Core.LiveBroker.ILiveBrokerOwnedPositionReduction<OpenAPI.Net.ProtoOAExecutionEvent,OpenAPI.Net.ProtoOATradeSide>,
WELVORO.Core.LiveBroker.ILiveBrokerOwnedExitOrderProbe,
WELVORO.Core.LiveBroker.ILiveBrokerProtectionResizePolicy
{
    private async Task<bool> IsFractionalTradingEnabledAsync(System.Threading.CancellationToken cancellationToken)
    {
        // fractionalTradingState is negative until the feature check succeeds, then 1 if enabled and
        // 0 if not, so the request runs only until one answer is cached.
        int state=System.Threading.Volatile.Read(in fractionalTradingState);
        if (state>=0) return state==1;
        // The gate is held across the whole request and released in the finally block, even when
        // the request or parsing throws.
        await requestGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Read again after taking the gate, because another caller may have stored the answer
            // while this one waited.
            state=System.Threading.Volatile.Read(in fractionalTradingState);
            if (state>=0) return state==1;
            using JsonDocument document=await GetJsonAsync(Messages.kH(), null, cancellationToken).ConfigureAwait(false);
            JsonElement root=document.RootElement;
            if (root.ValueKind!=JsonValueKind.Object)
                throw new AlpacaApiException(Messages.kh());
            bool enabled=GetRequiredBool(root,Messages.kI(),Messages.ki());
            // The state is stored only after the bool parses; if the request or the parse throws,
            // the state stays negative and the next call tries again.
            System.Threading.Volatile.Write(ref fractionalTradingState, enabled?1:0);
            return enabled;
        }
        finally
        {
            requestGate.Release();
        }
    }

    public async Task<WELVORO.Core.LiveBroker.LiveBrokerLatestQuote?> GetLatestQuoteAsync(long symbolId, System.Threading.CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);
        if (!SupportsLatestQuote)
            throw new NotSupportedException(Messages.kJ());
        SymbolEntry symbol=GetPositionSymbol(symbolId);
        Quote2? latest=await dataService.GetLatestSnapshotAsync(symbol.Symbol.Ticker, cancellationToken).ConfigureAwait(false);
        if(latest is not Quote2 quote)return null;
        WELVORO.Core.LiveBroker.LiveBrokerLatestQuote result=new(){SymbolId=symbolId,Bid=quote.BidPrice,Ask=quote.AskPrice};
        // SpecifyKind marks the stored time as UTC without shifting it, so 1970-01-01T00:00:01
        // becomes 1000 milliseconds.
        DateTimeOffset timestamp=new(DateTime.SpecifyKind(quote.TimestampUtc,DateTimeKind.Utc));
        result.TimestampUnixMilliseconds=timestamp.ToUnixTimeMilliseconds();
        return result;
    }

    private async Task<OrderSnapshot?> FetchOrderRecordAsync(long orderId, System.Threading.CancellationToken cancellationToken)
    {
        RawGetRequest request=new RawGetRequest();
        request.RawPath=GetAlpacaOrderId(orderId, false);
        // A blank path ends the lookup with null before any network call.
        if (string.IsNullOrWhiteSpace(request.RawPath))
            return null;
        ApiResponse response=await SendWithRetryAsync(request.BuildRequest, cancellationToken).ConfigureAwait(false);
        // A 404 is reported as an absent order rather than an error.
        if (response.StatusCode==HttpStatusCode.NotFound)
            return null;
        if (!response.IsSuccess)
            throw BuildApiException(response.Payload, response.StatusCode);
        using JsonDocument document=JsonDocument.Parse(string.IsNullOrWhiteSpace(response.Payload)?Messages.Cb():response.Payload);
        // A successful reply that ParseOrder cannot turn into an order is treated as an error, not
        // as absence.
        return ParseOrder(document.RootElement,null,null,true)??throw new AlpacaApiException(Messages.kk());
    }
}
