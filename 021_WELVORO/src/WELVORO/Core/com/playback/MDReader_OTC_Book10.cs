/*
 * Streams order-book snapshots from a gzip-compressed CSV file one row at a time, keeping one row
 * read ahead as pending data. Each row becomes an OrderBook with up to five bid and five ask
 * levels. Its prices go through the instrument's tick conversion, and its trading status comes
 * from the row's time of day.
 */
using System;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using welvoro.collections.time;
using welvoro.collections.wrappers;
using welvoro.core.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.playback;
using welvoro.model.com.financial.marketdata.enums;

namespace welvoro.core.com.playback
{
    public class MDReader_OTC_Book10 : MDReader
    {
        private StreamReader _reader;
        private TimestampedData<IInstrument> _nextTimestampedData;

        public MDReader_OTC_Book10(IInstrument instrument, MDReaderTypes mdReaderType, string filePath) : base(
            instrument, mdReaderType, filePath)
        {
            // Start reading data
            try
            {
                _reader = new StreamReader(new GZipStream(File.OpenRead(_filePath), CompressionMode.Decompress, leaveOpen: false));
                _reader.ReadLine();  //this is the column headers
                // Loading the first row here lets GetNextTimestamp report a timestamp before
                // anything is consumed.
                _nextTimestampedData = LoadNextTimestampedData();
                entryName = "BookEntry_" + instrument.UniqueId + "_";
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                _reader?.Dispose();
                _reader = null;
                throw;
            }
        }

        public override long? GetNextTimestamp()
        {
            return _nextTimestampedData?.timestamp;
        }

        /// <summary>
        /// Hands out the pending row and reads the following one. IsLive goes false on the call
        /// that returns the last row. With two rows, the first call returns row 1 and stays live,
        /// and the second returns row 2 and ends it.
        /// </summary>
        public override TimestampedData<IInstrument> GetNextTimestampedData()
        {
            TimestampedData<IInstrument> lastTickData = _nextTimestampedData;
            _nextTimestampedData = LoadNextTimestampedData();
            
            if (_nextTimestampedData == null)
            {
                this.IsLive = false;
            }
                
            return lastTickData;
        }

        /// <summary>
        /// Column 0 is a millisecond timestamp. Bid prices sit in columns 1–5 with their sizes in
        /// 16–20, and ask prices in 6–10 with their sizes in 11–15. At end of stream the reader is
        /// disposed and set to null, so later calls return null.
        /// </summary>
        private TimestampedData<IInstrument> LoadNextTimestampedData()
        {
            if(_reader == null)  return null;
            
            if (_reader.EndOfStream)
            {
                _reader.Dispose();
                _reader = null;
                return null;
            }
        
            string[] l = _reader.ReadLine().Split(char.Parse(","));

            try
            {
                long timeStamp = Time.MillisecToNanosec(long.Parse(l[0]));
                
                OrderBook oBook = new OrderBook(5);
                oBook.BookType = BookTypeEnum.Regular;
                oBook.SecurityTradingStatus = getTradingStatusEnum(timeStamp);

                addIfNotNull(oBook,true,parseBookEntry(l[1],l[16]));
                addIfNotNull(oBook,true,parseBookEntry(l[2],l[17]));
                addIfNotNull(oBook,true,parseBookEntry(l[3],l[18]));
                addIfNotNull(oBook,true,parseBookEntry(l[4],l[19]));
                addIfNotNull(oBook,true,parseBookEntry(l[5],l[20]));
                
                addIfNotNull(oBook,false,parseBookEntry(l[6],l[11]));
                addIfNotNull(oBook,false,parseBookEntry(l[7],l[12]));
                addIfNotNull(oBook,false,parseBookEntry(l[8],l[13]));
                addIfNotNull(oBook,false,parseBookEntry(l[9],l[14]));
                addIfNotNull(oBook,false,parseBookEntry(l[10],l[15]));
                
                
                return new TimestampedData<IInstrument>(oBook, _instrument, timeStamp);

            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        private string entryName;
        private void addIfNotNull(OrderBook oBook, bool isBid, BookEntry entry)
        {
            if (entry == null) return;
            
            if (isBid)
            {
                oBook.AddBid(entry);
            }
            else
            {
                oBook.AddAsk(entry);
            }
        }
        
        /// <summary>
        /// Size is parsed first, and a size of zero returns null before the price is read, so an
        /// empty level is left out of the book. Each entry counts as one order with id 1.
        /// </summary>
        private BookEntry parseBookEntry(string priceStr, string sizeStr)
        {
            
            long sizeLong = long.Parse(sizeStr);
            if (sizeLong == 0) return null;
            
            double priceDouble = double.Parse(priceStr);
            
            double price = priceParse(priceDouble);
            long size = sizeLong;
            int numOrders = 1;
            long orderId = 1;

            // The counter post-increments, so entries are numbered 0, 1, 2 and onward across all
            // rows of this reader.
            return new BookEntry(price, size, numOrders, orderId, entryName +(_entryCounter ++));
        }
    }
}
