/*
 * Records live market depth to disk. StartAsync groups the enabled symbols by provider, opens one
 * broker client for each provider, resolves each symbol's id and subscribes its depth, plus its
 * trade prints when the client offers them. The client event handlers only wrap each snapshot or
 * print in a RecordedEvent and push it into a bounded channel, so broker callbacks never touch
 * files. A single background WriteLoopAsync drains that channel and hands each event to its
 * SymbolRecorder, which writes to the file of the current UTC day; the loop also runs retention
 * and logs counters now and then. StopAsync must follow StartAsync: it detaches the handlers and
 * disposes the clients, waits for the write loop, and only then closes the files.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Data.MarketDepth;

namespace WELVORO.Api.Services;

/// <summary>
/// The recording session's run core: one live broker client a venue, its depth (and, where the client streams
/// them, trade prints) subscribed for each recorded symbol, queued and written to one daily recording file a symbol.
/// </summary>
public sealed partial class MarketDepthRecordingService
{
    private sealed partial class RecordingSession
    {
        /// <summary>
        /// Each client is kept with the exact delegate instances attached to it, because StopAsync
        /// can only unsubscribe those same delegates.
        /// </summary>
        private readonly List<(ILiveBrokerClient Client, EventHandler<DepthSnapshot> Depth, EventHandler<TradePrintBatch> Trades)> _clients = [];

        public RecordingSession(MarketDepthRecordingService service, MarketDepthRecordingConfigDto config)
        {
            _service = service;
            _config = config;
            _cancellation = new CancellationTokenSource();
            // Only WriteLoopAsync reads the channel, hence SingleReader. The MaxQueuedEvents
            // capacity caps memory when the disk falls behind; events past it are counted as
            // dropped instead of blocking the broker's callback.
            _events = Channel.CreateBounded<RecordedEvent>(new BoundedChannelOptions(MaxQueuedEvents) { SingleReader = true });
            _pendingWrites = new ConcurrentQueue<PendingWrite>();
            _recorders = new Dictionary<string, SymbolRecorder>(StringComparer.Ordinal);
            _targets = [];
            _tasks = [];
            _startedAtUtc = DateTime.UtcNow;
            // MinValue makes the first maintenance pass apply retention at once, while the status
            // log counts from the session start and so first fires one interval later.
            _lastRetentionUtc = DateTime.MinValue;
            _lastStatusUtc = _startedAtUtc;
        }

        public DateTime StartedAtUtc => _startedAtUtc;
        /// <summary>
        /// The counters are updated with Interlocked from the writer and broker threads, so reads
        /// go through Interlocked.Read to get whole 64-bit values.
        /// </summary>
        public long EventsWritten => Interlocked.Read(ref _eventsWritten);
        public long EventsDropped => Interlocked.Read(ref _eventsDropped);
        public long EventsRejected => Interlocked.Read(ref _eventsRejected);
        private ILogger Logger => _service.Logger;

        /// <summary>
        /// Matches the provider exactly and the symbol case-insensitively, so "aapl" finds a target
        /// configured as "AAPL"; null when nothing matches.
        /// </summary>
        public RecordingTarget? FindTarget(string provider, string symbol) =>
            _targets.FirstOrDefault(target => target.Provider == provider && string.Equals(target.Symbol, symbol, StringComparison.OrdinalIgnoreCase));

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            foreach (var venue in _config.Symbols.Where(symbol => symbol.Enabled).GroupBy(symbol => symbol.Provider))
            {
                var client = _service.CreateClient(venue.Key);
                // A client without a depth stream cannot feed the recorder, so it is disposed
                // before the throw; it was never added to _clients.
                if (client is not ILiveBrokerDepthStream depthStream)
                {
                    client.Dispose();
                    throw new InvalidOperationException($"The '{venue.Key}' client streams no market depth.");
                }

                // Maps the broker's numeric symbol id back to its recorder; the handlers ignore
                // any id not in the map, including events that arrive before the symbol is
                // registered below.
                var bySymbolId = new Dictionary<long, SymbolRecorder>();
                EventHandler<DepthSnapshot> onDepth = (_, snapshot) =>
                {
                    if (bySymbolId.TryGetValue(snapshot.SymbolId, out var recorder))
                        Enqueue(new RecordedEvent(recorder, snapshot, null, DateTime.UtcNow));
                };
                EventHandler<TradePrintBatch> onTrades = (_, batch) =>
                {
                    if (bySymbolId.TryGetValue(batch.SymbolId, out var recorder))
                        foreach (var print in batch.Prints)
                            Enqueue(new RecordedEvent(recorder, null, print, DateTime.UtcNow));
                };
                // Added before ConnectAsync so that StopAsync still disposes this client when
                // connecting or a later subscription throws.
                _clients.Add((client, onDepth, onTrades));
                await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
                // Handlers are attached before subscribing, so the first snapshot after a
                // subscription is not missed.
                depthStream.DepthUpdated += onDepth;
                if (client is ILiveBrokerTradePrintStream tradeStream)
                    tradeStream.TradePrintsReceived += onTrades;

                foreach (var requested in venue)
                {
                    // An unknown symbol aborts the whole start; the clients set up so far stay in
                    // _clients for StopAsync to release.
                    var symbolId = await client.GetSymbolIdAsync(requested.Symbol, cancellationToken).ConfigureAwait(false)
                        ?? throw new InvalidOperationException($"'{requested.Symbol}' is not known to {venue.Key}.");
                    var target = new RecordingTarget(venue.Key, requested.Symbol, symbolId, _service.SymbolDirectory(venue.Key, requested.Symbol));
                    // _config.Levels goes to both the recorder's file header and the depth
                    // subscription, so the header's level count matches the subscribed depth.
                    var recorder = new SymbolRecorder(target, _config.Levels);
                    _targets.Add(target);
                    _recorders[venue.Key + "|" + requested.Symbol] = recorder;
                    bySymbolId[symbolId] = recorder;
                    await depthStream.SubscribeDepthAsync(symbolId, _config.Levels, cancellationToken).ConfigureAwait(false);
                    if (client is ILiveBrokerTradePrintStream trades)
                        await trades.SubscribeTradePrintsAsync(symbolId, cancellationToken).ConfigureAwait(false);
                }
            }

            _tasks.Add(Task.Run(() => WriteLoopAsync(_cancellation.Token)));
        }

        public async Task StopAsync()
        {
            // Cancelling first ends the write loop's wait. Completing the writer makes any later
            // Enqueue fail, and those events count as dropped.
            _cancellation.Cancel();
            _events.Writer.TryComplete();
            foreach (var (client, onDepth, onTrades) in _clients)
            {
                if (client is ILiveBrokerDepthStream depthStream)
                    depthStream.DepthUpdated -= onDepth;
                if (client is ILiveBrokerTradePrintStream tradeStream)
                    tradeStream.TradePrintsReceived -= onTrades;
                client.Dispose();
            }

            _clients.Clear();
            // The recorders are disposed only after the write loop has finished, so no write
            // reaches a closed file.
            await Task.WhenAll(_tasks).ConfigureAwait(false);
            foreach (var recorder in _recorders.Values)
                recorder.Dispose();
            _cancellation.Dispose();
        }

        private void Enqueue(RecordedEvent recorded)
        {
            // TryWrite never waits: it fails when the channel is full or already completed, and
            // such an event counts as dropped instead of queued.
            if (_events.Writer.TryWrite(recorded))
                Interlocked.Increment(ref _eventsQueued);
            else
                Interlocked.Increment(ref _eventsDropped);
        }

        /// <summary>Drains the queue in batches, writes each event to its symbol's file, then flushes the touched files.</summary>
        private async Task WriteLoopAsync(CancellationToken cancellationToken)
        {
            try
            {
                // WaitToReadAsync returns false once the writer is completed and the channel is
                // empty, which ends the loop normally; cancellation ends it through the catch
                // below.
                while (await _events.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Moves at most about 1,000 events per pass, so flushing and maintenance still
                    // happen regularly while events keep arriving.
                    while (_pendingWrites.Count < 1_000 && _events.Reader.TryRead(out var recorded))
                        _pendingWrites.Enqueue(new PendingWrite(recorded));
                    // Collects each recorder written in this batch, so each file is flushed once
                    // per batch and not once per event.
                    var touched = new HashSet<SymbolRecorder>();
                    while (_pendingWrites.TryDequeue(out var pending))
                    {
                        // Only the exception types caught below mark a single event as rejected
                        // and let the loop go on; any other exception leaves the loop and faults
                        // its task.
                        try
                        {
                            pending.Event.Recorder.Write(pending.Event);
                            touched.Add(pending.Event.Recorder);
                            Interlocked.Increment(ref _eventsWritten);
                        }
                        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or InvalidOperationException or IOException)
                        {
                            Interlocked.Increment(ref _eventsRejected);
                            Logger.LogDebug(exception, "Rejected a market depth event of {Symbol}.", pending.Event.Recorder.Target.Symbol);
                        }
                    }

                    foreach (var recorder in touched)
                        recorder.Flush();
                    // Called after every batch, but RunMaintenance acts at most once per interval.
                    RunMaintenance();
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void RunMaintenance()
        {
            var now = DateTime.UtcNow;
            // Retention runs only when RetentionDays is set. With 30 days, DeleteExpiredFiles gets
            // a cutoff 30 days before the current UTC date.
            if (_config.RetentionDays is { } days && now - _lastRetentionUtc >= CanonicalRetentionMaintenanceInterval)
            {
                _lastRetentionUtc = now;
                DeleteExpiredFiles(DateOnly.FromDateTime(now).AddDays(-days));
            }

            // Uses the retention interval too, so counters are logged at most once per interval,
            // and only while batches keep arriving, since the write loop is what calls this.
            if (now - _lastStatusUtc >= CanonicalRetentionMaintenanceInterval)
            {
                _lastStatusUtc = now;
                Logger.LogInformation("Market depth recording: {Written} written, {Dropped} dropped, {Rejected} rejected of {Queued} queued.",
                    EventsWritten, EventsDropped, EventsRejected, Interlocked.Read(ref _eventsQueued));
            }
        }
    }

    /// <summary>
    /// The session's handlers set exactly one of Depth or Trade. ReceivedUtc is the local arrival
    /// time, and it picks the day file.
    /// </summary>
    private readonly record struct RecordedEvent(SymbolRecorder Recorder, DepthSnapshot? Depth, TradePrint? Trade, DateTime ReceivedUtc);

    private readonly record struct PendingWrite(RecordedEvent Event);

    /// <summary>One recorded symbol: its folder and the daily file being written.</summary>
    private sealed class RecordingTarget(string provider, string symbol, long symbolId, string directory)
    {
        public string Provider { get; } = provider;
        public string Symbol { get; } = symbol;
        public long SymbolId { get; } = symbolId;
        public string Directory { get; } = directory;
        /// <summary>
        /// Owned by the SymbolRecorder, which swaps it at each UTC day change and clears it on
        /// Dispose.
        /// </summary>
        public MarketDepthRecordingWriter? ActiveFile { get; set; }
    }

    /// <summary>Writes one symbol's events, opening a new daily file when the UTC day changes.</summary>
    private sealed class SymbolRecorder(RecordingTarget target, int levels) : IDisposable
    {
        public RecordingTarget Target => target;

        public void Write(RecordedEvent recorded)
        {
            // The file day follows the UTC arrival time: an event received at 23:59:59 UTC goes to
            // that day's file, and one received at 00:00:00 goes to the next day's.
            var date = DateOnly.FromDateTime(recorded.ReceivedUtc);
            var writer = target.ActiveFile;
            if (writer is null || writer.Date != date)
            {
                // The last book of the closing file is taken before that file is disposed, so it
                // can seed the new file.
                var book = writer?.GetBook();
                writer?.Dispose();
                // The header is fixed when the file opens: its SizeScale comes from the day's
                // first event, taken from the depth, else the trade, else 1.
                writer = MarketDepthRecordingWriter.Open(MarketDepthRecordingPaths.GetFilePath(target.Directory, date), new MarketDepthRecordingHeader
                {
                    Provider = target.Provider,
                    Symbol = target.Symbol,
                    PriceScale = MarketDepthRecordingFormat.PriceScaleForTick(null),
                    Levels = levels,
                    Date = date,
                    SizeScale = recorded.Depth?.SizeScale ?? recorded.Trade?.SizeScale ?? 1,
                    CreatedUnixMilliseconds = new DateTimeOffset(recorded.ReceivedUtc).ToUnixTimeMilliseconds()
                });
                target.ActiveFile = writer;
                // When the day's first event is a trade, the carried book is written first,
                // restamped to that event's time, so the new file still opens with a book. A depth
                // event needs no carry because it is written as the book right after.
                if (book is not null && recorded.Depth is null)
                    writer.WriteRolloverSnapshot(book with { TimestampUnixMilliseconds = new DateTimeOffset(recorded.ReceivedUtc).ToUnixTimeMilliseconds() });
            }

            if (recorded.Depth is { } depth)
                writer.WriteBook(depth);
            else if (recorded.Trade is { } trade)
                writer.WriteTrade(trade);
        }

        public void Flush() => target.ActiveFile?.Flush();

        public void Dispose()
        {
            target.ActiveFile?.Dispose();
            // Cleared so that a later Write opens a fresh file instead of using the disposed
            // writer.
            target.ActiveFile = null;
        }
    }
}
