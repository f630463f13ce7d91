/*
 * Builds the account-figures targets for every shared broker connection, each carrying identity,
 * connection status, pushed balance and open-position rows. GetAccountFiguresTargets walks the
 * shared broker states and, per connection, uses the live sessions attached to it when there are
 * any, or else the stored account profile metadata. Both builders read the coordinator's pushed
 * balance, resolve the broker and account identifiers, and turn open positions into
 * AccountOpenPosition rows. Unrealized PnL is computed only when no cached value exists. Reads of
 * shared connection fields such as LastReconcile and AccountCurrency are taken under the
 * connection's stateLock.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using System.Collections.Concurrent;
using System.Globalization;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService
{
    /// <summary>
    /// Build the account-figures target for the sessions sharing one broker connection.
    /// </summary>
    private AccountFiguresTarget? BuildTargetFromEntries(
        PositionKey managed,
        IReadOnlyList<LiveSessionEntry> accounts)
    {
        // Precondition: accounts is non-empty, since the caller only passes a list with at least
        // one session. Venue options and the demo flag come from the first session alone.
        var target = accounts[0];
        var options = GetVenueOptions(target);
        // Prefers the venue options' provider id and falls back to the request's BrokerId when
        // that is blank, then normalizes the result.
        var brokerId = TradingVenueIds.Normalize(
            string.IsNullOrWhiteSpace(options.ProviderId)
                ? target.Request.BrokerId
                : options.ProviderId);
        var brokerAccountId = options.GetAccountIdentifier();
        // Without a broker account identifier no target can be keyed, so null is returned and the
        // caller skips this connection.
        if (string.IsNullOrWhiteSpace(brokerAccountId)) return null;
        var isDemo = !IsLiveVenueOperation(target);

        AuthoritativeBrokerAccountCoordinator? coordinator =
            managed.AuthoritativeAccountCoordinator;

        decimal? pushedBalance = null;
        long? pushedBalanceVersion = null;
        // With no coordinator, both the balance and its version stay null.
        if (coordinator != null)
        {
            try
            {
                // Balance and version are read from one snapshot so they stay paired; a state read
                // that throws InvalidOperationException leaves both null.
                var snapshot = coordinator.State;
                pushedBalance = snapshot.AccountBalance;
                pushedBalanceVersion = snapshot.BalanceVersion;
            }
            catch (InvalidOperationException)
            {
                // A coordinator lifecycle race is treated as having no
                // pushed balance.
            }
        }

        // Currency is taken from the first session that has a pushed balance and a non-blank
        // currency, or else null. HasTransportGeneration is true only for the trading provider id
        // with a client that implements ILiveBrokerTransportHealthSource. UsesSimulatedClock needs
        // both the simulation provider and a case-insensitive match on the simulated mode.
        return new AccountFiguresTarget
        {
            AccountKey = BuildCloseAttemptKey(options),
            AuthorityKey = LiveAccountKey.Build(
                brokerId,
                isDemo,
                brokerAccountId),
            BrokerId = brokerId,
            IsInteractiveBrokersTws =
                TradingVenueIds.IsInteractiveBrokers(brokerId) &&
                InteractiveBrokersConnectionTypes.IsTws(
                    options.ConnectionType),
            BrokerAccountId = brokerAccountId,
            IsDemo = isDemo,
            Currency = accounts.Select(static account =>
                    account.HasPushedBalance ? account.AccountCurrency : null)
                .FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value)),
            SharedKey = managed.Key,
            BrokerClient = managed.BrokerClient,
            IsConnected = managed.BrokerClient.IsConnected,
            ConnectionGeneration = managed.RecoveredTransportGeneration,
            HasTransportGeneration = string.Equals(
                    managed.ProviderId,
                    Resources.ProviderCatalog.TradingProviderId(),
                    StringComparison.Ordinal) &&
                managed.BrokerClient is ILiveBrokerTransportHealthSource,
            PushedBalance = pushedBalance,
            PushedBalanceVersion = pushedBalanceVersion,
            Positions = BuildOpenPositionsForEntries(
                managed,
                accounts),
            UsesSimulatedClock =
                brokerId == Resources.ProviderCatalog.SimulationProviderId() &&
                string.Equals(
                    options.Simulation?.Mode,
                    Resources.ProviderCatalog.SimulatedMode(),
                    StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Build the account-figures target for one account profile.
    /// </summary>
    private AccountFiguresTarget? BuildTargetFromProfile(
        PositionKey managed,
        PositionAccountMetadata shell)
    {
        // Same resolution as the session path, except the broker id falls back to the profile's
        // ProviderId instead of a request.
        var options = shell.VenueOptions;
        var brokerId = TradingVenueIds.Normalize(
            string.IsNullOrWhiteSpace(options.ProviderId)
                ? shell.ProviderId
                : options.ProviderId);
        // The profile's own identifier wins, and the venue options are consulted only when it is
        // blank.
        var brokerAccountId = shell.Identifier;
        if (string.IsNullOrWhiteSpace(brokerAccountId))
            brokerAccountId = options.GetAccountIdentifier();
        if (string.IsNullOrWhiteSpace(brokerAccountId))
            return null;

        AuthoritativeBrokerAccountCoordinator? coordinator =
            managed.AuthoritativeAccountCoordinator;

        decimal? pushedBalance = null;
        long? pushedBalanceVersion = null;
        if (coordinator != null)
        {
            try
            {
                // A state read that throws InvalidOperationException leaves both balance and
                // version null, as in the session path.
                var snapshot = coordinator.State;
                pushedBalance = snapshot.AccountBalance;
                pushedBalanceVersion = snapshot.BalanceVersion;
            }
            catch (InvalidOperationException)
            {
            }
        }

        string? currency;
        // With no sessions to ask, the currency comes from the connection itself, read under its
        // lock.
        lock (managed.stateLock) currency = managed.AccountCurrency;

        // AuthorityKey and IsDemo are copied from the profile rather than rebuilt, and
        // UsesSimulatedClock is always false on this path.
        return new AccountFiguresTarget
        {
            AccountKey = BuildCloseAttemptKey(options),
            AuthorityKey = shell.AccountKey,
            BrokerId = brokerId,
            IsInteractiveBrokersTws =
                TradingVenueIds.IsInteractiveBrokers(brokerId) &&
                InteractiveBrokersConnectionTypes.IsTws(
                    options.ConnectionType),
            BrokerAccountId = brokerAccountId,
            IsDemo = shell.IsDemo,
            Currency = currency,
            SharedKey = managed.Key,
            BrokerClient = managed.BrokerClient,
            IsConnected = managed.BrokerClient.IsConnected,
            ConnectionGeneration = managed.RecoveredTransportGeneration,
            HasTransportGeneration = string.Equals(
                    managed.ProviderId,
                    Resources.ProviderCatalog.TradingProviderId(),
                    StringComparison.Ordinal) &&
                managed.BrokerClient is ILiveBrokerTransportHealthSource,
            PushedBalance = pushedBalance,
            PushedBalanceVersion = pushedBalanceVersion,
            Positions = BuildOpenPositionsForProfile(managed, shell),
            UsesSimulatedClock = false
        };
    }

    /// <summary>
    /// Convert the last reconcile's positions into account-figures rows
    /// for one account profile.
    /// </summary>
    private IReadOnlyList<AccountOpenPosition>? BuildOpenPositionsForProfile(
        PositionKey managed,
        PositionAccountMetadata shell)
    {
        ProtoOAReconcileRes? reconcile;
        // Only the reference is taken under the lock; the response is iterated after the lock is
        // released.
        lock (managed.stateLock) reconcile = managed.LastReconcile;
        // Null (no reconcile yet) is distinct from an empty list (reconciled with no open
        // positions).
        if (reconcile == null) return null;

        var positions =
            new List<AccountOpenPosition>();
        foreach (var position in reconcile.Position)
        {
            if (ShouldSkipPosition(position))
                continue;

            var tradeData = position.TradeData;
            // Positions with no trade data or a non-positive volume produce no row.
            if (tradeData == null || tradeData.Volume <= 0)
                continue;

            var symbolId = tradeData.SymbolId;
            // Any side other than Sell is reported as long.
            var direction = tradeData.TradeSide ==
                ProtoOATradeSide.Sell
                    ? Resources.ProviderCatalog.ShortSide()
                    : Resources.ProviderCatalog.LongSide();
            var symbolName = managed.SymbolNames.TryGetValue(
                symbolId,
                out var resolvedName)
                    ? resolvedName
                    : string.Empty;
            // A contract counts only when the map has an entry and that entry is non-null.
            var hasContract =
                managed.QuantityContracts.TryGetValue(
                    symbolId,
                    out var contract) &&
                contract != null;
            var markPrice = ResolveSpotQuote(managed, symbolId, direction).Item1;
            // A cached PnL always wins. A fallback is computed only when a contract, a mark price
            // and a symbol name are all available.
            var unrealizedPnL = GetCachedUnrealizedPnl(managed, position.PositionId);
            if (unrealizedPnL == null && hasContract &&
                markPrice.HasValue &&
                !string.IsNullOrWhiteSpace(symbolName))
            {
                var lots = contract!.ConvertTransportToLots(tradeData.Volume);
                // The price move is signed by direction. Long from 1.1000 marked at 1.1050 gives
                // +0.0050, and short gives -0.0050. Times a native quantity of 100000 and a
                // multiplier of 1 that is 500, which is then converted for the profile.
                var priceMove = string.Equals(
                        direction,
                        Resources.ProviderCatalog.ShortSide(),
                        StringComparison.OrdinalIgnoreCase)
                    ? (decimal)position.Price - markPrice.Value
                    : markPrice.Value - (decimal)position.Price;
                var nativeQuantity = contract.ConvertLotsToNative(lots);
                unrealizedPnL = ResolveConvertedAmount(
                    managed,
                    shell.ProfileId,
                    symbolName,
                    priceMove * nativeQuantity * contract.ContractMultiplier);
            }

            // The row starts without a valuation currency or an unavailable reason; the branches
            // below may add one of them.
            var openPosition = new AccountOpenPosition(
                position.PositionId,
                symbolId,
                symbolName,
                direction,
                tradeData.Volume,
                (decimal)position.Price,
                markPrice,
                unrealizedPnL,
                null,
                null);
            // PnL still missing despite a price and a contract (for example no symbol name, or a
            // null conversion) attaches the valuation currency instead. A missing mark price with
            // a contract present adds neither field.
            if (unrealizedPnL == null && markPrice.HasValue && hasContract)
            {
                openPosition = openPosition with
                {
                    ValuationCurrency = ResolveProfileValuationCurrency(
                        managed,
                        shell.ProfileId,
                        symbolName)
                };
            }
            else if (!hasContract)
            {
                // Falls back to the id label when the name is blank, so symbol 42 becomes the
                // prefix followed by "42", formatted with invariant culture.
                var symbolLabel = string.IsNullOrWhiteSpace(symbolName)
                    ? Resources.ProviderCatalog.SymbolIdPrefix() +
                        symbolId.ToString(CultureInfo.InvariantCulture)
                    : symbolName;
                openPosition = openPosition with
                {
                    UnavailableReason =
                        Resources.ProviderCatalog.ProfileMissingContractPrefix() +
                        symbolLabel +
                        Resources.ProviderCatalog.ProfileMissingContractSuffix()
                };
            }
            positions.Add(openPosition);
        }

        return positions;
    }

    /// <summary>
    /// Returns the live positions of the first session with a non-blank provider id, ordered by
    /// PositionId, and ignores the reconcile entirely. The reconcile is used only when no session
    /// has a provider id.
    /// </summary>
    private IReadOnlyList<AccountOpenPosition>? BuildOpenPositionsForEntries(
        PositionKey managed,
        IReadOnlyList<LiveSessionEntry> accounts)
    {
        var first = accounts.FirstOrDefault(account =>
            !string.IsNullOrWhiteSpace(account.ProviderId));
        if (first != null)
        {
            return first.LivePositions.Values
                .OrderBy(static position => position.PositionId)
                .Select(position => BuildOpenPosition(first, position))
                .ToList();
        }

        ProtoOAReconcileRes? reconcile;
        lock (managed.stateLock) reconcile = managed.LastReconcile;
        if (reconcile == null) return null;

        var positions = new List<AccountOpenPosition>();
        foreach (var position in reconcile.Position)
        {
            if (ShouldSkipPosition(position))
                continue;

            var tradeData = position.TradeData;
            if (tradeData == null || tradeData.Volume <= 0)
                continue;

            var symbolId = tradeData.SymbolId;
            var direction = tradeData.TradeSide ==
                ProtoOATradeSide.Sell
                    ? Resources.ProviderCatalog.ShortSide()
                    : Resources.ProviderCatalog.LongSide();
            // Picks the session that can price this symbol, together with its mark price; the
            // session is null when none qualifies.
            var (session, markPrice) = SelectBrokerForSymbol(
                accounts,
                symbolId,
                direction);
            // Uses the chosen session's name, else the first non-blank name across all sessions,
            // else an empty string.
            var symbolName = session != null
                ? ResolveSymbolForHotPath(session, symbolId)
                : accounts.Select(account => ResolveSymbolForHotPath(account, symbolId))
                      .FirstOrDefault(static name => !string.IsNullOrWhiteSpace(name)) ??
                  string.Empty;
            var unrealizedPnL = GetCachedUnrealizedPnl(managed, position.PositionId);
            // The fallback PnL uses the chosen session's quantity contract to turn transport
            // volume into lots.
            if (unrealizedPnL == null && session != null && markPrice.HasValue)
            {
                var lots = GetQuantityContract(session, symbolId)
                    .ConvertTransportToLots(tradeData.Volume);
                unrealizedPnL = CalculateUnrealizedPnl(
                    session,
                    symbolId,
                    symbolName,
                    (decimal)position.Price,
                    markPrice.Value,
                    lots);
            }

            var openPosition = new AccountOpenPosition(
                position.PositionId,
                symbolId,
                symbolName,
                direction,
                tradeData.Volume,
                (decimal)position.Price,
                markPrice,
                unrealizedPnL,
                null,
                null);
            // Mirrors the profile path, but here the missing piece is a session rather than a
            // contract, so the reason text differs.
            if (unrealizedPnL == null && markPrice.HasValue && session != null)
            {
                openPosition = openPosition with
                {
                    ValuationCurrency = ResolveValuationCurrency(session, symbolName)
                };
            }
            else if (session == null)
            {
                var symbolLabel = string.IsNullOrWhiteSpace(symbolName)
                    ? Resources.ProviderCatalog.SymbolIdPrefix() +
                        symbolId.ToString(CultureInfo.InvariantCulture)
                    : symbolName;
                openPosition = openPosition with
                {
                    UnavailableReason =
                        Resources.ProviderCatalog.SessionMissingContractPrefix() +
                        symbolLabel +
                        Resources.ProviderCatalog.SessionMissingContractSuffix()
                };
            }
            positions.Add(openPosition);
        }

        return positions;
    }

    public IReadOnlyList<AccountFiguresTarget> GetAccountFiguresTargets()
    {
        var targets = new List<AccountFiguresTarget>();
        // Simulation sessions are excluded. Ordering by Id (ordinal) keeps each connection's
        // session list and its first entry stable across calls.
        var liveSessions = sessions.Values
            .Where(session => !session.IsSimulation)
            .OrderBy(session => session.Id, StringComparer.Ordinal)
            .ToList();

        foreach (var sharedState in sharedBrokerStates.Values)
        {
            // Market-data-only connections and keys ending in the excluded suffix never yield a
            // target.
            if (sharedState.isMarketDataOnly)
                continue;
            if (sharedState.Key.EndsWith(Resources.ProviderCatalog.AccountFiguresExcludedKeySuffix(), StringComparison.OrdinalIgnoreCase))
                continue;

            // Sessions belong to a connection by an exact, case-sensitive match of
            // SharedBrokerKey.
            var ownedSessions = liveSessions
                .Where(session => string.Equals(session.SharedBrokerKey, sharedState.Key, StringComparison.Ordinal))
                .ToList();
            // Once sessions exist, the session path is final for this connection and the profile
            // path is never tried, even if the session build returns null.
            if (ownedSessions.Count != 0)
            {
                // A failure other than OutOfMemoryException is logged at debug level and skips
                // only this connection, so the rest of the targets are still returned.
                try
                {
                    var target = BuildTargetFromEntries(sharedState, ownedSessions);
                    if (target != null)
                        targets.Add(target);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    Logger.LogDebug(ex, Resources.ProviderCatalog.AccountFiguresSessionTargetFailed(), sharedState.Key);
                }
                continue;
            }

            bool include;
            PositionAccountMetadata metadata;
            // The metadata and both flags are read in one locked section so they describe the same
            // moment.
            lock (sharedState.stateLock)
            {
                metadata = sharedState.PositionAccountMetadata;
                // A profile target is built only for a connection that is not stopping and is
                // either monitored or kept alive for open positions.
                include = !sharedState.isStopping
                    && (sharedState.Monitored || sharedState.RetainedForOpenPositions);
            }

            if (!include)
                continue;
            if (metadata == null)
                continue;
            // The provider exclusion list applies only to the profile path, not to connections
            // with live sessions.
            if (IsAccountFiguresProviderExcluded(sharedState.ProviderId))
                continue;

            try
            {
                var target = BuildTargetFromProfile(sharedState, metadata);
                if (target != null)
                    targets.Add(target);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Logger.LogDebug(ex, Resources.ProviderCatalog.AccountFiguresProfileTargetFailed(), sharedState.Key);
            }
        }

        // Targets follow the enumeration order of sharedBrokerStates, and skipped or failed
        // connections leave no entry.
        return targets;
    }
}
