using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using WELVORO.Core.Events;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine;

/// <summary>
/// The engine's run state: the fields the class reads and resets.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    // Per-loader state shared by every engine built on the same data loader.
    private static readonly ConditionalWeakTable<IDataLoader, LoaderSharedState> yq = new();
    private static readonly ConditionalWeakTable<IDataLoader, DataPreparationTracker> yr = new();

    private readonly IDataLoader we;
    private readonly IEventBus wf;
    private readonly ILogger<BacktestEngine>? wg;
    private readonly IPositionManager wh;
    private readonly EquityCurve wi;
    private readonly OrderManager wj;
    private readonly LoaderSharedState ys;
    private readonly DataPreparationTracker yt;

    // Continuous futures: execution state per symbol, roll records, roll leg groups, warnings and
    // the auto-roll decision of the run.
    private readonly Dictionary<Symbol, ContinuousFuturesPriceMap> vy = new();
    private readonly List<ContinuousFuturesRollRecord> vz = new();
    private readonly Dictionary<long, long> wa = new();
    private readonly List<string> wb = new();
    private ContinuousFuturesAutoRollResolution? wc;

    private object? vx;
    private Func<string, string, decimal, DateTime, decimal>? yd;
    private Func<string, string, decimal, DateTime, decimal>? ye;

    // Consolidator registrations, bar history and per-symbol timeframes.
    private readonly List<(Symbol Symbol, Timeframe Timeframe)> wk = new();
    private readonly Dictionary<Symbol, List<Bar>> wl = new();
    private readonly Dictionary<Symbol, Bar> wm = new();
    private readonly Dictionary<(Symbol Symbol, Timeframe Timeframe), BarConsolidator> wn = new();
    private readonly Dictionary<Symbol, decimal> wo = new();
    private readonly HashSet<Symbol> wp = new();
    private readonly Dictionary<Symbol, Timeframe> wq = new();
    private readonly Dictionary<Symbol, Timeframe> wr = new();
    private readonly Dictionary<Symbol, Bar> ws = new();
    private readonly Dictionary<Symbol, Bar> wt = new();
    private readonly HashSet<Symbol> wu = new();
    private readonly Dictionary<Symbol, IReadOnlyList<FuturesRollEvent>> wv = new();

    // Scheduled callbacks and timers.
    private readonly List<DailyCallback> ww = new();
    private readonly List<NativeTimer> wx = new();
    private readonly Dictionary<int, NativeTimer> wy = new();
    private int wz = 1;
    private int xa;

    // The run clock and run flags.
    private DateTime xb;
    private bool xc;
    private bool xd;
    private IAlgorithm? xe;
    private readonly Dictionary<Symbol, BarPeriodAlignment> xf = new();
    private DateTime xg;
    private bool xh;
    private readonly Dictionary<Symbol, SwapRates> xi = new();
    private bool xj;
    private DateTime xk = DateTime.MinValue;
    private readonly Dictionary<Symbol, MarketSchedule> xl = new();
    private readonly Dictionary<Symbol, BacktestExecutionSession> xm = new();
    private readonly List<string> xn = new();
    private DateTime? xo;
    private BacktestConfig? xp;
    private Symbol? xq;
    private bool xr;
    private string? xs;
    private DateTime? xt;
    private PriceFeedSettings xu = PriceFeedSettings.Candlestick;
    private IDisposable? xv;
    private int xw = 1;
    private readonly Dictionary<Symbol, (decimal, decimal, decimal?)> xx = new();
    private readonly HashSet<Symbol> xy = new();
    private readonly HashSet<Symbol> xz = new();
    private readonly Dictionary<Symbol, int> ya = new();
    private object? yb;
    private decimal? yc;
    private decimal yf;
    private Action<Bar>? yg;
    private readonly List<PercentageSwapValuationEvent> yh = new();
    private readonly Dictionary<string, PercentageSwapValuationEvent> yi = new(StringComparer.Ordinal);
    private readonly List<PercentageSwapValuationAudit> yj = new();
    private int yk;
    private ulong yl;
    private decimal yv;
    private decimal yw;
    private decimal yx;
    private decimal yy;
    private readonly List<TimeWeightedTradeProfitPoint> yz = new();
    private TerminalPositionAudit? zg;
    private HistoricalQuoteExecutionAudit? zr;
    private bool aag;
    private readonly List<MarketDepthReplayStatistics> aai = new();
    private readonly Dictionary<Symbol, TickQuoteQualityAudit> aaj = new();
    private readonly Dictionary<Symbol, TickQuoteQualityAudit> aak = new();
}
