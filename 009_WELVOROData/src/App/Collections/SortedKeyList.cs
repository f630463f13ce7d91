using System.IO;
using App.Text;

namespace App.Collections
{
    /// <summary>
    /// Stores parallel price, size, and order-count arrays in sorted price order.
    /// </summary>
    internal sealed class SortedKeyList
    {
        /// <summary>
        /// The three arrays are parallel, so one index addresses one level in all of them. Resize
        /// always grows them together to the same length, starting from 32 slots.
        /// </summary>
        private long[] _prices = new long[32];
        private long[] _sizes = new long[32];
        private int[] _orders = new int[32];

        /// <summary>
        /// Initializes an empty price store with the required sort direction.
        /// </summary>
        /// <param name="descending">
        /// When <see langword="true"/>, levels are kept in descending price order;
        /// otherwise levels are kept in ascending price order.
        /// </param>
        public SortedKeyList(bool descending)
        {
            Descending = descending;
        }

        /// <summary>
        /// Gets a value indicating whether stored levels are sorted from high to low.
        /// </summary>
        public bool Descending { get; }

        /// <summary>
        /// Gets the number of stored levels.
        /// </summary>
        public int Count { get; private set; }

        /// <summary>
        /// Returns the price stored at a sorted index.
        /// </summary>
        /// <param name="i">The zero-based level index.</param>
        /// <returns>The scaled integer price stored at <paramref name="i"/>.</returns>
        /// <remarks>
        /// The caller must keep <paramref name="i"/> within the range returned by
        /// <see cref="Count"/>.
        /// </remarks>
        public long KeyAt(int i)
        {
            return this._prices[i];
        }

        /// <summary>
        /// Returns the size stored at a sorted index.
        /// </summary>
        /// <param name="i">The zero-based level index.</param>
        /// <returns>The scaled integer size stored at <paramref name="i"/>.</returns>
        /// <remarks>
        /// The caller must keep <paramref name="i"/> within the range returned by
        /// <see cref="Count"/>.
        /// </remarks>
        public long ValueAt(int i)
        {
            return this._sizes[i];
        }

        /// <summary>
        /// Returns the number of orders stored at a sorted index.
        /// </summary>
        /// <param name="i">The zero-based level index.</param>
        /// <returns>The order count associated with <paramref name="i"/>.</returns>
        /// <remarks>
        /// The caller must keep <paramref name="i"/> within the range returned by
        /// <see cref="Count"/>.
        /// </remarks>
        public int IdAt(int i)
        {
            return this._orders[i];
        }

        /// <summary>
        /// Removes all price, size, and order-count values.
        /// </summary>
        /// <remarks>
        /// The backing arrays keep their current capacity and may be reused by future
        /// insert, copy, or comparison operations.
        /// </remarks>
        public void Clear()
        {
            this.Count = 0;
        }

        /// <summary>
        /// Retains only the first levels before the supplied count.
        /// </summary>
        /// <param name="count">
        /// Maximum number of sorted levels to keep. A value of zero or less clears the
        /// store.
        /// </param>
        public void Truncate(int count)
        {
            // Truncate only shrinks the store and never grows it. A negative count clamps to 0.
            if (this.Count > count)
            {
                this.Count = Math.Max(0, count);
            }
        }

        /// <summary>
        /// Inserts, updates, or removes the level at a price.
        /// </summary>
        /// <param name="price">The scaled integer price of the quote level.</param>
        /// <param name="size">
        /// Scaled size of the level. A value of zero or less removes the level.
        /// </param>
        /// <param name="orders">Number of orders associated with the level.</param>
        /// <returns>
        /// <see langword="true"/> when the stored levels changed; otherwise
        /// <see langword="false"/>.
        /// </returns>
        public bool TryInsert(long price, long size, int orders)
        {
            // found reports whether the price is already stored. i is either its index or the
            // slot where it would be inserted.
            int i = this.BinarySearch(price, out bool found);
            if (size > 0)
            {
                if (!found)
                {
                    this.Insert(i, price, size, orders);
                    return true;
                }

                // Rewriting a level with identical size and order count reports no change.
                if (this._sizes[i] == size && this._orders[i] == orders)
                {
                    return false;
                }

                this._sizes[i] = size;
                this._orders[i] = orders;
                return true;
            }

            // A non-positive size for a price that is not stored is a no-op and returns false.
            if (!found)
            {
                return false;
            }

            this.RemoveAt(i);
            return true;
        }

