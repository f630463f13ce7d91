/*
 * Saves the simulated venue's state to an optional state store and restores it from there.
 * RestoreState loads a snapshot and rebuilds symbols, open orders, positions, order and deal
 * history, activated stop-limit order ids and the id counters, throwing InvalidDataException on
 * malformed, unknown or duplicate entries. RebuildPositionIndex then checks the restored positions
 * and, on netting accounts, maps each symbol to its single open position. SaveState captures the
 * same fields under syncRoot, each list sorted by id, with messages stored as strings made by
 * EncodeMessage, and hands the snapshot to the store outside the lock.
 */
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.Simulation;

public sealed partial class SimulatedTradingVenue : IDisposable
{
    /// <summary>
    /// Returns without changes when there is no store or no saved snapshot; a bad entry throws
    /// partway through, and entries added before it are not removed.
    /// </summary>
    private void RestoreState()
    {
        if (stateStore is null)
            return;

        var snapshot = stateStore.Load(connectionOptions);
        if (snapshot is null)
            return;

        foreach (var symbol in snapshot.Symbols)
        {
            // Saved symbols need a non-blank name and a positive id.
            if (string.IsNullOrWhiteSpace(symbol.SymbolName) || symbol.SymbolId <= 0)
                throw new InvalidDataException("Simulation state contains an invalid saved symbol.");

            // Names are trimmed and upper-cased first, so " eurusd" and "EURUSD" count as the same
            // symbol and the second one is rejected as a duplicate.
            var normalizedName = symbol.SymbolName.Trim().ToUpperInvariant();
            if (!TryGetInstrument(normalizedName, out var instrument))
                throw new InvalidDataException($"Unknown saved symbol '{normalizedName}'.");

            var symbolState = context.CreateInstrument(instrument, symbol.SymbolId);
            // Both maps must accept the entry, so a repeated id and a repeated normalized name
            // under a different id both throw.
            if (!symbolStates.TryAdd(symbol.SymbolId, symbolState))
                throw new InvalidDataException($"Duplicate saved symbol '{normalizedName}'.");

            if (!_symbolIdsByName.TryAdd(normalizedName, symbol.SymbolId))
                throw new InvalidDataException($"Duplicate saved symbol '{normalizedName}'.");
        }

        foreach (var order in snapshot.OpenOrdersBase64)
        {
            var parsed = DecodeMessage<ProtoOAOrder>(order, ProtoOAOrder.Parser, "open order");
            // Open orders are validated as pending orders, and a clone is stored in ordersById.
            ValidateOrder(parsed, isPendingOrder: true);

            if (!ordersById.TryAdd(parsed.OrderId, parsed.Clone()))
                throw new InvalidDataException($"Duplicate open order {parsed.OrderId} in simulation state.");
        }

        foreach (var position in snapshot.OpenPositionsBase64)
        {
            var parsed = DecodeMessage<ProtoOAPosition>(position, ProtoOAPosition.Parser, "position");
            // Positions are only checked for duplicate ids here; their contents are checked in
            // RebuildPositionIndex.
            if (!positionsById.TryAdd(parsed.PositionId, parsed.Clone()))
                throw new InvalidDataException($"Duplicate open position {parsed.PositionId} in simulation state.");
        }

        // Runs after the symbols loop because every position's symbol must already be in
        // symbolStates.
        RebuildPositionIndex();

        // History ids only have to be unique within the snapshot; the entries are kept in
        // openOrders.
        var knownOrderIds = new HashSet<long>();
        foreach (var order in snapshot.OrderHistoryBase64)
        {
            var parsed = DecodeMessage<ProtoOAOrder>(order, ProtoOAOrder.Parser, "order history entry");
            ValidateOrder(parsed, isPendingOrder: false);
            if (!knownOrderIds.Add(parsed.OrderId))
                throw new InvalidDataException($"Duplicate order history entry {parsed.OrderId} in simulation state.");
            openOrders.Add(parsed);
        }

        var knownDealIds = new HashSet<long>();
        foreach (var deal in snapshot.DealHistoryBase64)
        {
            var parsed = DecodeMessage<ProtoOADeal>(deal, ProtoOADeal.Parser, "deal history entry");
            ValidateDeal(parsed);
            if (!knownDealIds.Add(parsed.DealId))
                throw new InvalidDataException($"Duplicate deal history entry {parsed.DealId} in simulation state.");
            dealHistory.Add(parsed);
        }

        foreach (var orderId in snapshot.ActivatedStopLimitOrderIds)
        {
            // Each activated id must be positive, name an order restored into ordersById, have
            // type StopLimit, and appear once, because TrackedOrderIds.Add returns false for a
            // repeat.
            if (orderId <= 0 ||
                !ordersById.TryGetValue(orderId, out var order) ||
                order.OrderType != ProtoOAOrderType.StopLimit ||
                !TrackedOrderIds.Add(orderId))
            {
                throw new InvalidDataException($"Simulation state contains invalid activated stop-limit order id {orderId}.");
            }
        }

        // Empty collections fall back to 0, 10000, 20000 and 30000. For example, with no deals and
        // one position 20005, maxPositionId is 20005, so a saved NextPositionId of 20004 throws.
        var maxSymbolId = symbolStates.Keys.DefaultIfEmpty(0L).Max();
        var maxOrderId = openOrders.Select(item => item.OrderId).DefaultIfEmpty(10000L).Max();
        var maxPositionId = Math.Max(
            positionsById.Keys.DefaultIfEmpty(20000L).Max(),
            dealHistory.Select(item => item.PositionId).DefaultIfEmpty(20000L).Max());
        var maxDealId = dealHistory.Select(item => item.DealId).DefaultIfEmpty(30000L).Max();

        // A counter may equal the largest restored id; only a lower counter is rejected.
        if (snapshot.NextSymbolId < maxSymbolId || snapshot.NextOrderId < maxOrderId ||
            snapshot.NextPositionId < maxPositionId || snapshot.NextDealId < maxDealId)
        {
            throw new InvalidDataException("Simulation state sequence counters are inconsistent with the restored data.");
        }

        // LiveTickIndex goes into both activeSpotLoop and nextPositionId, NextPositionId into
        // nextDealId and NextDealId into dealCounter, the same pairing SaveState uses when writing
        // them back.
        Interlocked.Exchange(ref activeSpotLoop, snapshot.LiveTickIndex);
        nextSymbolId = snapshot.NextSymbolId;
        nextOrderId = snapshot.NextOrderId;
        nextDealId = snapshot.NextPositionId;
        dealCounter = snapshot.NextDealId;
        // A missing, zero or negative identity block becomes null.
        lastIdentityBlockStart = snapshot.IdentityBlock is > 0 ? snapshot.IdentityBlock : null;
        balance = snapshot.AccountBalance;
        balanceVersion = snapshot.AccountBalanceVersion;
        Interlocked.Exchange(ref nextPositionId, snapshot.LiveTickIndex);

        logger?.LogInformation(
            "Simulated trading venue restored state for provider '{ProviderId}', account {AccountId}, positions {PositionCount}, open orders {OpenOrderCount}, order history {OrderHistoryCount}, deal history {DealHistoryCount}, live tick {LiveTickIndex}.",
            connectionOptions.ProviderId,
            connectionOptions.AccountId,
            positionsById.Count,
            ordersById.Count,
            openOrders.Count,
            dealHistory.Count,
            snapshot.LiveTickIndex);
    }

