/*
 * Keeps the resting size at each price level, keyed in ticks, for the bid side and the offer side
 * in sorted C5 tree dictionaries. Set methods overwrite a level, Add methods accumulate into it,
 * Subtract methods reduce it and drop it once it is empty, and the range methods trim whole price
 * bands. Each mutation that alters a side raises that side's changed flag. The flags are only
 * lowered through the BidsChanged/AsksChanged setters, and they are NonSerialized, so they come
 * back false after deserialization. CopyTo and MergeTo push the levels into another
 * AMPassiveOrders through its own Set/Add methods.
 */
using System;
using C5;
using welvoro.model.api.com.financial.orders;

namespace welvoro.core.com.financial.orders
{
    /// <summary>
    /// Simple class to encapsulate passive orders - just a bid and offer dict of size to price.
    /// </summary>
    [Serializable]
    public class PassiveOrders : AMPassiveOrders
    {
        private static readonly string lineBreak = Environment.NewLine + "\t";

        [NonSerialized] 
        private bool _bidsChanged;
        [NonSerialized] 
        private bool _offersChanged;

        /// <summary>
        /// Owner label exposed as AgentName. Unlike the change flags, it is serialized.
        /// </summary>
        private string _ownerString;

        /// <summary>
        /// Maps price in ticks to size. The keys are kept sorted, which lets the inside bid and ask
        /// be read as the max and min key.
        /// </summary>
        private TreeDictionary<long, long> _bids = new TreeDictionary<long, long>();
        private TreeDictionary<long, long> _offers = new TreeDictionary<long, long>();

        public PassiveOrders()
        {
            _bids = new TreeDictionary<long, long>();
            _offers = new TreeDictionary<long, long>();
        }

        public PassiveOrders(string ownerString)
        {
            _ownerString = ownerString;
        }

        public string AgentName
        {
            get { return _ownerString; }
            set { _ownerString = value; }
        }


        
        public bool BidsChanged
        {
            get { return _bidsChanged; }
            set { _bidsChanged = value; }
        }

        public bool AsksChanged
        {
            get { return _offersChanged; }
            set { _offersChanged = value; }
        }

        /// <summary>
        /// Returns the live dictionary. Edits made through it bypass SetBid and friends, so
        /// BidsChanged is not raised.
        /// </summary>
        public TreeDictionary<long, long> Bids
        {
            get
            {
                return _bids;
            }
        }

        public TreeDictionary<long, long> Asks
        {
            get
            {
                return _offers;
            }
        }

