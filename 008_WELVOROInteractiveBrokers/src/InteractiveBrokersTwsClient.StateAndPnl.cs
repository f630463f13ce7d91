/*
 * Saves and restores the client's order, execution and commission state in a JSON cache file, and
 * turns incoming position-PnL and bid/ask updates into events. LoadState and SaveState take the
 * same lock object from fileLocks for the cache path, so a load and a save of one file never
 * interleave. GetPositionUnrealizedPnlAsync reads the Latest values that HandlePositionPnlUpdate
 * stores in dealRecords. HandleSpotUpdate collects bid and ask in marketDataStates trackers and
 * raises a spot event only once it holds a valid pair.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using WELVORO.Core;
using WELVORO.Core.IO;
using WELVORO.Core.LiveBroker;
using Trading;
using Google.Protobuf;
using OpenAPI.Net;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions,
    IInteractiveBrokersClient,
    IDisposable,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    ILiveBrokerExecutionFeeSource,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerPositionUnrealizedPnlSource,
    IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate,
    ILiveBrokerTradePrintStream
{
    private void LoadState()
    {
        object gate = fileLocks.GetOrAdd(cacheFilePath, static _ => new object());

        lock (gate)
        {
            // The order-link store is loaded even when no cache file exists.
            orderLinkStore.Load();

            if (!File.Exists(cacheFilePath))
                return;

            try
            {
                string json = File.ReadAllText(cacheFilePath);
                // A JsonException can only come from this call, so malformed JSON leaves the
                // in-memory collections exactly as they were.
                AccountSnapshot? state = JsonSerializer.Deserialize<AccountSnapshot>(json);
                if (state is null)
                    return;

                // Owned and tracked orders from the file replace in-memory entries with the same
                // Id, but executions and commissions use TryAdd, so existing entries win.
                foreach (OrderRecord order in state.Owned ?? [])
                    pendingOrders.AddOrUpdate(order.Id, order, (_, _) => order);

                foreach (TrackedOrder order in state.Orders ?? [])
                    brokerOrdersById.AddOrUpdate(order.Id, order, (_, _) => order);

                foreach (ExecutionRecord execution in state.Executions ?? [])
                    contractsBySymbol.TryAdd(execution.Id, execution);

                foreach (CommissionRecord commission in state.Commissions ?? [])
                    claimSlots.TryAdd(commission.Id, commission);
            }
            catch (JsonException)
            {
            }
        }
    }

    private void SaveState()
    {
        object gate = fileLocks.GetOrAdd(cacheFilePath, static _ => new object());

        lock (gate)
        {
            // The directory is created so the first save on a fresh path does not fail.
            Directory.CreateDirectory(Path.GetDirectoryName(cacheFilePath)!);

            AccountSnapshot state = new(
                Version: 2,
                Owned: pendingOrders.Values.ToArray(),
                Orders: brokerOrdersById.Values.ToArray(),
                Executions: contractsBySymbol.Values.ToArray(),
                Commissions: claimSlots.Values.Where(commission => contractsBySymbol.ContainsKey(commission.Id)).ToArray());
            // Blocks on the async write while holding the lock, so no other load or save of this
            // path can begin until the file is written.
            DurableAtomicFile.WriteAllTextAsync(cacheFilePath, JsonSerializer.Serialize(state)).GetAwaiter().GetResult();
        }
    }

    /// <inheritdoc />
    public Task<IReadOnlyDictionary<long, LiveBrokerPositionUnrealizedPnl>> GetPositionUnrealizedPnlAsync(
        CancellationToken cancellationToken = default)
    {
        Dictionary<long, LiveBrokerPositionUnrealizedPnl> snapshot = [];
        // Only trackers that have received an update are included, so the result is empty until
        // the first PnL message, keyed by Conid.
        foreach (DealRecord tracker in dealRecords.Values)
        {
            LiveBrokerPositionUnrealizedPnl? latest = tracker.Latest;
            if (latest is not null)
                snapshot[tracker.Conid] = latest;
        }

        return Task.FromResult<IReadOnlyDictionary<long, LiveBrokerPositionUnrealizedPnl>>(snapshot);
    }

    private void HandlePositionPnlUpdate(object[] args)
    {
        // args[0] selects the tracker, and args[3] carries the net unrealized PnL. Messages with
        // fewer than four values or an unknown id are ignored.
        if (args.Length < 4 || !dealRecords.TryGetValue(ValueReader.ToInt(args[0]), out DealRecord? tracker))
            return;

        decimal? netUnrealizedPnl = ParseOptionalDecimal(args[3]);
        if (netUnrealizedPnl is null)
            return;

        // Only the net figure is known here, so the two other amounts are left at their default
        // values.
        LiveBrokerPositionUnrealizedPnl latest = new(
            tracker.Conid,
            netUnrealizedPnl.Value,
            default,
            default,
            DateTime.UtcNow);
        tracker.Latest = latest;
        positionPnlChanged?.Invoke(this, latest);
    }

    private void HandleSpotUpdate(object[] args)
    {
        if (!marketDataStates.TryGetValue(ValueReader.ToInt(args[0]), out MarketDataSubscription? tracker))
            return;

        int quoteType = ValueReader.ToInt(args[1]);
        decimal? price = ParseOptionalDecimal(args[2]);
        // Quote type 1 updates the bid and 2 updates the ask. All other tick types are dropped.
        if (quoteType is not (1 or 2))
            return;

        // Updates are used only when the tracker's MarketDataType is 1.
        if (tracker.MarketDataType != 1)
            return;

        lock (tracker)
        {
            if (tracker.Failure is not null)
                return;

            if (quoteType == 1)
                tracker.Bid = price > 0m ? price : null;
            else
                tracker.Ask = price > 0m ? price : null;

            // Both sides must be positive and the bid must not exceed the ask. An equal bid and
            // ask passes.
            if (tracker.Bid.GetValueOrDefault() <= 0m ||
                tracker.Ask.GetValueOrDefault() <= 0m ||
                tracker.Bid.GetValueOrDefault() > tracker.Ask.GetValueOrDefault())
                return;

            // Prices become whole numbers scaled by PowerOfTen(Digits), and the checked cast
            // throws instead of wrapping if a value does not fit in ulong.
            long divisor = PowerOfTen(tracker.Digits);
            spotEventHandler?.Invoke(this, new ProtoOASpotEvent
            {
                SymbolId = tracker.SymbolId,
                Bid = checked((ulong)ToExactLong(tracker.Bid.Value, divisor)),
                Ask = checked((ulong)ToExactLong(tracker.Ask.Value, divisor)),
                Timestamp = Now
            });
        }
    }
}
