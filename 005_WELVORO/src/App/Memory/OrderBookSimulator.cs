/*
 * Maintains a synthetic market-by-order book in which each side and tick holds a queue of
 * simulated orders whose total is kept equal to the depth reported by a SimulationReplay.
 * RefreshLevels first takes event quantities off the oldest orders. It then grows or shrinks each
 * requested level to match the replay and drops any level it did not visit in that pass. Growth is
 * split into randomly sized orders drawn from a seeded xorshift generator. BuildSnapshot reads the
 * levels outward from the given best ticks and merges the caller's own orders into each queue by
 * their queue position.
 */
using WELVORO.Core.MarketData;
using WELVORO.Simulation;

namespace App.Memory;

internal sealed class OrderBookSimulator
{
    /// <summary>
    /// Growth of at least this many units on an existing level is added as one order instead of
    /// being split.
    /// </summary>
    private const long BlockOrderThreshold = 150L;

    /// <summary>
    /// Holds one level per side and tick, where true marks the bid side.
    /// </summary>
    private readonly Dictionary<(bool IsBuy, int Tick), PriceLevel> _levels = new();
    /// <summary>
    /// Holds the keys visited in the current RefreshLevels; every other key is removed at its end.
    /// </summary>
    private readonly HashSet<(bool IsBuy, int Tick)> _processedTicks = new();
    private readonly List<(bool IsBuy, int Tick)> _removedTicks = new();
    /// <summary>
    /// Is pre-incremented for each added entry, so ids start at 1 and increase across all levels;
    /// BuildLevel uses the value as the entry id text.
    /// </summary>
    private long _arrivalSequence;
    private ulong _state;

    public OrderBookSimulator(ulong seed)
    {
        // A zero state would make xorshift return zero forever, so a fixed nonzero value replaces
        // seed 0.
        _state = seed == 0 ? 0x2545_F491_4F6C_DD1DUL : seed;
    }

    /// <summary>
    /// Clears only the levels; the arrival counter and random state carry on, so entry ids keep
    /// increasing after a reset.
    /// </summary>
    public void Reset()
    {
        _levels.Clear();
    }

    public void RefreshLevels(
        SimulationReplay replay,
        EventBuffer events,
        int requestedLevels)
    {
        for (var index = 0; index < events.Count; index++)
        {
            // An event with a negative flag targets the bid side at its start tick, and its end
            // value is the quantity taken from the oldest orders; events on ticks with no level
            // are ignored. This runs before reconciliation, so the depth match below sees the
            // reduced totals.
            if (_levels.TryGetValue((events.flags[index] < 0, events.starts[index]), out var level))
            {
                level.RemoveQuantity(events.ends[index]);
            }
        }

        _processedTicks.Clear();
        var bestBidTick = replay.BestBidTick;
        var bestAskTick = replay.BestAskTick;

        for (var index = 0; index < requestedLevels; index++)
        {
            // Index 0 is the best price, with bids stepping down and asks stepping up one tick per
            // index. Depth is clamped to at least 1, so every visited level keeps at least one
            // order even when the replay reports zero.
            ProcessSide(
                isBuy: true,
                tick: bestBidTick - index,
                observedDepth: Math.Max(1, replay.GetLevelSize(true, index)));

            ProcessSide(
                isBuy: false,
                tick: bestAskTick + index,
                observedDepth: Math.Max(1, replay.GetLevelSize(false, index)));
        }

        _removedTicks.Clear();

        // Unvisited keys are gathered first and removed afterwards, because removing from a
        // Dictionary while enumerating its keys throws.
        foreach (var key in _levels.Keys)
        {
            if (!_processedTicks.Contains(key))
            {
                _removedTicks.Add(key);
            }
        }

        foreach (var key in _removedTicks)
        {
            _levels.Remove(key);
        }
    }

    /// <summary>
    /// Looks up bestBidTick - i and bestAskTick + i for each i below levelCount and skips missing
    /// ticks instead of filling them, so either list can be shorter than levelCount.
    /// </summary>
    public MarketByOrderSnapshot BuildSnapshot(
        long symbolId,
        long timestampUnixMilliseconds,
        long sequence,
        decimal tickSize,
        int bestBidTick,
        int bestAskTick,
        int levelCount,
        int maxEntriesPerLevel,
        IReadOnlyList<SimulationOrderQueuePosition> ownQueuePositions)
    {
        var bids = new List<MarketByOrderLevel>(levelCount);

        for (var index = 0; index < levelCount; index++)
        {
            if (_levels.TryGetValue((true, bestBidTick - index), out var level))
            {
                bids.Add(level.BuildLevel(tickSize, maxEntriesPerLevel, ownQueuePositions, isBuy: true));
            }
        }

        var asks = new List<MarketByOrderLevel>(levelCount);

        for (var index = 0; index < levelCount; index++)
        {
            if (_levels.TryGetValue((false, bestAskTick + index), out var level))
            {
                asks.Add(level.BuildLevel(tickSize, maxEntriesPerLevel, ownQueuePositions, isBuy: false));
            }
        }

        return new MarketByOrderSnapshot
        {
            SymbolId = symbolId,
            TimestampUnixMilliseconds = timestampUnixMilliseconds,
            Bids = bids,
            Asks = asks,
            Sequence = sequence
        };
    }