        /// <summary>
        /// Clears the target first, so it ends up holding exactly these levels rather than a mix
        /// with its old ones.
        /// </summary>
        public void CopyTo(AMPassiveOrders target)
        {
            target.Clear();
            foreach (var kvp in _bids)
            {
                target.SetBid(kvp.Key, kvp.Value);
            }
            foreach (var kvp in _offers)
            {
                target.SetAsk(kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Adds into whatever the target already holds, without clearing it. A target bid of 100 at
        /// 5 merged with 100 at 3 here becomes 100 at 8.
        /// </summary>
        public void MergeTo(AMPassiveOrders target)
        {
            foreach (var kvp in _bids)
            {
                target.AddToBid(kvp.Key, kvp.Value);
            }
            foreach (var kvp in _offers)
            {
                target.AddToAsk(kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// A positive size replaces or creates the level. Zero or a negative size removes the
        /// level, and marks bids changed even if the level was absent.
        /// </summary>
        public void SetBid(long ticks, long size)
        {
            if (size <= 0)
            {
                _bids.Remove(ticks);
                _bidsChanged = true;
                return;
            }
            long oldSize;
            
            bool update = _bids.UpdateOrAdd(ticks, size, out oldSize);
            if (update || oldSize != size)
            {
                _bidsChanged = true;
            }
        }

        public void SetAsk(long ticks, long size)
        {
            if (size <= 0)
            {
                _offers.Remove(ticks);
                _offersChanged = true;
                return;
            }
            long oldSize;
            
            bool update = _offers.UpdateOrAdd(ticks, size, out oldSize);
            if (update || oldSize != size)
            {
                _offersChanged = true;
            }
        }

        /// <summary>
        /// UpdateOrAdd first writes the incoming size. If the level already existed, it returns
        /// true with the previous size, and the sum is then written back. For example, 30 at level
        /// 50 plus AddToBid(50, 20) ends at 50. A negative size lowers the level, but a level is
        /// never removed here.
        /// </summary>
        public void AddToBid(long ticks, long size)
        {
            if (size == 0)
                return;

            _bidsChanged = true;
            long oldSize;
            bool update = _bids.UpdateOrAdd(ticks, size, out oldSize);
            if (update)
            {
                oldSize += size; // new size
                _bids.Update(ticks, oldSize);
            }
        }

        public void AddToAsk(long ticks, long size)
        {
            if (size == 0)
                return;

            _offersChanged = true;
            long oldSize;
            bool update = _offers.UpdateOrAdd(ticks, size, out oldSize);
            if (update)
            {
                oldSize += size; // new size
                _offers.Update(ticks, oldSize);
            }
        }

        public bool RemoveBid(long ticks)
        {
            bool rtn= _bids.Remove(ticks);
            if (rtn)
                _bidsChanged = true;
            return rtn;
        }
   
        /// <summary>
        /// Strictly above: RemoveBidHigherThan(100) removes 101 and up, because the C5 range
        /// starting at ticks + 1 is inclusive.
        /// </summary>
        public bool RemoveBidHigherThan(long ticks)
        {
            return RemoveBidAndHigher(ticks + 1);
        }

        /// <summary>
        /// RemoveRangeTo drops keys below ticks but keeps ticks itself. Returns true only if at
        /// least one level went.
        /// </summary>
        public bool RemoveBidLowerThan(long ticks)
        {
            int count = _bids.Count;
            _bids.RemoveRangeTo(ticks);
            if (_bids.Count != count) _bidsChanged = true;
            return _bids.Count != count;
        }

        public bool RemoveBidAndHigher(long ticks)
        {
            int count = _bids.Count;
            _bids.RemoveRangeFrom(ticks);
            if (_bids.Count != count)
                _bidsChanged = true;
            return _bids.Count != count;
        }

        /// <summary>
        /// The extra Remove makes the bound inclusive, since RemoveRangeTo stops just below ticks.
        /// </summary>
        public bool RemoveBidAndLower(long ticks)
        {
            int count = _bids.Count;
            _bids.RemoveRangeTo(ticks);
            _bids.Remove(ticks);
            if (_bids.Count != count)
                _bidsChanged = true;
            return _bids.Count != count;
        }

        public bool RemoveAsk(long ticks)
        {
            bool rtn= _offers.Remove(ticks);
            if (rtn)
                _offersChanged = true;
            return rtn;
        }

        /// <summary>
        /// Removes levels strictly above ticks by starting the inclusive range at ticks + 1.
        /// </summary>
        public bool RemoveAskHigherThan(long ticks)
        {
            return RemoveAskAndHigher(ticks + 1);
        }

        public bool RemoveAskLowerThan(long ticks)
        {
            int count = _offers.Count;
            _offers.RemoveRangeTo(ticks);
            if (_offers.Count != count) _offersChanged = true;
            return _offers.Count != count;
        }

        public bool RemoveAskAndLower(long ticks)
        {
            int count = _offers.Count;
            _offers.RemoveRangeTo(ticks);
            _offers.Remove(ticks);
            if (_offers.Count != count)
                _offersChanged = true;
            return _offers.Count != count;
        }

        public bool RemoveAskAndHigher(long ticks)
        {
            int count = _offers.Count;
            _offers.RemoveRangeFrom(ticks);
            if (_offers.Count != count)
                _offersChanged = true;
            return _offers.Count != count;
        }   

        /// <summary>
        /// Highest bid, or 0 when there are no bids. A caller cannot tell an empty side from a real
        /// level at 0.
        /// </summary>
        public long GetInsideBidTicks ()
        {
            return _bids.IsEmpty ? 0 : _bids.Keys.FindMax ();
        }

        /// <summary>
        /// Lowest ask, or 0 when there are no asks.
        /// </summary>
        public long GetInsideAskTicks()
        {
            return _offers.IsEmpty ? 0 : _offers.Keys.FindMin ();
        }

        /// <summary>
        /// The level is taken out, reduced and only re-added if still positive: 30 minus 50 drops
        /// the level. Subtracting from an absent level does nothing and leaves the flag alone.
        /// </summary>
        public void SubtractFromBid(long ticks, long size)
        {
            if (size == 0)
                return;
            long oldSize;
            bool update = _bids.Remove(ticks, out oldSize);   
            if (update)
            {
                _bidsChanged = true;
                long newSiseQty = oldSize - size;
                if (newSiseQty > 0)
                    _bids.Add(ticks, newSiseQty);
            }
        }

        public void SubtractFromAsk(long ticks, long size)
        {
            if (size == 0)
                return;
            long oldSize;
            bool update = _offers.Remove(ticks, out oldSize);   
            if (update)
            {
                _offersChanged = true;
                long newSiseQty = oldSize - size;
                if (newSiseQty > 0)
                    _offers.Add(ticks, newSiseQty);
            }
        }

        /// <summary>
        /// Each side's flag is raised only if that side held something.
        /// </summary>
        public void Clear()
        {
            ClearBids();
            ClearAsks();
        }

        public void ClearBids()
        {
            if (!_bids.IsEmpty)
            {
                _bidsChanged = true;
                _bids.Clear();
            }
        }

        public void ClearAsks()
        {
            if (!_offers.IsEmpty)
            {
                _offersChanged = true;
                _offers.Clear();
            }
        }

        /// <summary>
        /// A null argument, or any exception thrown while comparing, yields false instead of
        /// propagating.
        /// </summary>
        public bool Equals (AMPassiveOrders t)
        {
            try
            {
                if (t == null) 
                    return false;

                return _bids.Equals (t.Bids) && _offers.Equals (t.Asks);
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// True when both books hold the same number of levels on each side and every level here is
        /// found in the other book with the same size.
        /// </summary>
        public bool IsEquivalentTo(AMPassiveOrders t)
        {
            // Checking the counts first lets a one-way lookup suffice. If the sizes match and
            // every level here is found in t with the same size, t can hold no extra levels.
            if (t == null || t.Bids.Count != _bids.Count || t.Asks.Count != _offers.Count) 
                return false;

            foreach (var kvp in _bids)
            {
                long otherSize;
                
                if(!t.Bids.Find(kvp.Key, out otherSize))
                    return false;

                if (kvp.Value != otherSize)
                    return false;
            }
            foreach (var kvp in _offers)
            {
                long otherSize;
                
                if(!t.Asks.Find(kvp.Key, out otherSize))
                    return false;

                if (kvp.Value != otherSize)
                    return false;
            }

            return true;
        }

    }
}
