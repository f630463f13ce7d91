/*
 * Holds one book's depth state: three fixed pairs of bid and ask sorted lists, plus settable
 * flags, a sequence number and a last timestamp. The list references are readonly and have no
 * setters, so callers change a list's contents but never swap the list.
 */
#nullable enable

namespace App.Collections
{
    internal sealed class DepthState
    {
        /// <summary>
        /// Every bid-side list is built with true and every ask-side list with false, so each pair
        /// shares that setting.
        /// </summary>
        private readonly SortedKeyList bids = new SortedKeyList(true);
        private readonly SortedKeyList asks = new SortedKeyList(false);
        private readonly SortedKeyList scratchBids = new SortedKeyList(true);
        private readonly SortedKeyList scratchAsks = new SortedKeyList(false);
        private readonly SortedKeyList yieldedBids = new SortedKeyList(true);
        private readonly SortedKeyList yieldedAsks = new SortedKeyList(false);
        /// <summary>
        /// Starts at long.MinValue, so any real timestamp compares greater than the initial value.
        /// </summary>
        private long lastTimestamp = long.MinValue;

        public SortedKeyList Bids => this.bids;
        public SortedKeyList Asks => this.asks;
        public SortedKeyList ScratchBids => this.scratchBids;
        public SortedKeyList ScratchAsks => this.scratchAsks;
        public SortedKeyList YieldedBids => this.yieldedBids;
        public SortedKeyList YieldedAsks => this.yieldedAsks;
        public bool Known { get; set; }
        public bool HasOrderCounts { get; set; }
        public long Sequence { get; set; }
        public long LastTimestamp { get => this.lastTimestamp; set => this.lastTimestamp = value; }
        public bool HasYielded { get; set; }
        public bool YieldedHasOrderCounts { get; set; }
    }
}