    private void ProcessSide(
        bool isBuy,
        int tick,
        long observedDepth)
    {
        var key = (isBuy, tick);
        _processedTicks.Add(key);
        var isNewLevel = false;

        if (!_levels.TryGetValue(key, out var level))
        {
            level = new PriceLevel(tick);
            _levels[key] = level;
            isNewLevel = true;
        }

        // Example: observed 12 against a total of 9 adds 3 units, and observed 6 removes 3 units
        // from the newest orders. A level created just now starts at 0 and never receives a single
        // block order.
        var difference = observedDepth - level.Total;

        if (difference > 0)
        {
            AddOrders(level, difference, !isNewLevel);
        }
        else if (difference < 0)
        {
            level.ConsumeFront(-difference);
        }
    }

    private void AddOrders(PriceLevel level, long requestedSize, bool allowBlockOrder)
    {
        if (allowBlockOrder && requestedSize >= BlockOrderThreshold)
        {
            level.AddEntry(++_arrivalSequence, requestedSize);
            return;
        }

        var meanSize = SimulationOrderFlowEngine.DeriveVolatility(level.Tick);

        while (requestedSize > 0)
        {
            // Here -ln(u) for a uniform u in (0,1) is exponential, so sizes average meanSize, and
            // the floor of 1 makes the loop progress. The last draw is clipped so the sizes sum
            // exactly to requestedSize; for example, 10 requested with draws of 4 and 7 gives
            // entries of 4 and 6.
            var arrivalSize = Math.Max(1L, (long)Math.Round(-Math.Log(Random01()) * meanSize));

            if (arrivalSize > requestedSize)
            {
                arrivalSize = requestedSize;
            }

            level.AddEntry(++_arrivalSequence, arrivalSize);
            requestedSize -= arrivalSize;
        }
    }

    private double Random01()
    {
        // xorshift64*
        var value = _state;
        value ^= value >> 12;
        value ^= value << 25;
        value ^= value >> 27;
        _state = value;

        var unsigned = value * 0x2545_F491_4F6C_DD1DUL;
        // Keeps the top 53 bits and adds half a step, so the result lies strictly between 0 and 1
        // and the logarithm in AddOrders stays finite.
        return ((unsigned >> 11) + 0.5) * (1.0 / (1UL << 53));
    }

    private sealed class PriceLevel
    {
        /// <summary>
        /// Entries before _headIndex are already consumed and wait for Compact to drop them; Total
        /// is the sum of the sizes from _headIndex to the end.
        /// </summary>
        private readonly List<(long ArrivalSequence, long Size)> _orders = new();
        private int _headIndex;

        public PriceLevel(int tick)
        {
            Tick = tick;
        }

        public int Tick { get; }
        public long Total { get; private set; }

        public void AddEntry(long arrivalSequence, long size)
        {
            _orders.Add((arrivalSequence, size));
            Total += size;
        }

        /// <summary>
        /// Takes quantity from the oldest entries first and shrinks the head entry in place when it
        /// is larger than what remains. Example: sizes 5 and 3 with 6 removed consume the 5 and
        /// leave 2. Any quantity beyond Total is dropped.
        /// </summary>
        public void RemoveQuantity(long size)
        {
            while (size > 0 && _headIndex < _orders.Count)
            {
                var order = _orders[_headIndex];

                if (order.Size > size)
                {
                    _orders[_headIndex] = (order.ArrivalSequence, order.Size - size);
                    Total -= size;
                    break;
                }

                Total -= order.Size;
                size -= order.Size;
                _headIndex++;
            }

            Compact();
        }

