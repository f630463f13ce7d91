using WELVORO.Core.Futures;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// The futures contract monitor's construction, its subscriptions' state and the contract
/// resolution each refresh leaves: the broker's contract, its roll recommendation and where the
/// contract stands on the exchange's (Chicago) date.
/// </summary>
public sealed partial class LiveFuturesContractMonitor
{
    /// <summary>One timeout covers a refresh's contract and roll lookups.</summary>
    private static readonly TimeSpan ContractRefreshTimeout = TimeSpan.FromSeconds(15);

    public LiveFuturesContractMonitor(ILiveBrokerFuturesContractSource? source, ILogger<LiveFuturesContractMonitor> logger)
    {
        this.source = source;
        this.logger = logger;
        clock = new SystemClock();
    }

    private static LiveFuturesContractResolution ResolveContractState(
        FuturesContractSpec spec,
        FuturesRollRecommendation? recommendation,
        DateOnly exchangeToday) =>
        new(spec, recommendation, spec.IsExpired(exchangeToday), spec.DaysToExpiry(exchangeToday), recommendation?.RollDue == true);

    /// <summary>The time source of the refresh stamps.</summary>
    private interface IClock
    {
        DateTimeOffset GetUtcNow();
    }

    private sealed class SystemClock : IClock
    {
        public DateTimeOffset GetUtcNow() => TimeProvider.System.GetUtcNow();
    }

    /// <summary>One monitored contract: its source and symbol, the last resolution and when it was refreshed.</summary>
    private sealed class MonitoredContract(ILiveBrokerFuturesContractSource? source, string symbol, Func<Task>? onUpdated)
    {
        /// <summary>1 while a refresh runs; set and cleared with Interlocked.</summary>
        public int RefreshInFlight;

        public ILiveBrokerFuturesContractSource? Source { get; } = source;
        public string Symbol { get; } = symbol;
        public Func<Task>? OnUpdated { get; } = onUpdated;
        public LiveFuturesContractResolution? Resolution { get; set; }
        public DateTime? RefreshedAtUtc { get; set; }
    }
}

/// <summary>A live futures contract as the broker resolves it, and whether it has expired or is due to roll.</summary>
public sealed record LiveFuturesContractResolution(
    FuturesContractSpec Contract,
    FuturesRollRecommendation? Roll,
    bool Expired,
    int? DaysToExpiry,
    bool RollDue);
