/*
 * Refreshes one monitored futures contract. It fetches the contract spec and then a roll
 * recommendation for its root and exchange, and resolves the contract state for the current
 * Chicago date. It notifies the subscriber only if that subscription is still the one stored under
 * its key. An atomic flag keeps refreshes of one subscription from overlapping. Failures are
 * logged and only stamp the refresh time, so any earlier resolution is kept.
 */
using WELVORO.Core.Futures;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class LiveFuturesContractMonitor
{
    private readonly ILiveBrokerFuturesContractSource? source;
    private readonly ILogger<LiveFuturesContractMonitor> logger;
    private readonly IClock clock;
    private readonly Dictionary<string, MonitoredContract> states = new(StringComparer.Ordinal);

    private async Task RefreshContractAsync(MonitoredContract subscription, string key)
    {
        var contractSource = subscription.Source;
        if (contractSource is null)
        {
            return;
        }

        // Exchange returns the previous flag, so a nonzero value means another refresh is running
        // and this call returns at once without waiting.
        if (Interlocked.Exchange(ref subscription.RefreshInFlight, 1) != 0)
        {
            return;
        }

        try
        {
            try
            {
                // Yielding hands control back to the caller before the broker calls begin.
                await Task.Yield();

                // One timeout covers both the spec call and the roll recommendation call.
                using var timeout = new CancellationTokenSource(ContractRefreshTimeout);
                var spec = await contractSource
                    .GetFuturesContractSpecAsync(subscription.Symbol, null, timeout.Token)
                    .ConfigureAwait(false);
                if (spec is null)
                {
                    logger.LogWarning(Resources.ProviderCatalog.ContractSpecMissing(), key, subscription.Symbol);
                    // A missing spec still stamps the refresh time but leaves Resolution as it
                    // was.
                    subscription.RefreshedAtUtc = clock.GetUtcNow().UtcDateTime;
                    return;
                }

                FuturesRollRecommendation? recommendation = null;
                try
                {
                    recommendation = await contractSource
                        .GetFuturesRollRecommendationAsync(spec.Root, spec.Exchange, null, timeout.Token)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || timeout.IsCancellationRequested)
                {
                    logger.LogWarning(ex, Resources.ProviderCatalog.RollRecommendationFailed(), key, spec.Root);
                }

                var now = clock.GetUtcNow().UtcDateTime;
                subscription.Resolution = ResolveContractState(
                    spec,
                    recommendation,
                    DateOnly.FromDateTime(CmeGlobexSession.ToChicago(now)));
                subscription.RefreshedAtUtc = now;

                if (states.TryGetValue(key, out var current)
                    && ReferenceEquals(current, subscription)
                    && subscription.OnUpdated is not null)
                {
                    await subscription.OnUpdated().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                subscription.RefreshedAtUtc = clock.GetUtcNow().UtcDateTime;
                logger.LogWarning(
                    ex,
                    Resources.ProviderCatalog.ContractRefreshFailed(),
                    key,
                    subscription.Symbol,
                    subscription.Resolution is null
                        ? Resources.ProviderCatalog.ResolutionMissing()
                        : Resources.ProviderCatalog.ResolutionRetained());
            }
        }
        finally
        {
            Interlocked.Exchange(ref subscription.RefreshInFlight, 0);
        }
    }
}
