/*
 * Works out stop-loss and take-profit protection for live broker positions. BuildProtection takes
 * the signed position size and filters the broker's working protection orders through a per-call
 * ProtectionCalcState. It sums their lots and checks coverage against requirements resolved from
 * tracked orders. It returns prices, a localized message, optional detail and the order ids.
 * ComputeProtectionPrices returns only the first stop and limit prices for one hedging-mode
 * position, with no quantity check.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Returns null when the session cannot be judged at all; otherwise it returns an
    /// InstrumentRequest whose message and detail reflect flat, unresolved, intentionally
    /// unprotected, covered or short-covered states.
    /// </summary>
    private InstrumentRequest? BuildProtection(LiveSessionEntry session, long symbolId, bool useOwnedState = false)
    {
        ProtectionCalcState calc = new ProtectionCalcState();
        // Passes if the session trades on the live broker, or if owned state is requested and the
        // session is an execution view.
        if (!TradesOnLiveBroker(session) && (!useOwnedState || !IsExecutionView(session)))
        {
            return null;
        }

        if (!LiveBrokerCapabilities.TryGet<ILiveBrokerProtectionOrderSource>(session.BrokerClient, out var source))
        {
            return null;
        }

        if (session.BrokerSymbolId <= 0L)
        {
            return null;
        }

        // In owned-state execution-view mode only the session's own broker symbol is reported; any
        // other symbol gets null.
        if (useOwnedState && IsExecutionView(session) && symbolId != session.BrokerSymbolId)
        {
            return null;
        }

        decimal signedLots = GetSignedPositionLots(session);
        if (signedLots == decimal.Zero)
        {
            // A flat position ends here with no prices, no detail and an empty id list, before
            // orders or requirements are read.
            return new InstrumentRequest(null, null, Localization.Messages.DeS(), null, Array.Empty<long>());
        }

        long brokerSymbolId = session.BrokerSymbolId;
        // IsShort, UsesOwnerState and OrderOwner must be set before calc.Protects filters the
        // orders; QuantityContract is set after that filtering and before SumLots.
        calc.IsShort = signedLots < decimal.Zero;
        calc.UsesOwnerState = useOwnedState && IsExecutionView(session);
        // Orders are attributed to the execution owner in owner mode, otherwise to this session.
        calc.OrderOwner = calc.UsesOwnerState ? session.ExecutionOwner! : session;

        List<LiveBrokerProtectionOrder> orders = source.GetWorkingProtectionOrders(brokerSymbolId)
            .Where(calc.Protects)
            .ToList();
        calc.QuantityContract = GetQuantityContract(session);
        decimal positionQuantity = Math.Abs(signedLots);
        // An order carrying both a stop and a limit price lands in both lists and counts toward
        // both quantities.
        List<LiveBrokerProtectionOrder> stopOrders = orders
            .Where(order => order.StopPrice.HasValue)
            .ToList();
        List<LiveBrokerProtectionOrder> takeProfitOrders = orders
            .Where(order => order.LimitPrice.HasValue)
            .ToList();
        decimal stopQuantity = calc.SumLots(stopOrders);
        decimal takeProfitQuantity = calc.SumLots(takeProfitOrders);
        // The reported price is the first matching order's, while coverage uses the lots summed
        // over all of them.
        decimal? stopPrice = stopOrders.FirstOrDefault()?.StopPrice;
        decimal? takeProfitPrice = takeProfitOrders.FirstOrDefault()?.LimitPrice;
        // Example: for a 2-lot position, stop orders of 1.5 and 0.5 lots sum to 2 and cover it; a
        // single 1.5-lot stop does not.
        bool stopCovered = stopPrice.HasValue && stopQuantity >= positionQuantity;
        bool takeProfitCovered = takeProfitPrice.HasValue && takeProfitQuantity >= positionQuantity;
        List<long> orderIds = orders
            .Select(order => order.OrderId)
            .ToList();

        // With no resolvable requirements, the prices and ids found are still returned, with the
        // same message as the flat case.
        if (!TryResolveRequirements(session, symbolId, out ProtectionRequirements requirements))
        {
            return new InstrumentRequest(stopPrice, takeProfitPrice, Localization.Messages.DeS(), null, orderIds);
        }

        if (requirements.IsIntentionallyUnprotected)
        {
            return new InstrumentRequest(stopPrice, takeProfitPrice, Localization.Messages.dUo(), null, orderIds);
        }

        // missing names each required leg that is not covered; mismatches adds a
        // lots-versus-position line only where such a leg has an order that falls short.
        List<string> missing = new List<string>(2);
        List<string> mismatches = new List<string>(2);
        if (requirements.RequiresStopLoss && !stopCovered)
        {
            missing.Add(Localization.Messages.dla());
            if (stopPrice.HasValue)
            {
                mismatches.Add($"{Localization.Messages.dXs()}{FormatLots(stopQuantity)}{Localization.Messages.dXT()}{FormatLots(positionQuantity)}{Localization.Messages.dXt()}");
            }
        }

        if (requirements.RequiresTakeProfit && !takeProfitCovered)
        {
            missing.Add(Localization.Messages.dlB());
            if (takeProfitPrice.HasValue)
            {
                mismatches.Add($"{Localization.Messages.dXU()}{FormatLots(takeProfitQuantity)}{Localization.Messages.dXT()}{FormatLots(positionQuantity)}{Localization.Messages.dXt()}");
            }
        }

        // Reached when every required leg is covered, including when neither leg is required.
        if (missing.Count == 0)
        {
            return new InstrumentRequest(stopPrice, takeProfitPrice, Localization.Messages.dSW(), null, orderIds);
        }

        // The mismatch block is appended only when at least one short-quantity line exists;
        // otherwise a fixed suffix closes the text.
        string detail = DescribeForSymbol(session, symbolId, Localization.Messages.dSw()
            + string.Join(Localization.Messages.aJN(), missing)
            + (mismatches.Count == 0
                ? Localization.Messages.Bc()
                : Localization.Messages.Cx() + string.Join(Localization.Messages.Fl(), mismatches) + Localization.Messages.CY()));
        return new InstrumentRequest(stopPrice, takeProfitPrice, Localization.Messages.CfS(), detail, orderIds);
    }

    /// <summary>
    /// Positive means long and negative means short. A broker-backed virtual allocation takes
    /// precedence over the engine's own position.
    /// </summary>
    private static decimal GetSignedPositionLots(LiveSessionEntry session)
    {
        VirtualAllocation? allocation = session.BrokerBackedVirtualAllocation;
        if (allocation.HasValue)
        {
            return allocation.GetValueOrDefault().SignedQuantityLots;
        }

        WELVORO.Engine.BacktestEngine? engine = session.Engine;
        if (engine is null)
        {
            return decimal.Zero;
        }

        if (session.QuantityContract is null)
        {
            return decimal.Zero;
        }

        // The engine position is read under EngineGate so the quantity is not read while another
        // holder of the gate changes it.
        object gate = session.EngineGate;
        lock (gate)
        {
            decimal quantity = engine.Positions.GetPosition(GetEngineSymbol(session)).Quantity;
            if (quantity == decimal.Zero)
            {
                return decimal.Zero;
            }

            // The sign is kept separately and only the magnitude is converted. For example, -3000
            // native units that the contract maps to 0.03 lots yield -0.03.
            return Math.Sign(quantity) * GetQuantityContract(session).ConvertNativeToLots(Math.Abs(quantity));
        }
    }

    /// <summary>
    /// A direct lookup through TryLoadTrackedOrder is tried first. Otherwise the stored
    /// requirements are scanned for the first usable entry.
    /// </summary>
    private static bool TryResolveRequirements(LiveSessionEntry session, long positionId, out ProtectionRequirements requirements)
    {
        if (TryLoadTrackedOrder(session, positionId, null, out requirements))
        {
            return true;
        }

        // Keys are scanned from highest to lowest, so the highest-keyed usable entry wins.
        foreach (long orderKey in session.ProtectionRequirementsByTrackedOrder.Keys.OrderByDescending(orderKey => orderKey))
        {
            if (!session.TrackedBrokerOrders.TryGetValue(orderKey, out TrackedOrder trackedOrder))
            {
                continue;
            }

            long? brokerOrderId = trackedOrder.CTraderOrderId;
            // Entries whose tracked order has no positive broker order id are skipped.
            if (!brokerOrderId.HasValue || brokerOrderId.GetValueOrDefault() <= 0L)
            {
                continue;
            }

            if (!session.ProtectionRequirementsByTrackedOrder.TryGetValue(orderKey, out requirements))
            {
                continue;
            }

            // The match is stored under a positive position id only. Non-positive ids are never
            // written to ResolvedProtectionRequirements.
            if (positionId > 0L)
            {
                session.ResolvedProtectionRequirements[positionId] = requirements;
            }

            return true;
        }

        // On failure requirements is reset to default, so callers must check the return value.
        requirements = default;
        return false;
    }

    /// <summary>
    /// Returns null unless the session trades on the live broker in hedging mode, exposes a
    /// protection order source, and the position and its broker symbol resolve.
    /// </summary>
    private ProtectionLevels? ComputeProtectionPrices(LiveSessionEntry session, long positionId, LivePositionDto position)
    {
        PositionProtectionState protection = new PositionProtectionState();
        if (!TradesOnLiveBroker(session))
        {
            return null;
        }

        if (GetPositionAccountingMode(session) != WELVORO.Core.Models.PositionAccountingMode.Hedging)
        {
            return null;
        }

        if (!LiveBrokerCapabilities.TryGet<ILiveBrokerProtectionOrderSource>(session.BrokerClient, out var source))
        {
            return null;
        }

        if (position == null)
        {
            return null;
        }

        if (!TryGetPositionBrokerSymbol(session, positionId, out long brokerSymbolId))
        {
            return null;
        }

        // The short side is recognized by a case-insensitive match of the position's Side against
        // a localized value.
        protection.IsShort = string.Equals(position.Side, Localization.Messages.kE(), StringComparison.OrdinalIgnoreCase);
        List<LiveBrokerProtectionOrder> orders = source.GetWorkingProtectionOrders(brokerSymbolId)
            .Where(protection.Protects)
            .ToList();
        // Each price comes from the first filtered order that carries it; the quantity of those
        // orders is not checked.
        return new ProtectionLevels(
            orders.FirstOrDefault(order => order.StopPrice.HasValue)?.StopPrice,
            orders.FirstOrDefault(order => order.LimitPrice.HasValue)?.LimitPrice);
    }

    /// <summary>
    /// Copies each listed option and substitutes the given simulation settings. Any property not
    /// listed here is left at its default in the copy.
    /// </summary>
    private static LiveVenueConnectionOptions CloneWithSimulation(LiveVenueConnectionOptions options, SimulationVenueOptions simulation) => new LiveVenueConnectionOptions
    {
        ProfileId = options.ProfileId,
        ProviderId = options.ProviderId,
        AccountId = options.AccountId,
        CredentialCacheAccountId = options.CredentialCacheAccountId,
        AccountCode = options.AccountCode,
        IsDemo = options.IsDemo,
        ClientId = options.ClientId,
        ClientSecret = options.ClientSecret,
        ApiKey = options.ApiKey,
        ApiSecret = options.ApiSecret,
        AccessToken = options.AccessToken,
        RefreshToken = options.RefreshToken,
        ConnectionType = options.ConnectionType,
        TwsHost = options.TwsHost,
        TwsPort = options.TwsPort,
        TwsClientId = options.TwsClientId,
        TwsConnectTimeoutSeconds = options.TwsConnectTimeoutSeconds,
        ConfirmPaperStopOrderDisclosure = options.ConfirmPaperStopOrderDisclosure,
        ConfirmOrdersWithoutMarketData = options.ConfirmOrdersWithoutMarketData,
        ResizeProtectionAfterOutsideTrade = options.ResizeProtectionAfterOutsideTrade,
        BaseUrl = options.BaseUrl,
        WebSocketUrl = options.WebSocketUrl,
        MarketDataBaseUrl = options.MarketDataBaseUrl,
        MarketDataWebSocketUrl = options.MarketDataWebSocketUrl,
        MarketDataFeed = options.MarketDataFeed,
        SessionCookie = options.SessionCookie,
        CsrfToken = options.CsrfToken,
        Username = options.Username,
        Password = options.Password,
        SystemName = options.SystemName,
        AllowInsecureTls = options.AllowInsecureTls,
        EnableExtendedHours = options.EnableExtendedHours,
        Simulation = simulation
    };
}
