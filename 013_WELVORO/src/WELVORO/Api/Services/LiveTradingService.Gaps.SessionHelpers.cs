using WELVORO.Api.Models;
using WELVORO.CTrader;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService
{
    /// <summary>
    /// The rate that turns an amount in the commission's currency into the account's:
    /// one for the account's own currency, the inverse of the account's USD rate for USD, none
    /// otherwise.
    /// </summary>
    private static decimal? ResolveCommissionConversionRate(
        string fromCurrency,
        string accountCurrency,
        string? valuationCurrency,
        decimal? accountToUsd)
    {
        if (string.Equals(fromCurrency, accountCurrency, StringComparison.Ordinal))
            return decimal.One;
        if (string.Equals(fromCurrency, "USD", StringComparison.Ordinal) && accountToUsd is > 0m)
            return decimal.One / accountToUsd.Value;
        return null;
    }

    /// <summary>The session's open live positions.</summary>
    private static IEnumerable<LivePositionDto> GetSessionLivePositions(LiveSessionEntry session)
        => session.LivePositions.Values;

    /// <summary>The factor that turns a broker amount in money digits into money: 10^-digits.</summary>
    private static decimal GetMoneyDigitsScale(int moneyDigits)
    {
        if (moneyDigits is < 0 or > 18)
            throw new InvalidDataException($"Money digits {moneyDigits} are outside 0 to 18.");
        var scale = decimal.One;
        for (var digit = 0; digit < moneyDigits; digit++)
            scale /= 10m;
        return scale;
    }

    /// <summary>A symbol with no ticker names no history.</summary>
    private static bool IsBlank(Symbol? symbol) => symbol is null || string.IsNullOrWhiteSpace(symbol.Ticker);

    /// <summary>
    /// History that comes from the broker itself (no history provider of its own, or the broker's)
    /// must match the execution venue and account.
    /// </summary>
    private static bool RequiresMatchingDataVenue(LiveSessionStartRequest request)
        => string.IsNullOrWhiteSpace(request.HistoricalDataProviderId)
            || string.Equals(request.HistoricalDataProviderId.Trim(), request.BrokerId?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Two venues serve the same data when they are one provider in one environment.</summary>
    private static bool AreVenuesCompatible(LiveVenueConnectionOptions execution, LiveVenueConnectionOptions marketData)
        => string.Equals(execution.ProviderId, marketData.ProviderId, StringComparison.OrdinalIgnoreCase)
            && execution.IsDemo == marketData.IsDemo;

    /// <summary>A setting of the request's parameters as trimmed text; null when unset.</summary>
    private static string? ResolveRequestSetting(LiveSessionStartRequest request, string name)
        => request.Parameters is { } parameters && parameters.TryGetValue(name, out var value)
            ? NormalizeText(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture))
            : null;

    /// <summary>The market folder of a venue's local bar files: the account's folder; null without one.</summary>
    private static string? BuildScopeKey(LiveVenueConnectionOptions options)
        => options.AccountId > 0 ? CTraderVenueSupport.ResolveHistoricalMarketFolder(options.AccountId) : null;

    /// <summary>The name of a broker symbol of the session: its own symbol's, else the names the broker reported.</summary>
    private static string? ResolveSymbolForHotPath(LiveSessionEntry live, long symbolId)
    {
        if (symbolId == live.BrokerSymbolId)
            return live.Symbol.ToString();
        return live.SymbolNames.TryGetValue(symbolId, out var name)
            || live.SymbolNamesById.TryGetValue(symbolId, out name)
            || live.BrokerSymbolNames.TryGetValue(symbolId, out name)
                ? name
                : null;
    }

    /// <summary>Forgets the protection the session kept for a closed position.</summary>
    private static void ClearProtectionState(LiveSessionEntry live, long positionId)
    {
        live.PendingProtectionUpdates.TryRemove(positionId, out _);
        live.ProtectionUpdateFailures.TryRemove(positionId, out _);
        live.ProtectionLevelsByPositionId.TryRemove(positionId, out _);
        live.PreparedProtectionRequirements.TryRemove(positionId, out _);
        live.AppliedProtectionRequirements.TryRemove(positionId, out _);
        live.PositionProtectionSyncIds.TryRemove(positionId, out _);
        live.PositionProtectionSyncAttemptCounts.TryRemove(positionId, out _);
        live.PositionProtectionSyncReasons.TryRemove(positionId, out _);
        live.ProtectionFailureLoggedAtByPositionId.TryRemove(positionId, out _);
    }

    /// <summary>Stops tracking a closed position's order and broker entry.</summary>
    private static void ReleasePositionTracking(LiveSessionEntry live, long positionId)
    {
        live.TrackedOrders.TryRemove(positionId, out _);
        live.BrokerPositions.TryRemove(positionId, out _);
    }

    /// <summary>Ends a session's wait once the session is stopping or cancelled.</summary>
    private static void ThrowIfSessionStopping(LiveSessionEntry session)
    {
        if (session.IsStopping)
            throw new OperationCanceledException($"Live session {session.Id} is stopping.");
        session.Cts.Token.ThrowIfCancellationRequested();
    }

    /// <summary>Waits the delay, ended early by the session's stop or the caller.</summary>
    private static async Task DelayForSessionAsync(LiveSessionEntry session, TimeSpan delay, CancellationToken cancellationToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(session.Cts.Token, cancellationToken);
        await Task.Delay(delay, linked.Token).ConfigureAwait(false);
    }
}
