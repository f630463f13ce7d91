/*
 * Maps broker execution events and positions back to the live session entries that own them, and
 * builds protection requests and order routes only when the engine state and the broker's working
 * protection orders agree exactly. ResolveExecutionOwner picks the session view for an event's
 * symbol. ResolveProtectionTargets and BuildPositionReport compare the summed volumes of working
 * stop and limit orders with the position volume, and give up on any mismatch.
 * TryReadEnginePosition takes a session's EngineGate only if it is free, and BuildPositionReport
 * takes that gate again before building the route. TryStoreExecutionEvent removes duplicate
 * order-only events from a shared concurrent map.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Core.Models;
using WELVORO.Engine;
using WELVORO.Api.Services.Notifications;
using WELVORO.Optimization;
using WELVORO.Engine.Native;
using WELVORO.CTrader;
using WELVORO.Core.LiveBroker;
using WELVORO.Licensing.Client;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Options;
using ProtoOATrendbarPeriod = OpenAPI.Net.ProtoOATrendbarPeriod;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private static LiveSessionEntry ResolveExecutionOwner(LiveSessionEntry instrument, ProtoOAExecutionEvent execution)
    {
        // Secondary instruments point at their owner through ExecutionOwner, so an entry without
        // one is its own owner.
        var owner = instrument.ExecutionOwner ?? instrument;
        // The symbol comes from the first part the event carries, in this order: order, position,
        // deal. It is null when the event has none of them.
        var symbolId = execution.Order?.TradeData?.SymbolId
            ?? execution.Position?.TradeData?.SymbolId
            ?? execution.Deal?.SymbolId;
        // The owner fits only if both the symbol and the broker client instance match. Otherwise
        // the owner's execution instruments are searched, and the caller's entry is the final
        // fallback.
        if (symbolId == owner.BrokerSymbolId && ReferenceEquals(instrument.BrokerClient, owner.BrokerClient))
            return owner;
        return owner.ExecutionInstruments.Values.FirstOrDefault(item => item.BrokerSymbolId == symbolId)?.ExecutionView ?? instrument;
    }

	private InstrumentRequest? ResolveProtectionTargets(LiveSessionEntry instrument, ProtoOAPosition position, ProtectionLevels protectiveLevels)
	{
		// Returning null means no request is issued, for example when the position belongs to
		// another symbol or the intent marks it as deliberately unprotected.
		if (!CanResolveProtection(instrument) || position.TradeData?.SymbolId != instrument.BrokerSymbolId) return null;
		if (position.TradeData is not { } tradeData || tradeData.Volume <= 0 || !LiveBrokerCapabilities.TryGet<ILiveBrokerProtectionOrderSource>(instrument.BrokerClient, out var source) || !TryResolveRequirements(instrument, position.PositionId, out var intent) || intent.IsIntentionallyUnprotected) return null;
		// Only working orders attached to this position are counted. Pending changes or repeated
		// order ids make the set unreliable.
		var working = source!.GetWorkingProtectionOrders(tradeData.SymbolId).Where(order => order.ParentOrderId == position.PositionId).ToArray();
		if (working.Any(IsUnsettledProtectionOrder) || working.Select(order => order.OrderId).Distinct().Count() != working.Length) return null;
		var stopLoss = working.Where(order => order.StopPrice.HasValue).Sum(order => order.Volume);
		var takeProfit = working.Where(order => order.LimitPrice.HasValue).Sum(order => order.Volume);
		// Each required leg must cover exactly the full position volume. For example, a 3-unit
		// position needs stop orders summing to 3, such as 1 + 2, while a sum of 2 fails.
		if (intent.RequiresStopLoss && stopLoss != (decimal)tradeData.Volume) return null;
		if (intent.RequiresTakeProfit && takeProfit != (decimal)tradeData.Volume) return null;
		return new InstrumentRequest(protectiveLevels.StopLoss, protectiveLevels.TakeProfit, LiveBrokerRequestOriginKind.LocalStrategy, null, working.Select(order => order.OrderId).ToArray());
	}

    private static bool TryReadEnginePosition(LiveSessionEntry instrument, out decimal quantity, out long referenceVolumeUnits, out HashSet<long> protections)
    {
        quantity = 0m;
        referenceVolumeUnits = 0;
        protections = [];
        // A busy gate means failure rather than waiting, so the caller never blocks on the engine.
        if (!Monitor.TryEnter(instrument.EngineGate)) return false;
        try
        {
            if (instrument.Engine == null || instrument.QuantityContract == null || instrument.EngineSymbol == null) return false;
            quantity = instrument.Engine.Positions.GetPosition(GetEngineSymbol(instrument)).Quantity;
            protections = GetActiveProtectionSnapshot(instrument);
            // A flat position succeeds and leaves referenceVolumeUnits at 0.
            if (quantity == 0) return true;
            // A non-flat position without active protections is treated as unreadable.
            if (protections.Count == 0) return false;
            // The sign follows the side. A quantity of -2 gives the negated transport volume of 2.
            // The checked context throws on overflow instead of wrapping.
            referenceVolumeUnits = checked(Math.Sign(quantity) * RequireQuantityContract(instrument).ConvertNativeToTransport(Math.Abs(quantity), ExecutionQuantityAudit.BrokerLotStepValidation));
            return true;
        }
        finally { Monitor.Exit(instrument.EngineGate); }
    }

    private OrderRoute BuildPositionReport(LiveSessionEntry instrument, LivePositionDto position)
    {
        var route = new OrderRoute(UnresolvedRouteStatus, null, null);
        if (position.VolumeUnits <= 0 || !(position.Side == "BUY" || position.Side == "SELL")) return route;
        if (string.IsNullOrWhiteSpace(instrument.SharedBrokerKey)) return route;
        var terminals = new List<(LiveSessionEntry Instrument, long ReferenceVolumeUnits, HashSet<long> Protections)>();
        foreach (var terminal in sessions.Values.SelectMany(EnumerateSessionAccountingGroups).Distinct())
        {
            if (terminal.IsRemote || terminal.Cts.IsCancellationRequested || !IsEligibleOwner(terminal)) continue;
            if (terminal.BrokerSymbolId != position.PositionId || !string.Equals(terminal.SharedBrokerKey, instrument.SharedBrokerKey, StringComparison.OrdinalIgnoreCase)) continue;
            // One unsettled or unreadable matching terminal leaves the whole report unresolved,
            // instead of just skipping that terminal.
            if (!IsOwnerStateSettled(terminal) || !TryReadEnginePosition(terminal, out _, out var referenceVolumeUnits, out var protections)) return route;
            if (referenceVolumeUnits != 0)
                terminals.Add((terminal, referenceVolumeUnits, protections));
        }
        var volumeUnits = position.Side == "BUY" ? position.VolumeUnits : -position.VolumeUnits;
        // Exactly one terminal must hold a non-zero position, and its signed volume must equal the
        // broker's. SELL volumes are negated before the comparison.
        if (terminals.Count != 1 || terminals[0].ReferenceVolumeUnits != volumeUnits) return route;
        var owner = terminals[0];
        if (!LiveBrokerCapabilities.TryGet<ILiveBrokerProtectionOrderSource>(instrument.BrokerClient, out var protectionSource)) return route;
        var workingOrders = protectionSource!.GetWorkingProtectionOrders(position.PositionId);
        if (workingOrders.Count == 0) return route;
        if (workingOrders.Select(order => order.OrderId).Distinct().Count() != workingOrders.Count) return route;
        // Every working order must appear in the owner's protection snapshot, and both the stop
        // and the limit legs must cover the full position volume.
        if (workingOrders.Any(order => !owner.Protections.Contains(order.OrderId))) return route;
        if (workingOrders.Where(order => order.StopPrice.HasValue).Sum(order => order.Volume) != position.VolumeUnits) return route;
        if (workingOrders.Where(order => order.LimitPrice.HasValue).Sum(order => order.Volume) != position.VolumeUnits) return route;
        // The gate was released inside TryReadEnginePosition, so it is taken again for
        // BuildProtection. The report stays unresolved if the gate is busy.
        if (!Monitor.TryEnter(owner.Instrument.EngineGate)) return route;
        try
        {
            var protection = BuildProtection(owner.Instrument, position.PositionId, true);
            return protection != null && protection.Description == LiveBrokerRequestOriginKind.LocalStrategy ? BuildOrderRoute(owner.Instrument) : route;
        }
        finally { Monitor.Exit(owner.Instrument.EngineGate); }
    }

    internal static bool TryStoreExecutionEvent(ConcurrentDictionary<long, ProtoOAExecutionEvent> executions, ProtoOAExecutionEvent execution)
    {
        // Only events that carry an order and neither a deal nor a position are stored.
        if (execution.Deal is not null || execution.Position is not null) return false;
        var order = execution.Order;
        if (order is null || order.OrderId <= 0) return false;
        var snapshot = execution.Clone();
        // The timestamp is cleared on the copy so that repeats differing only in that field
        // compare equal.
        snapshot.Order.UtcLastUpdateTimestamp = 0;
        var id = snapshot.Order.OrderId;
        // The loop retries on races: the entry may vanish between TryAdd and TryGetValue, or
        // TryUpdate may lose to another writer. It returns true only when an equal event is
        // already stored.
        while (true)
        {
            if (executions.TryAdd(id, snapshot)) return false;
            if (!executions.TryGetValue(id, out var existing)) continue;
            if (existing.Equals(snapshot)) return true;
            if (executions.TryUpdate(id, snapshot, existing)) return false;
        }
    }
}
