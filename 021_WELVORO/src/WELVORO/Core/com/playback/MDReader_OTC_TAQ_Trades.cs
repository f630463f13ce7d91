/*
 * Streams trade prints from a gzip-compressed CSV file one row at a time, with one row read ahead
 * so its timestamp is known before it is handed out. Each row becomes a TimeAndSales record tagged
 * as a buy.
 */
using System;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using welvoro.collections.time;
using welvoro.collections.wrappers;
using welvoro.core.com.financial.marketdata;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.playback;
using welvoro.model.com.financial.marketdata.enums;

namespace welvoro.core.com.playback
{
    public class MDReader_OTC_TAQ_Trades : MDReader
    {
        private StreamReader _reader;
        private TimestampedData<IInstrument> _nextTimestampedData;

        public MDReader_OTC_TAQ_Trades(IInstrument instrument, MDReaderTypes mdReaderType, string filePath): base(instrument, mdReaderType, filePath)
        {
            // Start reading data
            try
            {
                    // If opening the file or reading the first row fails, the stream is disposed
                    // and the exception is rethrown.
                    _reader = new StreamReader(new GZipStream(File.OpenRead(_filePath), CompressionMode.Decompress, leaveOpen: false));
                    _reader.ReadLine();  //this is the column headers
                    _nextTimestampedData = LoadNextTimestampedData();
                    entryName = "Trade_" + instrument.UniqueId + "_";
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
        /// Returns the pending trade and reads the next one. IsLive turns false on the same call
        /// that returns the final row.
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
        /// Column 0 holds milliseconds, column 1 the price and column 2 the size. The reader is
        /// disposed at end of stream, and later calls return null.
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
                
                long timeStamp =  Time.MillisecToNanosec(long.Parse(l[0]));
                
                // Column 2 is passed as the first argument and the tick-converted column 1 price
                // as the second. Every trade gets SideEnum.BUY, whatever the row holds.
                var timeAndsales = new  TimeAndSales(long.Parse(l[2]), priceParse(double.Parse(l[1])), SideEnum.BUY);

                return new TimestampedData<IInstrument>( timeAndsales, _instrument, timeStamp);
                
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        private string entryName;
    }
}
