using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
#region Nested Types

    /// <summary>
    /// Cancellable operation runner that reports completion and faults to its coordinator.
    /// </summary>
    private sealed partial class InFlightLoad<T0> : sy
    {
        /// <summary>
        /// Runs one attempt of the operation under <paramref name="attemptCts"/>, which is
        /// disposed when the attempt ends.
        /// </summary>
        /// <param name="attemptCts">Cancellation source owned by this attempt.</param>
        private async Task<T0> RunAttemptAsync(CancellationTokenSource attemptCts)
        {
            bool faulted = false;
            try
            {
                attemptCts.Token.ThrowIfCancellationRequested();
                T0 result = await afh(attemptCts.Token).ConfigureAwait(false);
                afg.A();
                // Checked again after the await so that a result finishing after cancellation is
                // never passed to afi.
                attemptCts.Token.ThrowIfCancellationRequested();
                if (!afg.a(this))
                    throw new OperationCanceledException(attemptCts.Token);
                afi(result);
                return result;
            }
            catch (OperationCanceledException oce)
            {
                // A cancellation is reported as a fault unless afn is nonzero and the exception
                // carries the afl token; any other cancellation, including one raised on another
                // token, counts as a fault.
                faulted = Volatile.Read(ref afn) == 0 || oce.CancellationToken != afl;
                throw;
            }
            catch
            {
                faulted = true;
                throw;
            }
            finally
            {
                // The nested finally blocks keep the order afj, then afg.A, then Dispose; if afj
                // throws, its exception replaces the original and the attempt is still reported as
                // faulted.
                try
                {
                    afj(this);
                }
                catch
                {
                    faulted = true;
                    throw;
                }
                finally
                {
                    // afg.A(this, faulted) runs even when afj throws, and the token source is
                    // disposed even when reporting throws.
                    try
                    {
                        afg.A(this, faulted);
                    }
                    finally
                    {
                        attemptCts.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Waits for the running operation; a faulted or cancelled operation is reported
        /// before the exception propagates.
        /// </summary>
        /// <param name="cancellationToken">Stops waiting without stopping the operation.</param>
        private async Task<T0> WaitForOperationAsync(CancellationToken cancellationToken)
        {
            Task<T0> operation = B();
            try
            {
                return await operation.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // If only the caller's token stopped the wait, the operation is neither faulted
                // nor cancelled, so nothing is reported and it keeps running.
                if (operation.IsFaulted)
                {
                    // Reading Exception marks the fault as observed, so the failed task does not
                    // raise TaskScheduler.UnobservedTaskException.
                    _ = operation.Exception;
                    afg.B(this);
                }
                else if (operation.IsCanceled)
                {
                    afg.B(this);
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Resumable bar cursor.
    /// </summary>
    private sealed class BarCursor(List<Bar> bars)
    {
        public List<Bar> Bars { get; } = bars;

        /// <summary>
        /// Index of the next bar to return.
        /// </summary>
        public int NextIndex { get; set; }
    }

    /// <summary>
    /// Quote snapshot carrying the raw source bid/ask, the adjusted bid/ask, the source
    /// sequence and the pricing recipe.
    /// </summary>
    private readonly record struct QueuedQuote(
        DateTime Time,
        decimal RawBid,
        decimal RawAsk,
        decimal Bid,
        decimal Ask,
        long Sequence,
        string Recipe);
    /// <summary>
    /// The observed values start as null; only the minimum, close and source are set at
    /// construction.
    /// </summary>
    private sealed class TimeframeResolution { public long MinimumObservationNanoseconds; public long? ObservedMinimumNanoseconds; public long SessionCloseNanoseconds; public long? ObservedSessionCloseNanoseconds; public string? Source; public TimeframeResolution(long sinceNs, long closeNs, string source) { MinimumObservationNanoseconds = sinceNs; SessionCloseNanoseconds = closeNs; Source = source; } }

    /// <summary>
    /// Read-only bar cursor held per symbol by the runtime map.
    /// </summary>
    private sealed class SymbolCursor(IReadOnlyList<Bar> bars)
    {
        public IReadOnlyList<Bar> Bars { get; } = bars;

        public int NextIndex;
    }

    /// <summary>
    /// Runtime symbol topology. The ordered symbol list is cached and reset on every change.
    /// </summary>
    private sealed class RuntimeMap
    {
        /// <summary>
        /// Null means stale; every Add and Remove clears it, and the next read rebuilds it.
        /// </summary>
        private SymbolConfig[]? _orderedSymbols;

        /// <summary>
        /// Topology version; incremented on every change.
        /// </summary>
        public int Version { get; private set; }
        /// <summary>
        /// Referenced symbols in deterministic ordinal order.
        /// </summary>
        public SymbolConfig[] OrderedSymbols => _orderedSymbols ??= System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(_configs.Values, static config => config.Symbol.ToString(), StringComparer.Ordinal));
        /// <summary>
        /// Live cursors by symbol.
        /// </summary>
        public Dictionary<Symbol, SymbolCursor> Cursors => _cursors;
        /// <summary>
        /// Per-symbol timeframe map.
        /// </summary>
        public Dictionary<Symbol, Timeframe> Timeframes => _timeframes;
        /// <summary>
        /// Adds a symbol and publishes a new version.
        /// </summary>
        public void Add(SymbolConfig config, IReadOnlyList<Bar> bars)
        { _configs.Add(config.Symbol, config); Cursors.Add(config.Symbol, new SymbolCursor(bars)); Timeframes.Add(config.Symbol, Timeframe.Minute); _orderedSymbols = null; Version++; }
        /// <summary>
        /// Removes a symbol and publishes a new version.
        /// </summary>
        public void Remove(Symbol symbol)
        { _configs.Remove(symbol); Cursors.Remove(symbol); Timeframes.Remove(symbol); _orderedSymbols = null; Version++; }
        /// <summary>
        /// Add fails on a duplicate symbol here, before the cursor and timeframe maps change, so
        /// the three maps stay keyed alike.
        /// </summary>
        private readonly Dictionary<Symbol, SymbolConfig> _configs = [ ];
        private readonly Dictionary<Symbol, SymbolCursor> _cursors = [ ];
        private readonly Dictionary<Symbol, Timeframe> _timeframes = [ ];
    }

    private sealed partial class PendingFuturesExecution
    {
        private readonly IHistoricalExecutionQuoteSource Source;
        private HistoricalExecutionQuote PreviousQuote;
        private readonly List<(DateTime Start, DateTime Close)> BufferedCloses = [ ];
        public Q LastDisposition;
        public bool LastReserved;
        public DateTime LastPreviousClose;
        public DateTime LastClose;

        public PendingFuturesExecution(IReadOnlyList<Bar> bars, IHistoricalExecutionQuoteSource source) { Bars = bars; Source = source; }

        public long MinimumObservationNanoseconds { get; set; }

        public IReadOnlyList<Bar> Bars { get; }
    }
#endregion

}