    /// <summary>
    /// Building the snapshot under syncRoot takes all fields at one point in time, while the store
    /// write runs outside the lock.
    /// </summary>
    private void SaveState()
    {
        if (stateStore is null)
            return;

        SimulationVenueStateSnapshot snapshot;
        lock (syncRoot)
        {
            // Runs before capture, so a netting state that fails the check throws instead of being
            // saved.
            ValidateNettingState();
            snapshot = new SimulationVenueStateSnapshot
            {
                LiveAnchorTimeUtc = liveAnchorTime,
                LiveTickIndex = Math.Max(0, Volatile.Read(ref nextPositionId)),
                NextSymbolId = nextSymbolId,
                NextOrderId = nextOrderId,
                NextPositionId = nextDealId,
                NextDealId = dealCounter,
                IdentityBlock = lastIdentityBlockStart,
                AccountBalance = balance,
                AccountBalanceVersion = balanceVersion,
                Symbols = [.. symbolStates.Values.OrderBy(item => item.SymbolId).Select(item => new SimulationSymbolState { SymbolId = item.SymbolId, SymbolName = item.SymbolName })],
                ActivatedStopLimitOrderIds = [.. TrackedOrderIds.OrderBy(id => id)],
                OpenOrdersBase64 = [.. ordersById.Values.OrderBy(item => item.OrderId).Select(EncodeMessage)],
                OpenPositionsBase64 = [.. positionsById.Values.OrderBy(item => item.PositionId).Select(EncodeMessage)],
                OrderHistoryBase64 = [.. openOrders.OrderBy(item => item.OrderId).Select(EncodeMessage)],
                DealHistoryBase64 = [.. dealHistory.OrderBy(item => item.DealId).Select(EncodeMessage)]
            };
        }

        stateStore.Save(connectionOptions, snapshot);
        // activeSpotLoop changes only after Save returns; if Save throws it keeps its old value.
        Interlocked.Exchange(ref activeSpotLoop, snapshot.LiveTickIndex);
    }

    private void RebuildPositionIndex()
    {
        // The index is rebuilt from scratch on every call.
        netPositionIdsBySymbol.Clear();
        foreach (var position in positionsById.Values)
        {
            var tradeData = position.TradeData ?? throw new InvalidDataException($"Open position {position.PositionId} is missing trade data.");

            var side = tradeData.TradeSide;
            var hasValidSide = side is ProtoOATradeSide.Buy or ProtoOATradeSide.Sell;
            var isOpen = position.PositionStatus == ProtoOAPositionStatus.PositionStatusOpen;
            // On every account type each position needs a positive id, symbol and volume, a Buy or
            // Sell side, open status and a symbol present in symbolStates.
            if (position.PositionId <= 0 || tradeData.SymbolId <= 0 || tradeData.Volume <= 0 ||
                !hasValidSide || !isOpen || !symbolStates.ContainsKey(tradeData.SymbolId))
            {
                throw new InvalidDataException($"Open position {position.PositionId} is invalid or references an unknown symbol.");
            }

            // Non-netting accounts pass the checks above but leave the index empty.
            if (!IsNettingAccount)
                continue;

            // A netting account allows one open position per symbol, so a second one throws.
            if (!netPositionIdsBySymbol.TryAdd(tradeData.SymbolId, position.PositionId))
                throw new InvalidDataException($"Multiple open positions reference symbol {tradeData.SymbolId}.");
        }

        ValidateNettingState();
    }
}
