/*
 * Replays economic-number releases from a gzip-compressed CSV file. The constructor reads the
 * whole file into a list of events up front. Replay then walks that in-memory list with an index
 * cursor and keeps the next event wrapped as pending data. BurnUntilDate drops earlier events and
 * restarts the cursor, and GetFutureMarketEvents hands out a copy of the full list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using welvoro.collections.time;
using welvoro.collections.wrappers;
using welvoro.core.com.financial.marketdata.marketevent;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.marketdata.marketevent;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.playback;

namespace welvoro.core.com.playback
{
    public class MDReader_EconomicNumbers : MDReader, IEconNumReader
    {

        private StreamReader _reader;
        private TimestampedData<IInstrument> _nextTimestampedData;
        
        private List<AMMarketEvent> _marketEventList;
        /// <summary>
        /// Index of the event held as pending data. It only moves forward until BurnUntilDate
        /// resets it to zero.
        /// </summary>
        private int _currentIdx = 0;
        
        
        public MDReader_EconomicNumbers(IInstrument instrument, MDReaderTypes mdReaderType, string filePath) : base(instrument, mdReaderType, filePath)
        {
            _marketEventList = preloadMarketEventList(filePath);
            
            // The first event becomes pending at once, so a file with no data rows leaves the list
            // empty and this indexing throws.
            _nextTimestampedData = new TimestampedData<IInstrument>(_marketEventList[_currentIdx], _instrument,
            _marketEventList[_currentIdx].Timestamp);
        }

        public override long? GetNextTimestamp()
        {
            return _nextTimestampedData?.timestamp;
        }

        /// <summary>
        /// Returns the pending event and advances. With three events, the calls return the first,
        /// second and third. The third call moves the cursor to 3 and sets IsLive false, but leaves
        /// the third event as pending data, so GetNextTimestamp still reports its timestamp.
        /// </summary>
        public override TimestampedData<IInstrument> GetNextTimestampedData()
        {
            TimestampedData<IInstrument> lastTickData = _nextTimestampedData;
            _currentIdx += 1;
            if (_currentIdx >= _marketEventList.Count)
            {
                this.IsLive = false;
                return lastTickData;
            }

            _nextTimestampedData = new TimestampedData<IInstrument>(_marketEventList[_currentIdx], _instrument,
                _marketEventList[_currentIdx].Timestamp);
            return lastTickData;
        }
        
        
                /// <summary>
                /// Parses one line, split on plain commas with no quote handling. Column 1 holds
                /// milliseconds, 2 the name, 3 the description, 4 an integer release field, and 5
                /// to 7 the forecast, revised and actual values; column 0 is not read. At end of
                /// stream it closes the reader and returns null, which ends the preload loop.
                /// </summary>
                private IEconomicNumberEvent LoadNextEconData(StreamReader reader)
                {
                    if(reader == null) return null;
                    if (reader.EndOfStream)
                    {
                        reader.Close();
                        return null;
                    }
        
                    string[] l = reader.ReadLine().Split(char.Parse(","));

                    try
                    {
                        long timeStamp = Time.MillisecToNanosec(long.Parse(l[1]));
                        string name = l[2];
                        string econDescription = l[3];
                        int econActualRelease = int.Parse(l[4]);
                        double econForecast = double.Parse(l[5]);
                        double econRevised = double.Parse(l[6]);
                        double econActual = double.Parse(l[7]);
                        return new EconomicNumberEvent(MarketEventType.MARKET_DATA_ECONOMIC_NUMBER_EVENT,
                            timeStamp, name, econDescription, econActualRelease, econForecast,
                            econRevised, econActual);
                        

                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                        // Parse errors are written to the console and rethrown, so one bad line
                        // aborts the whole preload.
                        throw;
                    }
                }

                private List<AMMarketEvent> preloadMarketEventList(string filePath)
                {
                    List<AMMarketEvent> marketEventList = new List<AMMarketEvent>();
                    
                    
                    StreamReader reader = null;
                    
                    try
                    {
                        reader = new StreamReader(new GZipStream(File.OpenRead(filePath), CompressionMode.Decompress, leaveOpen: false));
                        reader.ReadLine();
                        IEconomicNumberEvent econEvent = null;

                        do
                        {
                            econEvent = LoadNextEconData(reader);
                            if (econEvent != null)
                            {
                                // The cast requires each event to be an AMMarketEvent. Events are
                                // added in file order, with no sorting by timestamp.
                                marketEventList.Add((AMMarketEvent)econEvent);
                            }
                        } while (econEvent != null);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                        if (reader != null)
                        {
                            reader.Close();
                        }

                        reader = null;
                        throw;
                    
                    }
                    return marketEventList;

                }

            /// <summary>
            /// Exposes the current list itself, not a copy. BurnUntilDate swaps in a new list, so a
            /// reference taken earlier keeps the old contents.
            /// </summary>
            public List<AMMarketEvent> MarketEventList => _marketEventList;

            /// <summary>
            /// Keeps events at or after the given date and resets the cursor to the start. The
            /// pending event is rebuilt from the first kept event.
            /// </summary>
            public void BurnUntilDate(DateTime dt)
            {
                long dtNanos = Time.NanoTime(dt);
                List<AMMarketEvent> newMarketEventList = new List<AMMarketEvent>();
        
            
                for (int i = 0; i < _marketEventList.Count; i++)
                {
                    // The test is inclusive, so an event stamped exactly at dt is kept. Earlier
                    // events are dropped even if the cursor has not reached them, and kept events
                    // keep their order.
                    if (_marketEventList[i].Timestamp >= dtNanos)
                    {
                        newMarketEventList.Add(_marketEventList[i]);        
                    }
                }
                _currentIdx = 0;
                _marketEventList = newMarketEventList;
                _nextTimestampedData = _marketEventList.Count > 0
                    ? new TimestampedData<IInstrument>(_marketEventList[_currentIdx], _instrument,
                        _marketEventList[_currentIdx].Timestamp)
                    : null;
            
            }

            /// <summary>
            /// Copies the whole current list, including events the cursor has already passed, so
            /// the list passed in is not touched by later BurnUntilDate calls.
            /// </summary>
            public IFutureMarketEvents GetFutureMarketEvents()
            {
                return new FutureMarketEvents(new List<AMMarketEvent>(MarketEventList),0);
            }
    }
}
