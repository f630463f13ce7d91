/*
 * Declares per-symbol state holders for tick quote quality. A window summary keeps quote counts,
 * first and last quote times, and bid, ask and spread extremes. A tracker holds the symbol's
 * configuration, similar counters, an open interval, a degraded-interval flag, a list of intervals
 * and string-keyed suppressed-bar counts. Neither type contains logic; callers update the public
 * fields directly.
 */
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;
using WELVORO.Data.MarketDepth;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Portfolio;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using WELVORO.Optimization;
using System.Text.Json;
using WELVORO.Core.Futures;
using WELVORO.Engine.CorporateActions;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    private sealed partial class S
    {
        /// <summary>
        /// LastTicks passes straight through to B with no checks, so every write replaces B.
        /// </summary>
        public long LastTicks
        {
            get => B;
            set => B = value;
        }
    }

    private sealed class TickQuoteWindowStats
    {
        public long QuoteCount;
        public long DegradedQuoteCount;
        public long LastQuoteTicks;
        public DateTime? FirstQuoteUtc;
        public DateTime? LastQuoteUtc;
        /// <summary>
        /// These start as null, so null means nothing has been recorded yet rather than a price or
        /// spread of zero.
        /// </summary>
        public decimal? MinBid;
        public decimal? MaxAsk;
        public decimal? MinSpread;
        public decimal? MaxSpread;
    }

    private sealed class TickQuoteQualityTracker
    {
        private readonly SymbolConfig _config;
        public long QuoteCount;
        public long DegradedQuoteCount;
        public long LastQuoteTicks;
        public DateTime? FirstQuoteUtc;
        public DateTime? LastQuoteUtc;
        public TickQuoteQualityInterval? OpenInterval;
        public bool InDegradedInterval;
        private readonly List<TickQuoteQualityInterval> _intervals;
        private readonly Dictionary<string, long> _suppressedBars;

        /// <summary>
        /// Both collections start empty and cannot be replaced because their fields are readonly.
        /// </summary>
        public TickQuoteQualityTracker(SymbolConfig config)
        {
            _config = config;
            _intervals = new List<TickQuoteQualityInterval>();
            _suppressedBars = new Dictionary<string, long>();
        }

        public SymbolConfig Config => _config;

        /// <summary>
        /// These return the tracker's own collections, so changes made through them alter the
        /// tracker's state.
        /// </summary>
        public List<TickQuoteQualityInterval> Intervals => _intervals;

        public Dictionary<string, long> SuppressedBars => _suppressedBars;
    }
}
