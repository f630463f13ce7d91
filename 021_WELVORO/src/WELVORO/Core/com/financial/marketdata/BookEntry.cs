/*
 * Holds one price-level entry of a market data book: price, size, order count, minimum quantity
 * and ids. Entries sort by price alone, AddEntry and AddSize fold another entry's size and order
 * count into this one, and the CopyTo overloads write a shifted and scaled price with size and
 * order count onto another entry.
 */
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.com.financial.marketdata;
using System;

namespace welvoro.core.com.financial.marketdata
{
    [Serializable]
    public class BookEntry : IBookEntry, IComparable<IBookEntry>, AMBookEntry
    {
        private string _entryId;
        private double _price;
        private long _size;
        private int _numOrders;
        private long _minQty;
        private string _originatorId;
        /// <summary>
        /// OriginatorID is not set here and starts null.
        /// </summary>
        public BookEntry(double price, long size, int numOrders, long minQty, string entryID)
        {
            _entryId = entryID;
            _price = price;
            _size = size;
            _numOrders = numOrders;
            _minQty = minQty;
        }

        /// <summary>
        /// Only price is compared, so two entries at the same price compare equal whatever their
        /// sizes; a NaN price makes both tests false and returns 0.
        /// </summary>
        public int CompareTo(IBookEntry other)
        {
            if (_price < other.Price)
            {
                return -1;
            }
            else if (_price > other.Price)
            {
                return 1;
            }
            return 0;
        }

        public string? EntryID { get => _entryId; set => _entryId = value; }
        public double Price { get => _price; set => _price = value; }
        public long Size { get => _size; set => _size = value; }
        public int NumOrders { get => _numOrders; set => _numOrders = value; }
        public long MinQty { get => _minQty; set => _minQty = value; }

        public void AddEntry(IBookEntry entry)
        {
            AddSize(entry.Size, entry.NumOrders);
        }

        public void AddSize(long sizeChg, int numOrdsChg)
        {
            _size += sizeChg;
            _numOrders += numOrdsChg;
        }

        /// <summary>
        /// The copy keeps EntryID and MinQty but not OriginatorID.
        /// </summary>
        public IBookEntry Clone()
        {
            return new BookEntry(Price, Size, NumOrders, MinQty, EntryID);
        }

        public string OriginatorID { get => _originatorId; set => _originatorId = value; }

        public void CopyTo(IBookEntry target)
        {
            CopyTo(target, 1.0d, 0.0d);
        }

        public void CopyTo(IBookEntry target, double priceMultiplier)
        {
            CopyTo(target, priceMultiplier, 0.0d);
        }

        /// <summary>
        /// The shift is added before scaling: price 100.5, additionFactor 0.5 and multiplier 2 give
        /// 202. EntryID, MinQty and OriginatorID are not copied.
        /// </summary>
        public void CopyTo(IBookEntry target, double priceMultiplier, double additionFactor)
        {
            target.Price = (_price + additionFactor) * priceMultiplier;
            target.Size = _size;
            target.NumOrders = _numOrders;
        }
        
    }
}
