/*
 * Maintains a local order book for one symbol from a full snapshot plus incremental updates
 * carrying FirstId/LastId ranges, and publishes a trimmed top-of-book DepthSnapshot after each
 * applied update. Updates that arrive while unsynchronized are queued; LoadSnapshot replaces the
 * book and then drains that queue, applying only updates that continue the id sequence. Any gap
 * drops the builder out of sync until a newer snapshot is loaded. Reset, LoadSnapshot and
 * ApplyUpdate all run under one lock.
 */
using WELVORO.Binance;
using WELVORO.Core.MarketData;
using Resources;

namespace App.Serialization;

internal sealed class DepthBuilder(long symbolId, int levels)
{
    private long _symbolId = symbolId;
    private readonly object _gate = new();
    private readonly SortedDictionary<decimal, decimal> _bids = new();
    private readonly SortedDictionary<decimal, decimal> _asks = new();
    /// <summary>
    /// Buffered updates in arrival order, kept while unsynchronized so a later snapshot can be
    /// caught up.
    /// </summary>
    private readonly Queue<OrderBookUpdate> _pending = new();

    private long _lastUpdateId;
    private long _sequence;
    private bool _synchronized;
    private bool _hasAppliedUpdates;
    private int _levels = levels;

    public int Levels
    {
        get => _levels;
        set => _levels = value;
    }

    public DepthSnapshot? Snapshot { get; private set; }

    public void Reset()
    {
        lock (_gate)
        {
            _pending.Clear();
            _bids.Clear();
            _asks.Clear();
            _synchronized = false;
            _hasAppliedUpdates = false;
            Snapshot = null;
        }
    }

    public bool LoadSnapshot(long lastUpdateId, IEnumerable<(decimal Price, decimal Size)> bids, IEnumerable<(decimal Price, decimal Size)> asks)
    {
        lock (_gate)
        {
            // A snapshot older than the first buffered update cannot be bridged: with a pending
            // FirstId of 101, lastUpdateId 99 fails because it is below 100, while 100 is
            // accepted.
            if (_pending.Count > 0 && lastUpdateId < _pending.Peek().FirstId - 1)
            {
                return false;
            }

            // Levels are parsed into fresh dictionaries first, so invalid data that makes
            // LoadLevels throw leaves the current book unchanged.
            var loadedBids = new SortedDictionary<decimal, decimal>();
            var loadedAsks = new SortedDictionary<decimal, decimal>();
            LoadLevels(loadedBids, bids);
            LoadLevels(loadedAsks, asks);

            _bids.Clear();
            _asks.Clear();
            foreach (var (price, size) in loadedBids)
            {
                _bids[price] = size;
            }

            foreach (var (price, size) in loadedAsks)
            {
                _asks[price] = size;
            }

            _lastUpdateId = lastUpdateId;
            _synchronized = true;
            _hasAppliedUpdates = false;

            while (_pending.TryDequeue(out var update))
            {
                // Updates wholly covered by the snapshot are dropped.
                if (update.LastId <= _lastUpdateId)
                {
                    continue;
                }

                // An update that straddles the snapshot id is applied. For example, FirstId 95 and
                // LastId 105 after snapshot 100 is applied.
                if (update.FirstId <= _lastUpdateId + 1 && update.LastId > _lastUpdateId)
                {
                    Apply(update);
                    continue;
                }

                _synchronized = false;
                _hasAppliedUpdates = false;
                Snapshot = null;
                // The gapped update is put back at the front so the next snapshot is checked against it.
                var remaining = _pending.Count;
                _pending.Enqueue(update);
                // With A dequeued and B, C left, the enqueue gives B, C, A, and two rotations
                // restore A, B, C.
                for (var i = 0; i < remaining; i++)
                {
                    _pending.Enqueue(_pending.Dequeue());
                }

                return false;
            }

            // Snapshot is not rebuilt here; it only changes when an update is applied.
            return true;
        }
    }

    public bool ApplyUpdate(OrderBookUpdate update)
    {
        lock (_gate)
        {
            if (!_synchronized)
            {
                // At 10,000 buffered entries the queue is emptied and restarted from this update,
                // which bounds memory.
                if (_pending.Count < 10_000)
                {
                    _pending.Enqueue(update);
                }
                else
                {
                    _pending.Clear();
                    _pending.Enqueue(update);
                }

                return false;
            }

            // Stale or repeated updates are ignored but still count as success.
            if (update.LastId <= _lastUpdateId)
            {
                return true;
            }

            // After id 100, a FirstId of 102 means 101 is missing. This update is buffered for the
            // next snapshot.
            if (update.FirstId > _lastUpdateId + 1)
            {
                _synchronized = false;
                _hasAppliedUpdates = false;
                Snapshot = null;
                _pending.Clear();
                _pending.Enqueue(update);
                return false;
            }

            Apply(update);
            return true;
        }
    }

    private void Apply(OrderBookUpdate update)
    {
        LoadLevels(_bids, update.Bids);
        LoadLevels(_asks, update.Asks);
        _lastUpdateId = update.LastId;
        _hasAppliedUpdates = true;

        // Bids are read from the highest price down and asks from the lowest up, each cut to
        // Levels entries.
        var topBids = _bids.Reverse().Take(Levels).ToArray();
        var topAsks = _asks.Take(Levels).ToArray();
        // One scale is chosen for all visible sizes so that both sides encode consistently.
        var sizeScale = BinanceVolumeEncoding.SelectScale(topBids.Concat(topAsks).Select(level => level.Value));

        Snapshot = new DepthSnapshot
        {
            SymbolId = _symbolId,
            TimestampUnixMilliseconds = update.Timestamp,
            Sequence = ++_sequence,
            SizeScale = sizeScale,
            Bids = topBids.Select(level => new DepthLevel(level.Key, BinanceVolumeEncoding.Encode(level.Value, sizeScale), null)).ToArray(),
            Asks = topAsks.Select(level => new DepthLevel(level.Key, BinanceVolumeEncoding.Encode(level.Value, sizeScale), null)).ToArray(),
        };
    }

    private static void LoadLevels(SortedDictionary<decimal, decimal> book, IEnumerable<(decimal Price, decimal Size)> values)
    {
        foreach (var (price, size) in values)
        {
            // A non-positive price or negative size aborts with an exception, while a zero size
            // removes that price level.
            if (price <= 0m || size < 0m)
            {
                throw new InvalidDataException(StringTable.ResourceText198());
            }

            if (size <= 0m)
            {
                book.Remove(price);
                continue;
            }

            book[price] = size;
        }
    }
}
