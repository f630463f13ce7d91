/*
 * Records simulation state as CSV files, one per instrument for each kind of entry, on its own
 * background thread. Producers call EnqueueMessage with an entry type, an instrument and a
 * preformatted line. Run is started by the private constructor of the lazily created singleton; it
 * drains the shared queue and dispatches each entry by type to that instrument's writer, creating
 * the file with its header on first use and flushing every flushFreq lines. IntradayParam entries
 * instead share one file. After Shutdown no entries are accepted; Run writes what is queued,
 * closes every file and sets Completed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.utility;
using welvoro.logging.com.settings;

namespace welvoro.logging.com.basic {
    public sealed class VeryBasicLogger : IRunnable {
        /// <summary>
        /// Buffer size passed to the StreamWriter constructor, which counts it in characters; every
        /// Create method except the market maker one uses it.
        /// </summary>
        private static int BufferSize = 52428;
        /// <summary>
        /// Each kind selects a writer map, file suffix and header in Run.
        /// </summary>
        public enum VBLEntryType { Agent, TOB, OrderBook, AgentInventory, OpenOrders, MarketOrders, MarketMaker, IntradayParam, FundamentalInst,
            // The names the agents and markets log under, each written to the file of its kind
            BASE = Agent, ORDER = MarketOrders, MarketEngineTOB = TOB, MarketEngineBook = OrderBook, AGENT_STATE = MarketMaker,
            /// <summary>
            /// Each alias has the same underlying value as its target, so Run treats them
            /// identically; for example ORDER compares equal to MarketOrders. SIM_SETTINGS and
            /// AGENT_PARAM both land in the single shared parameter file.
            /// </summary>
            SIM_SETTINGS = IntradayParam, AGENT_PARAM = IntradayParam, DefaultValuation = FundamentalInst }
        /// <summary>
        /// Flushes happen per writer, on its own line count. At 2,000,000, most files are flushed
        /// only at close unless one instrument logs that many lines of one kind.
        /// </summary>
        private int flushFreq = 2000000;
        /// <summary>
        /// One writer per instrument for each kind; only the logging thread touches these maps.
        /// </summary>
        private Dictionary<IInstrument, StreamWriter> _openOrdersWriters = new Dictionary<IInstrument, StreamWriter>();
        private Dictionary<IInstrument, StreamWriter> _inventoryWriters = new Dictionary<IInstrument, StreamWriter>();
        private Dictionary<IInstrument, StreamWriter> _agentWriters = new Dictionary<IInstrument, StreamWriter>();
        private Dictionary<IInstrument, StreamWriter> _mdWriters = new Dictionary<IInstrument, StreamWriter>();
        private Dictionary<IInstrument, StreamWriter> _bookWriters = new Dictionary<IInstrument, StreamWriter>();
        private Dictionary<IInstrument, StreamWriter> _marketOrders = new Dictionary<IInstrument, StreamWriter>();
        private Dictionary<IInstrument, StreamWriter> _MarketMakerState = new Dictionary<IInstrument, StreamWriter>();
        private Dictionary<IInstrument, StreamWriter> _fundamentalInsts = new Dictionary<IInstrument, StreamWriter>();
        /// <summary>
        /// Line counts keyed like the writer maps. Each Create method seeds its instrument's count
        /// with 0, and Run's indexer reads rely on that.
        /// </summary>
        private Dictionary<IInstrument, long> _openOrdersWriteCnt = new Dictionary<IInstrument, long>();
        private Dictionary<IInstrument, long> _inventoryWriteCnt = new Dictionary<IInstrument, long>();
        private Dictionary<IInstrument, long> _agentWriteCnt = new Dictionary<IInstrument, long>();
        private Dictionary<IInstrument, long> _mdWriteCnt = new Dictionary<IInstrument, long>();
        private Dictionary<IInstrument, long> _bookWriteCnt = new Dictionary<IInstrument, long>();
        private Dictionary<IInstrument, long> _marketOrdersWriteCnt = new Dictionary<IInstrument, long>();
        private Dictionary<IInstrument, long> _MarketMakerStateCnt = new Dictionary<IInstrument, long>();
        private Dictionary<IInstrument, long> _fundamentalInstsWriteCnt = new Dictionary<IInstrument, long>();
        /// <summary>
        /// The only structure shared with producer threads; each entry is (type, (instrument,
        /// line)).
        /// </summary>
        private ConcurrentQueue<KeyValuePair<VBLEntryType,KeyValuePair<IInstrument, string>>> _inboundLogs = new ConcurrentQueue<KeyValuePair<VBLEntryType, KeyValuePair<IInstrument, string>>>();
        
        /// <summary>
        /// The first use of Instance builds the logger and so starts its thread.
        /// </summary>
        public static VeryBasicLogger Instance => _instance.Value;
        private static readonly Lazy<VeryBasicLogger> _instance = new Lazy<VeryBasicLogger>(() => new VeryBasicLogger());
        private bool _running;
        private bool _shuttingDown;
        private bool _completed;
        private BasicLoggingThread _loggingThread;
        /// <summary>
        /// One writer for all IntradayParam entries, whatever their instrument; it is created on
        /// the first such entry.
        /// </summary>
        private StreamWriter _intradayParamWriter;
        private long _intradayParamCnt = 0;

        private VeryBasicLogger() {
            _loggingThread = new BasicLoggingThread("VeryBasicLogger", this);
            _running = true;
            _loggingThread.Start();
            // Creates the logger directory, doing nothing if it already exists, so the files the
            // Create methods open have a folder.
            Directory.CreateDirectory(LoggerSettings.Instance.LoggerDirectory);
        }
        
        public void Run() {
            while (_running) {
                try {
                    // Takes entries until the queue is empty, including ones added while this pass
                    // runs.
                    while (_inboundLogs.TryDequeue(out var entry)) {
                        // The branches differ only in the writer map, counter map and Create
                        // method they use. All nine named kinds are handled; a value outside them,
                        // such as one cast from an int, is dequeued and discarded.
                        if (entry.Key == VBLEntryType.AgentInventory) {
                            var content = entry.Value;
                            if (!_inventoryWriters.TryGetValue(content.Key, out var writer))
                                writer = CreateInventoryWriter(content.Key);
                            writer.WriteLine(content.Value);
                            // For example, the 2,000,000th inventory line for an instrument
                            // flushes that instrument's inventory file and no other.
                            long cnt = _inventoryWriteCnt[content.Key] + 1;
                            _inventoryWriteCnt[content.Key] = cnt;
                            if (cnt % flushFreq == 0) {
                                writer.Flush();
                            }
                        }
                        else if (entry.Key == VBLEntryType.OpenOrders) {
                            var content = entry.Value;
                            if (!_openOrdersWriters.TryGetValue(content.Key, out var writer))
                                writer = CreateOpenOrdersWriter(content.Key);
                            writer.WriteLine(content.Value);
                            long cnt = _openOrdersWriteCnt[content.Key] + 1;
                            _openOrdersWriteCnt[content.Key] = cnt;
                            if (cnt % flushFreq == 0) {
                                writer.Flush();
                            }
                        }
                        else if (entry.Key == VBLEntryType.Agent) {
                            var content = entry.Value;
                            if (!_agentWriters.TryGetValue(content.Key, out var writer))
                                writer = CreateAgentWriter(content.Key);
                            writer.WriteLine(content.Value);
                            long cnt = _agentWriteCnt[content.Key] + 1;
                            _agentWriteCnt[content.Key] = cnt;
                            if (cnt % flushFreq == 0) {
                                writer.Flush();
                            }
                        }
                        else if (entry.Key == VBLEntryType.TOB) {
                            var content = entry.Value;
                            if (!_mdWriters.TryGetValue(content.Key, out var writer))
                                writer = CreateMDWriter(content.Key);
                            writer.WriteLine(content.Value);
                            long cnt = _mdWriteCnt[content.Key] + 1;
                            _mdWriteCnt[content.Key] = cnt;
                            if (cnt % flushFreq == 0) {
                                writer.Flush();
                            }
                        }
                        else if (entry.Key == VBLEntryType.OrderBook) {
                            var content = entry.Value;
                            if (!_bookWriters.TryGetValue(content.Key, out var writer))
                                writer = CreateBookWriter(content.Key);
                            writer.WriteLine(content.Value);
                            long cnt = _bookWriteCnt[content.Key] + 1;
                            _bookWriteCnt[content.Key] = cnt;
                            if (cnt % flushFreq == 0) {
                                writer.Flush();
                            }
                        }
                        else if (entry.Key == VBLEntryType.MarketOrders) {
                            var content = entry.Value;
                            if (!_marketOrders.TryGetValue(content.Key, out var writer))
                                writer = CreateMarketOrderWriter(content.Key);
                            writer.WriteLine(content.Value);
                            long cnt = _marketOrdersWriteCnt[content.Key] + 1;
                            _marketOrdersWriteCnt[content.Key] = cnt;
                            if (cnt % flushFreq == 0) {
                                writer.Flush();
                            }
                        }
                        else if (entry.Key == VBLEntryType.MarketMaker) {
                            var content = entry.Value;
                            if (!_MarketMakerState.TryGetValue(content.Key, out StreamWriter writer))
                                writer = CreateMarketMakerStateWriter(content.Key);
                            writer.WriteLine(content.Value);
                            long cnt = _MarketMakerStateCnt[content.Key] + 1;
                            _MarketMakerStateCnt[content.Key] = cnt;
                            if (cnt % flushFreq == 0) {
                                writer.Flush();
                            }
                        }
                        else if (entry.Key == VBLEntryType.IntradayParam) {
                            var content = entry.Value;
                            // The instrument of the first IntradayParam entry decides the file
                            // name. Later entries for any instrument reuse this writer and one
                            // shared counter.
                            if (_intradayParamWriter == null)
                                CreateIntradayParamWriter(content.Key);
                            _intradayParamWriter.WriteLine(content.Value);
                            long cnt = ++_intradayParamCnt;
                            if (cnt % flushFreq == 0) {
                                _intradayParamWriter.Flush();
                            }
                        }
                        else if (entry.Key == VBLEntryType.FundamentalInst) {
                            KeyValuePair<IInstrument, string> content = entry.Value;
                            if (!_fundamentalInsts.TryGetValue(content.Key, out StreamWriter writer))
                                writer = CreateFundamentalInstitutionParameterWriter(content.Key);
                            writer.WriteLine(content.Value);
                            long cnt = _fundamentalInstsWriteCnt[content.Key] + 1;
                            _fundamentalInstsWriteCnt[content.Key] = cnt;
                            if (cnt % flushFreq == 0) {
                                writer.Flush();
                            }
                        }
                    }

                    // Waits three seconds between passes, so a new entry can sit queued that long.
                    // Shutdown is checked only here, once the queue is empty.
                    System.Threading.Thread.Sleep(3000);
                    if (_inboundLogs.Count == 0 && _shuttingDown) _running = false;
                }
                catch (System.Exception ex) {
                    System.Console.WriteLine(ex);
                    // Stopping here ends the loop so the writers below are still flushed and
                    // closed.
                    _shuttingDown = true;
                    _running = false;
                }
            }

            // Once the loop ends, whether through shutdown or an exception, every open file is
            // flushed and closed, releasing its handle.
            foreach (var writer in _inventoryWriters.Values) {
                writer.Flush();
                writer.Close();
            }
            foreach (var writer in _agentWriters.Values) {
                writer.Flush();
                writer.Close();
            }
            foreach (var writer in _mdWriters.Values) {
                writer.Flush();
                writer.Close();
            }
            foreach (var writer in _bookWriters.Values) {
                writer.Flush();
                writer.Close();
            }
            foreach (var writer in _marketOrders.Values) {
                writer.Flush();
                writer.Close();
            }
            foreach (var writer in _openOrdersWriters.Values) {
                writer.Flush();
                writer.Close();
            }
            foreach (var writer in _MarketMakerState.Values) {
                writer.Flush();
                writer.Close();
            }
            foreach (var writer in _fundamentalInsts.Values) {
                writer.Flush();
                writer.Close();
            }
            // Null when no IntradayParam entry ever arrived.
            if (_intradayParamWriter != null) {
                _intradayParamWriter.Flush();
                _intradayParamWriter.Close();
            }
            // Set last, so a caller that sees Completed as true knows every file has been closed.
            _completed = true;
        }

        /// <summary>
        /// Unlike the other Create methods, this one uses the StreamWriter's default encoding and
        /// buffer size.
        /// </summary>
        private StreamWriter CreateMarketMakerStateWriter(IInstrument inst) {
            StreamWriter writer = new StreamWriter(LoggerSettings.Instance.LoggerDirectory + Path.DirectorySeparatorChar + inst.UniqueId + "-MarketMakerState.csv");
            _MarketMakerState.Add(inst, writer);
            _MarketMakerStateCnt[inst] = 0;
            writer.WriteLine("AgentName,Nanos,DateTime,bestBid,bestAsk,inventory,bestBidXOwn,bestAskXOwn,combinedInv,volatility,avoidCross");
            return writer;
        }

        private StreamWriter CreateInventoryWriter(IInstrument inst) {
            // The append argument is false, so a file left by an earlier run is overwritten. Every
            // file gets its header line before any data.
            var writer = new StreamWriter(LoggerSettings.Instance.LoggerDirectory + Path.DirectorySeparatorChar + inst.UniqueId + "-inventory.csv",false, System.Text.Encoding.UTF8, BufferSize);
            _inventoryWriters.Add(inst, writer);
            _inventoryWriteCnt[inst] = 0;
            writer.WriteLine("AgentName,Nanos,DateTime,Inventory");
            return writer;
        }

        private StreamWriter CreateOpenOrdersWriter(IInstrument inst) {
            var writer = new StreamWriter(LoggerSettings.Instance.LoggerDirectory + Path.DirectorySeparatorChar + inst.UniqueId + "-OpenOrders.csv", false, System.Text.Encoding.UTF8, BufferSize);
            _openOrdersWriters.Add(inst, writer);
            _openOrdersWriteCnt[inst] = 0;
            writer.WriteLine("AgentName,Nanos,DateTime,AgentBestBidQty,AgentBestBid,AgentBestAsk,AgentBestAskQty");
            return writer;
        }

        private StreamWriter CreateAgentWriter(IInstrument inst) {
            var writer = new StreamWriter(LoggerSettings.Instance.LoggerDirectory + Path.DirectorySeparatorChar + inst.UniqueId + "-agents.csv", false, System.Text.Encoding.UTF8, BufferSize);
            _agentWriters.Add(inst, writer);
            _agentWriteCnt[inst] = 0;
            writer.WriteLine("AgentName,Nanos,DateTime,Pos,PL,Vol,CashValue");
            return writer;
        }

        private StreamWriter CreateMDWriter(IInstrument inst) {
            var writer = new StreamWriter(LoggerSettings.Instance.LoggerDirectory + Path.DirectorySeparatorChar + inst.UniqueId + "-TOB.csv", false, System.Text.Encoding.UTF8, BufferSize);
            _mdWriters.Add(inst, writer);
            _mdWriteCnt[inst] = 0;
            writer.WriteLine("Nanos,DateTime,BestBidNum,BestBidQty,BestBidPrice,BestAskPrice,BestAskQty,BestAskNum");
            return writer;
        }

        /// <summary>
        /// Names ten levels per side, bids before asks, each as a price column then a quantity
        /// column. Run writes lines exactly as given, so OrderBook lines must follow this column
        /// order.
        /// </summary>
        private StreamWriter CreateBookWriter(IInstrument inst) {
            var writer = new StreamWriter(LoggerSettings.Instance.LoggerDirectory + Path.DirectorySeparatorChar + inst.UniqueId + "-OrderBook.csv", false, System.Text.Encoding.UTF8, BufferSize);
            _bookWriters.Add(inst, writer);
            _bookWriteCnt[inst] = 0;
            var header = "Nanos,DateTime" +
                         ",Bid1,Bid1Qty,Bid2,Bid2Qty,Bid3,Bid3Qty,Bid4,Bid4Qty,Bid5,Bid5Qty" +
                         ",Bid6,Bid6Qty,Bid7,Bid7Qty,Bid8,Bid8Qty,Bid9,Bid9Qty,Bid10,Bid10Qty" +
                         ",Ask1,Ask1Qty,Ask2,Ask2Qty,Ask3,Ask3Qty,Ask4,Ask4Qty,Ask5,Ask5Qty" +
                         ",Ask6,Ask6Qty,Ask7,Ask7Qty,Ask8,Ask8Qty,Ask9,Ask9Qty,Ask10,Ask10Qty,";
            writer.WriteLine(header);
            return writer;
        }

        private StreamWriter CreateMarketOrderWriter(IInstrument inst) {
            var writer = new StreamWriter(
                LoggerSettings.Instance.LoggerDirectory + Path.DirectorySeparatorChar + inst.UniqueId +
                "-MarketOrders.csv", false, System.Text.Encoding.UTF8, BufferSize);
            _marketOrders.Add(inst, writer);
            _marketOrdersWriteCnt[inst] = 0;
            var header = "Nanos,DateTime,Agent,Action,Inst,Side,OrderQty,OrderPrice,FilledQty,AvgPrice,TimeInForce,OrderID,Method,Param,Comment";
            writer.WriteLine(header);
            return writer;
        }

        /// <summary>
        /// The name comes from the instrument's SecurityExchange with no dash; for example, an
        /// exchange value "EX" gives EXAgentParameterUpdates.csv. The method also stores the writer
        /// and resets the shared counter.
        /// </summary>
        private StreamWriter CreateIntradayParamWriter(IInstrument inst) {
            var writer = new StreamWriter(
                LoggerSettings.Instance.LoggerDirectory + Path.DirectorySeparatorChar + inst.SecurityExchange +
                "AgentParameterUpdates.csv", false, System.Text.Encoding.UTF8, BufferSize);
            _intradayParamWriter = writer;
            _intradayParamCnt = 0;
            var header = "Nanos,DateTime,Agent,lookback,triggerSec,stopMultiplier,parameter";
            writer.WriteLine(header);
            return writer;
        }

        private StreamWriter CreateFundamentalInstitutionParameterWriter(IInstrument inst) {
            var writer = new StreamWriter(
                LoggerSettings.Instance.LoggerDirectory + Path.DirectorySeparatorChar + inst.UniqueId +
                "-FundamentalInstsLog.csv", false, System.Text.Encoding.UTF8, BufferSize);
            _fundamentalInsts.Add(inst, writer);
            _fundamentalInstsWriteCnt[inst] = 0;
            var header = "Nanos,DateTime,Agent,price,fundamentalPrice,pctDiff,dividend,priceToDividendRatio,threshold";
            writer.WriteLine(header);
            return writer;
        }

        /// <summary>
        /// Turns false only after the empty pass that follows Shutdown, or after an exception.
        /// Completed turns true later, once the files are closed.
        /// </summary>
        public bool Running => _running;

        public bool Completed => _completed;

        /// <summary>
        /// Only raises a flag. The thread acts on it after its next sleep, and callers can wait on
        /// Completed to know the files are closed.
        /// </summary>
        public void Shutdown() {
            _shuttingDown = true;
        }

        /// <summary>
        /// Dropped without notice once Shutdown has been called. Otherwise the line is written
        /// verbatim later, so callers must build the CSV row themselves.
        /// </summary>
        public void EnqueueMessage(VBLEntryType entryType, IInstrument inst, string msg) {
            if (_shuttingDown) return;
            KeyValuePair<IInstrument, string> payload = new KeyValuePair<IInstrument, string>(inst, msg);
            _inboundLogs.Enqueue(new KeyValuePair<VBLEntryType, KeyValuePair<IInstrument, string>>(entryType, payload));
        }

    }
}