        /// <summary>
        /// Appends a level only when it is strictly monotonic with the current sorted order.
        /// </summary>
        /// <param name="price">The scaled integer price to append.</param>
        /// <param name="size">The scaled absolute size to append.</param>
        /// <param name="orders">The order count to store.</param>
        /// <remarks>
        /// Descending ordering requires each appended price to be less than the last
        /// stored price. Ascending ordering requires each appended price to be greater
        /// than the last stored price. An empty store accepts any first price. The
        /// method appends at the end without scanning or shifting.
        /// </remarks>
        public void Append(long price, long size, int orders)
        {
            if (this.Count > 0)
            {
                long num = this._prices[this.Count - 1];
                // Equal prices are rejected as well as out-of-order ones. This keeps prices
                // strictly monotonic, so BinarySearch can find at most one match per price.
                if (this.Descending ? (price >= num) : (price <= num))
                {
                    throw new InvalidDataException(StringTable.Literal248());
                }
            }

            this.Insert(this.Count, price, size, orders);
        }

        /// <summary>
        /// Copies all price, size, order, and count data from another ordered store.
        /// </summary>
        /// <param name="other">The store whose contents should replace this store.</param>
        /// <remarks>
        /// The destination capacity is grown when needed. Copied elements beyond
        /// <paramref name="other"/>.Count are undefined and should not be treated as
        /// active levels.
        /// </remarks>
        public void CopyFrom(SortedKeyList other)
        {
            // Capacity is ensured first, and only the active prefix of other is copied. Slots
            // beyond other.Count keep whatever this store held before.
            this.Resize(other.Count);
            Array.Copy(other._prices, this._prices, other.Count);
            Array.Copy(other._sizes, this._sizes, other.Count);
            Array.Copy(other._orders, this._orders, other.Count);
            this.Count = other.Count;
        }

