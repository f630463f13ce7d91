/*
 * Writes matched-order lines to one CSV file per instrument on a dedicated background thread.
 * Callers on any thread add (instrument, line) pairs to a concurrent queue through EnqueueMessage.
 * Run is started by the private constructor of the lazily created singleton; it drains that queue,
 * opens each instrument's file with a header row on first use, and flushes periodically. Shutdown
 * only raises a flag: Run keeps draining until the queue is empty, then flushes and closes every
 * file and sets Completed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.utility;
using welvoro.logging.com.settings;

namespace welvoro.logging.com.basic {
    public sealed class MatchingEngineLogger : IRunnable {
        /// <summary>
        /// Number of lines per instrument between flushes: the 20000th, 40000th, ... lines of an
        /// instrument trigger a flush, and the rest is flushed at close.
        /// </summary>
        private int flushFreq = 20000;
        /// <summary>
        /// These maps are used only on the logging thread, in Run and CreateMELogger, so plain
        /// dictionaries serve; the queue is what callers share.
        /// </summary>
        private Dictionary<IInstrument, StreamWriter> _meLoggers = new Dictionary<IInstrument, StreamWriter>();
        private Dictionary<IInstrument, long> _meLoggersCnt = new Dictionary<IInstrument, long>();
        private ConcurrentQueue<(IInstrument, string)> _inboundLogs = new ConcurrentQueue<(IInstrument, string)>();
        
        public static MatchingEngineLogger Instance => _instance.Value;
        /// <summary>
        /// Created once, on first access to Instance, and that access also starts the logging
        /// thread.
        /// </summary>
        private static readonly Lazy<MatchingEngineLogger> _instance = new Lazy<MatchingEngineLogger>(() => new MatchingEngineLogger());
        private bool _running;
        private bool _shuttingDown;
        private bool _completed;
        private BasicLoggingThread _loggingThread;
        private long _writeCount;

        private MatchingEngineLogger() {
            _loggingThread = new BasicLoggingThread("MatchingEngineLogger", this);
            _running = true;
            _loggingThread.Start();
            Directory.CreateDirectory(LoggerSettings.Instance.LoggerDirectory);
        }

        public void Run() {
            while (_running) {
                try {
                    while (_inboundLogs.TryDequeue(out var entry)) {
                        if (!_meLoggers.TryGetValue(entry.Item1, out var writer))
                            writer = CreateMELogger(entry.Item1);
                        writer.WriteLine(entry.Item2);
                        // The indexer read works because CreateMELogger stores a count of 0 when
                        // it adds the writer.
                        long cnt = _meLoggersCnt[entry.Item1] + 1;
                        _meLoggersCnt[entry.Item1] = cnt;
                        if (cnt % flushFreq == 0) {
                            writer.Flush();
                        }
                    }

                    // Waits a second after each drained pass. Shutdown takes effect only here and
                    // only once the queue is empty, so entries queued before Shutdown are still
                    // written.
                    System.Threading.Thread.Sleep(1000);
                    if (_inboundLogs.Count == 0 && _shuttingDown) _running = false;
                }
                catch (System.Exception ex) {
                    System.Console.WriteLine(ex);
                    // Stopping here ends the loop, so no further entries are written but the
                    // files below are still flushed and closed.
                    _shuttingDown = true;
                    _running = false;
                }
            }

            foreach (var writer in _meLoggers.Values) {
                writer.Flush();
                writer.Close();
            }
            _completed = true;
        }

        private StreamWriter CreateMELogger(IInstrument inst) {
            // Opens UniqueId-MatchedOrders.csv in the logger directory; this StreamWriter
            // constructor overwrites an existing file rather than appending.
            StreamWriter writer = new StreamWriter(LoggerSettings.Instance.LoggerDirectory + Path.DirectorySeparatorChar + inst.UniqueId + "-MatchedOrders.csv");
            _meLoggers.Add(inst, writer);
            _meLoggersCnt[inst] = 0;
            writer.WriteLine("Nanos,DateTime," +
                "active_agent,active_id,active_transactTime,active_orderType,active_tif, active_side,active_orderQty,active_orderPrice, active_fillQty,active_totalFillQty,active_fillPrice,active_avgPrice,active_leavesQty," +
                "passive_agent,passive_id,passive_transactTime,passive_orderType,passive_tif,passive_side,passive_orderQty,passive_orderPrice,passive_fillQty,passive_totalFillQty,passive_fillPrice,passive_avgPrice,passive_leavesQty");
            return writer;
        }

        public bool Running => _running;

        public bool Completed => _completed;

        public void Shutdown() {
            _shuttingDown = true;
        }

        /// <summary>
        /// Entries arriving after Shutdown are dropped without notice.
        /// </summary>
        public void EnqueueMessage(IInstrument inst, string msg) {
            if (_shuttingDown) return;
            _inboundLogs.Enqueue((inst, msg));
        }

    }
}