        /// <summary>
        /// Trims from the tail, the most recent entries, so older orders keep their place, and the
        /// head check stops it before reaching consumed entries. Example: sizes 5 and 3 with 4
        /// removed drop the 3 and leave 4.
        /// </summary>
        public void ConsumeFront(long size)
        {
            while (size > 0 && _headIndex < _orders.Count)
            {
                var index = _orders.Count - 1;
                var order = _orders[index];

                if (order.Size > size)
                {
                    _orders[index] = (order.ArrivalSequence, order.Size - size);
                    Total -= size;
                    break;
                }

                Total -= order.Size;
                _orders.RemoveAt(index);
                size -= order.Size;
            }

            Compact();
        }

        public MarketByOrderLevel BuildLevel(
            decimal tickSize,
            int maxEntries,
            IReadOnlyList<SimulationOrderQueuePosition> ownQueuePositions,
            bool isBuy)
        {
            var price = MarketDepthPrice.Normalize((decimal)Tick * tickSize);
            List<SimulationOrderQueuePosition>? relevantOwnOrders = null;

            // An own order matches when its side and normalized price equal this level's; the list
            // is created only on the first match.
            foreach (var ownOrder in ownQueuePositions)
            {
                if (ownOrder.IsBuy != isBuy ||
                    MarketDepthPrice.Normalize(ownOrder.Price) != price)
                {
                    continue;
                }

                (relevantOwnOrders ??= new List<SimulationOrderQueuePosition>()).Add(ownOrder);
            }

            // Ascending QueueAhead lets the merge below walk the own orders in a single pass.
            relevantOwnOrders?.Sort((left, right) => left.QueueAhead.CompareTo(right.QueueAhead));

            var entries = new List<MarketByOrderEntry>(
                Math.Min(maxEntries, _orders.Count - _headIndex + (relevantOwnOrders?.Count ?? 0)));
            long marketQueueAhead = 0;
            var ownHeadIndex = 0;
            var orderCount = _orders.Count - _headIndex;
            var total = Total;

            for (var marketHeadIndex = _headIndex;
                marketHeadIndex < _orders.Count && entries.Count < maxEntries;
                marketHeadIndex++)
            {
                var order = _orders[marketHeadIndex];

                // Before each market order, own orders whose QueueAhead is at most the market size
                // already ahead are placed in front. Example: market sizes 5 and 3 with an own
                // order at QueueAhead 5 give market 5, then own, then market 3.
                while (relevantOwnOrders is not null &&
                    ownHeadIndex < relevantOwnOrders.Count &&
                    relevantOwnOrders[ownHeadIndex].QueueAhead <= marketQueueAhead &&
                    entries.Count < maxEntries)
                {
                    entries.Add(BuildOwnEntry(relevantOwnOrders[ownHeadIndex++], entries.Count));
                }

                if (entries.Count < maxEntries)
                {
                    entries.Add(new MarketByOrderEntry(order.ArrivalSequence.ToString(System.Globalization.CultureInfo.InvariantCulture), order.Size, entries.Count));
                }

                marketQueueAhead += order.Size;
            }

            // Own orders not yet placed, such as those whose QueueAhead exceeds the whole market
            // queue, are appended while room remains.
            while (relevantOwnOrders is not null &&
                ownHeadIndex < relevantOwnOrders.Count &&
                entries.Count < maxEntries)
            {
                entries.Add(BuildOwnEntry(relevantOwnOrders[ownHeadIndex++], entries.Count));
            }

            // The count and total cover every live market order plus every matching own order,
            // including those left out by maxEntries.
            if (relevantOwnOrders is not null)
            {
                foreach (var ownOrder in relevantOwnOrders)
                {
                    orderCount++;
                    total += ownOrder.Size;
                }
            }

            return new MarketByOrderLevel(price, total, orderCount, entries);
        }

        /// <summary>
        /// The id is a string-table prefix followed by the order id, and the position is the
        /// entry's index in the list.
        /// </summary>
        private static MarketByOrderEntry BuildOwnEntry(SimulationOrderQueuePosition ownOrder, int entryPosition)
        {
            return new MarketByOrderEntry(
                Localization.StringTable.StringAt311() + ownOrder.OrderId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ownOrder.Size,
                entryPosition)
            {
                IsOwn = true
            };
        }

        private void Compact()
        {
            if (_headIndex == 0)
            {
                return;
            }

            if (_headIndex >= _orders.Count)
            {
                _orders.Clear();
                _headIndex = 0;
                return;
            }

            // Drops the consumed prefix only when more than 32 entries are consumed and they
            // outnumber the live ones, so the shift in RemoveRange is paid rarely. Example: a head
            // of 40 with 70 entries compacts, while a head of 40 with 100 entries waits.
            if (_headIndex > 32 && _headIndex * 2 > _orders.Count)
            {
                _orders.RemoveRange(0, _headIndex);
                _headIndex = 0;
            }
        }
    }
}