        /// <summary>
        /// Compares the active prefixes of two ordered stores.
        /// </summary>
        /// <param name="other">The store to compare with this store.</param>
        /// <param name="sizeCount">Maximum number of levels to compare.</param>
        /// <returns>
        /// <see langword="true"/> when both stores hold the same number of levels within
        /// <paramref name="sizeCount"/> and those levels are identical; otherwise
        /// <see langword="false"/>.
        /// </returns>
        public bool MatchesPrefix(SortedKeyList other, int sizeCount)
        {
            // Each side is capped at sizeCount before the counts are compared. With 5 and 3 levels
            // and sizeCount 4, the capped counts are 4 and 3, so the result is false. With 10 and
            // 7 levels and sizeCount 5, only the first 5 levels are compared.
            int ownCount = Math.Min(this.Count, sizeCount);
            int otherCount = Math.Min(other.Count, sizeCount);
            if (ownCount != otherCount)
            {
                return false;
            }

            for (int i = 0; i < ownCount; i++)
            {
                if (this._prices[i] != other._prices[i])
                {
                    return false;
                }

                if (this._sizes[i] != other._sizes[i])
                {
                    return false;
                }

                if (this._orders[i] != other._orders[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Tests whether two active stores have the same count and level values.
        /// </summary>
        /// <param name="other">The store to compare with this store.</param>
        /// <returns>
        /// <see langword="true"/> when active levels are identical; otherwise
        /// <see langword="false"/>.
        /// </returns>
        public bool ContentEquals(SortedKeyList other)
        {
            if (this.Count == other.Count)
            {
                // The counts are already equal, so comparing a prefix of length Count covers every
                // active level. Two empty stores compare as equal.
                return this.MatchesPrefix(other, this.Count);
            }

            return false;
        }

        /// <summary>
        /// Finds a price index or the insertion point that would preserve sort order.
        /// </summary>
        /// <param name="price">The scaled integer price to search for.</param>
        /// <param name="found">
        /// When this method returns, <see langword="true"/> if an equal price exists at
        /// the returned index; otherwise <see langword="false"/>.
        /// </param>
        /// <returns>
        /// The index of the matching price when <paramref name="found"/> is
        /// <see langword="true"/>; otherwise the insertion index.
        /// </returns>
        /// <remarks>
        /// The search direction follows <see cref="Descending"/>. When not found, the
        /// returned index is the position where <paramref name="price"/> can be inserted
        /// while keeping the store sorted.
        /// </remarks>
        private int BinarySearch(long price, out bool found)
        {
            int low = 0;
            int high = this.Count - 1;
            while (low <= high)
            {
                // The unsigned shift keeps the midpoint correct even if low + high overflows int,
                // because the wrapped sum is read back as an unsigned value before halving.
                int middle = (low + high) >>> 1;
                long middlePrice = this._prices[middle];
                if (middlePrice == price)
                {
                    found = true;
                    return middle;
                }

                // In descending order a larger stored price sorts before the target, so the search
                // moves right. For example, searching 102 in [105, 103, 101] passes 103 and
                // returns insertion index 2.
                if (this.Descending ? (middlePrice > price) : (middlePrice < price))
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle - 1;
                }
            }

            found = false;
            // When the price is absent, low is the insertion point and ranges from 0 to Count
            // inclusive.
            return low;
        }

        /// <summary>
        /// Inserts a new price level into all backing arrays.
        /// </summary>
        /// <param name="k">The zero-based insertion index.</param>
        /// <param name="price">Scaled integer price to store.</param>
        /// <param name="size">Scaled integer size to store.</param>
        /// <param name="orders">Order count to store.</param>
        /// <remarks>
        /// Existing values at and after <paramref name="k"/> are shifted right before
        /// writing the new values. The method grows arrays before insertion so callers
        /// do not need to resize manually.
        /// </remarks>
        private void Insert(int k, long price, long size, int orders)
        {
            // Capacity must cover Count + 1 before shifting, because the shift writes into slot
            // Count.
            this.Resize(this.Count + 1);
            // When k equals Count, as Append always passes, there is nothing to shift.
            if (k < this.Count)
            {
                Array.Copy(this._prices, k, this._prices, k + 1, this.Count - k);
                Array.Copy(this._sizes, k, this._sizes, k + 1, this.Count - k);
                Array.Copy(this._orders, k, this._orders, k + 1, this.Count - k);
            }

            this._prices[k] = price;
            this._sizes[k] = size;
            this._orders[k] = orders;
            this.Count++;
        }

        /// <summary>
        /// Removes the value stored at one index from all backing arrays.
        /// </summary>
        /// <param name="i">The zero-based level index to remove.</param>
        /// <remarks>
        /// Active count is reduced by one and values after <paramref name="i"/> are
        /// shifted left when the removed level was not already the tail of the active
        /// sequence. The caller must ensure <paramref name="i"/> is within range.
        /// </remarks>
        private void RemoveAt(int i)
        {
            // Count is decremented first so that Count - i equals the number of levels after i.
            // For example, removing index 2 from 5 levels leaves Count at 4 and shifts 2 levels
            // left. The stale tail slot stays in the arrays but lies outside Count.
            this.Count--;
            if (i < this.Count)
            {
                Array.Copy(this._prices, i + 1, this._prices, i, this.Count - i);
                Array.Copy(this._sizes, i + 1, this._sizes, i, this.Count - i);
                Array.Copy(this._orders, i + 1, this._orders, i, this.Count - i);
            }
        }

        /// <summary>
        /// Ensures the parallel backing arrays can hold at least a requested count.
        /// </summary>
        /// <param name="newSize">Minimum number of element slots to guarantee.</param>
        /// <remarks>
        /// Capacity growth doubles the previous array length when the requested size
        /// exceeds current capacity. The active count is not changed by this method.
        /// </remarks>
        private void Resize(int newSize)
        {
            int num;
            if (newSize <= this._prices.Length)
            {
                return;
            }

            // Capacity at least doubles, so 32 grows to 64 when 33 slots are requested. A larger
            // request, such as 100 from CopyFrom, is used as the new length directly.
            num = Math.Max(newSize, this._prices.Length * 2);
            Array.Resize(ref this._prices, num);
            Array.Resize(ref this._sizes, num);
            Array.Resize(ref this._orders, num);
        }
    }
}
