/*
 * Wraps a crypto-mode Alpaca client and exposes its depth and trade-print streams, with
 * subscriptions counted per symbol. Each depth subscription records the level count its caller
 * asked for. The client is always subscribed at 100 levels, and the lease trims each snapshot to
 * the largest level count still outstanding. Client events pass on only for subscribed symbols,
 * and depth snapshots must also carry a newer sequence than the last one forwarded. An async
 * semaphore lets only one subscribe or unsubscribe run at a time, and a lock guards the
 * dictionaries that the event handlers also read.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using Microsoft.Extensions.Logging;

namespace WELVORO.Alpaca;

public sealed class AlpacaCryptoMarketDataLease : ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, IDisposable
{
    private readonly AlpacaClient _client;
    private readonly ILogger? _logger;
    /// <summary>
    /// Held across awaits on the client, which a lock cannot be, so only one subscribe, unsubscribe
    /// or Dispose runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _sync = new(1, 1);
    private readonly object _subscriptionSync = new();
    /// <summary>
    /// One list entry per outstanding depth subscription holding its maxLevels, so the list count
    /// is the reference count; callers asking for 10 and 25 give [10, 25] and snapshots trimmed to
    /// 25.
    /// </summary>
    private readonly Dictionary<long, List<int>> _depthSubscriptions = new();
    private readonly Dictionary<long, int> _tradeSubscriptions = new();
    /// <summary>
    /// Last sequence forwarded per symbol; a missing key reads as 0, so a snapshot must have a
    /// positive sequence to be forwarded.
    /// </summary>
    private readonly Dictionary<long, long> _depthSequences = new();
    /// <summary>
    /// 0 while live, 1 once Dispose has run.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// A client that is not in crypto mode is rejected; the three handlers attached here are
    /// detached in Dispose.
    /// </summary>
    public AlpacaCryptoMarketDataLease(AlpacaClient client,ILogger? logger = null){ _client=client; if(!client.UseCrypto) throw new ArgumentException("AlpacaCryptoMarketDataLease requires a crypto Alpaca client.",nameof(client)); _logger=logger; _client.DepthUpdated+=OnDepthUpdated; _client.TradePrintsReceived+=OnTradePrintsReceived; _client.MarketDataStreamFaulted+=OnMarketDataStreamFaulted; }
    public event EventHandler<DepthSnapshot>?DepthUpdated;
    public event EventHandler<TradePrintBatch>? TradePrintsReceived;
    public bool HasSubscriptions { get { lock(_subscriptionSync) return _depthSubscriptions.Count>0 || _tradeSubscriptions.Count>0; } }
    public async Task SubscribeDepthAsync(long symbolId,int maxLevels,CancellationToken cancellationToken=default)
    {
        ObjectDisposedException.ThrowIf(_disposed!=0,this);
        if(maxLevels<1||maxLevels>100) throw new ArgumentOutOfRangeException(nameof(maxLevels));
        await _sync.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again because Dispose may have completed while this call waited on the
            // semaphore.
            ObjectDisposedException.ThrowIf(_disposed!=0,this);
            lock(_subscriptionSync)
            {
                if(!_depthSubscriptions.TryGetValue(symbolId,out List<int>? demands))
                {
                    _depthSubscriptions[symbolId]=demands=new List<int>();
                }
                // The demand is recorded before the client call so that events arriving during the
                // await already pass the subscription filter.
                demands.Add(maxLevels);
            }
            try
            {
                await _client.SubscribeDepthAsync(symbolId,depth:100,cancellationToken:cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                lock(_subscriptionSync)
                {
                    List<int> demands=_depthSubscriptions[symbolId];
                    // The entry added above is still last, because the semaphore kept other
                    // subscribe and unsubscribe calls out in between.
                    demands.RemoveAt(demands.Count-1);
                    if(demands.Count==0) _depthSubscriptions.Remove(symbolId);
                }
                throw;
            }
            // Pushes any cached snapshot at once; the sequence check in OnDepthUpdated drops it if
            // it is not newer than what was already forwarded.
            DepthSnapshot? snapshot=_client.GetDepthSnapshot(symbolId);
            if(snapshot!=null) OnDepthUpdated(this,snapshot);
        }
        finally{_sync.Release();}
    }
    public async Task UnsubscribeDepthAsync(long symbolId,CancellationToken cancellationToken=default)
    {
        ObjectDisposedException.ThrowIf(_disposed!=0,this);
        await _sync.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock(_subscriptionSync)
            {
                // An unknown symbol returns here, so the client is never asked to unsubscribe it.
                if(!_depthSubscriptions.ContainsKey(symbolId)) return;
            }
            await _client.UnsubscribeDepthAsync(symbolId,cancellationToken).ConfigureAwait(false);
            lock(_subscriptionSync)
            {
                List<int> demands=_depthSubscriptions[symbolId];
                // Removes the most recently added demand, not the caller's own: [10, 25] becomes
                // [10], and snapshots are then trimmed to 10.
                demands.RemoveAt(demands.Count-1);
                if(demands.Count==0)
                {
                    _depthSubscriptions.Remove(symbolId);
                    // The sequence goes with the last demand, so a later resubscribe starts from
                    // zero.
                    _depthSequences.Remove(symbolId);
                }
            }
        }
        finally{_sync.Release();}
    }
    public DepthSnapshot? GetDepthSnapshot(long symbolId)
    {
        ObjectDisposedException.ThrowIf(_disposed!=0,this);
        lock(_subscriptionSync)
        {
            if(!_depthSubscriptions.TryGetValue(symbolId,out List<int>? demands)) return null;
            DepthSnapshot? source=_client.GetDepthSnapshot(symbolId);
            if(source==null) return null;
            return Limit(source,demands.Max());
        }
    }
    public async Task SubscribeTradePrintsAsync(long symbolId,CancellationToken cancellationToken=default)
    {
        ObjectDisposedException.ThrowIf(_disposed!=0,this);
        await _sync.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed!=0,this);
            // A missing key counts as 0, so the first subscription stores 1.
            lock(_subscriptionSync) _tradeSubscriptions[symbolId]=_tradeSubscriptions.GetValueOrDefault(symbolId)+1;
            try
            {
                await _client.SubscribeTradePrintsAsync(symbolId,cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                lock(_subscriptionSync) Decrement(symbolId);
                throw;
            }
        }
        finally{_sync.Release();}
    }
    public async Task UnsubscribeTradePrintsAsync(long symbolId,CancellationToken cancellationToken=default)
    {
        ObjectDisposedException.ThrowIf(_disposed!=0,this);
        await _sync.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock(_subscriptionSync)
            {
                if(!_tradeSubscriptions.ContainsKey(symbolId)) return;
            }
            await _client.UnsubscribeTradePrintsAsync(symbolId,cancellationToken).ConfigureAwait(false);
            lock(_subscriptionSync) Decrement(symbolId);
        }
        finally{_sync.Release();}
    }
    /// <summary>
    /// A count that reaches 0 or below removes the key, so ContainsKey means at least one
    /// subscriber.
    /// </summary>
    private void Decrement(long symbolId){ int value=_tradeSubscriptions.GetValueOrDefault(symbolId)-1; if(value>0) _tradeSubscriptions[symbolId]=value; else _tradeSubscriptions.Remove(symbolId); }
    private void OnDepthUpdated(object? sender,DepthSnapshot source)
    {
        DepthSnapshot output;
        lock(_subscriptionSync)
        {
            // Drops the snapshot after disposal, for unsubscribed symbols, or when its sequence is
            // not above the last forwarded one.
            if(_disposed!=0||!_depthSubscriptions.TryGetValue(source.SymbolId,out List<int>? demands)||_depthSequences.GetValueOrDefault(source.SymbolId)>=source.Sequence) return;
            _depthSequences[source.SymbolId]=source.Sequence;
            output=Limit(source,demands.Max());
        }
        // Raised outside the lock so subscriber code does not run while other threads wait on it.
        DepthUpdated?.Invoke(this,output);
    }
    /// <summary>
    /// The with expression copies the record and replaces only the two sides, each cut to at most
    /// the given number of levels.
    /// </summary>
    private static DepthSnapshot Limit(DepthSnapshot source,int levels)=>source with{Bids=source.Bids.Take(levels).ToArray(),Asks=source.Asks.Take(levels).ToArray()};
    private void OnTradePrintsReceived(object? sender,TradePrintBatch batch)
    {
        lock(_subscriptionSync)
        {
            if(_disposed!=0||!_tradeSubscriptions.ContainsKey(batch.SymbolId)) return;
        }
        TradePrintsReceived?.Invoke(this,batch);
    }
    private void OnMarketDataStreamFaulted(object? sender,LiveBrokerMarketDataFault fault)
    {
        // Forgets all sequences after a fault, so snapshots whose sequence restarts lower after a
        // reconnect are not dropped.
        lock(_subscriptionSync) _depthSequences.Clear();
    }
    /// <summary>
    /// The exchange makes only the first call do any work; Wait blocks until any subscribe or
    /// unsubscribe already in progress has finished.
    /// </summary>
    public void Dispose(){ if(Interlocked.Exchange(ref _disposed,1)!=0) return; _client.DepthUpdated-=OnDepthUpdated; _client.TradePrintsReceived-=OnTradePrintsReceived; _client.MarketDataStreamFaulted-=OnMarketDataStreamFaulted; _sync.Wait(); long[] depthSymbols; long[] tradeSymbols;
        // Each symbol is repeated once per outstanding count, so a depth symbol with demands [10,
        // 25] appears twice.
        try{lock(_subscriptionSync){ depthSymbols=_depthSubscriptions.SelectMany(static pair=>Enumerable.Repeat(pair.Key,pair.Value.Count)).ToArray(); tradeSymbols=_tradeSubscriptions.SelectMany(static pair=>Enumerable.Repeat(pair.Key,pair.Value)).ToArray(); _depthSubscriptions.Clear(); _tradeSubscriptions.Clear(); _depthSequences.Clear();}
            // A failed release is logged and swallowed, and the semaphore is released regardless.
            try{ _client.ReleaseCryptoMarketDataLeaseAsync(depthSymbols,tradeSymbols).GetAwaiter().GetResult(); }catch(Exception ex){_logger?.LogWarning(ex,"Alpaca crypto market data lease release failed during disposal.");}
        }finally{_sync.Release();}}
}
