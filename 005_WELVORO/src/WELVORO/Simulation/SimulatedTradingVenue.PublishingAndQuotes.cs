/*
 * Helper members for a simulated trading venue: they build rejection events, deals and spot
 * events, keep copies of open orders, look up symbol quotes, and move between wall-clock time and
 * an integer offset from an anchor time. Quote lookups go through the symbol table and the
 * calendar, and the strict variants throw when a symbol is unknown. Time conversion depends on the
 * configured mode: tick mode counts raw ticks, and any other mode counts steps of
 * LiveTickIntervalMs. Public entry points are expected to call ThrowIfDisposed first, which also
 * surfaces any recorded fault.
 */
using WELVORO.Core.LiveBroker;
using App.Memory;
using Localization;
using OpenAPI.Net;

namespace WELVORO.Simulation;

public sealed partial class SimulatedTradingVenue : IDisposable
{
    /// <summary>
    /// Always builds an OrderRejected event, raises executionEvent if anyone is subscribed, and
    /// returns the same event as an already completed task.
    /// </summary>
    private Task<ProtoOAExecutionEvent> PublishExecutionAsync()
    {
        var failure = CreateErrorEvent(StringTable.StringAt83());
        executionEvent?.Invoke(this, failure);
        return Task.FromResult(failure);
    }

    private static ProtoOAExecutionEvent CreateErrorEvent(string code) =>
        new()
        {
            ExecutionType = ProtoOAExecutionType.OrderRejected,
            ErrorCode = code
        };

    private ProtoOADeal CreateDeal(
        long orderId,
        long positionId,
        long symbolId,
        ProtoOATradeSide side,
        long volume,
        decimal price,
        long timestamp,
        ProtoOAClosePositionDetail? detail = null)
    {
        ProtoOADeal deal = new()
        {
            DealId = Interlocked.Increment(ref dealCounter),
            OrderId = orderId, PositionId = positionId, SymbolId = symbolId,
            TradeSide = side, Volume = volume, FilledVolume = volume,
            ExecutionPrice = (double)price, ExecutionTimestamp = timestamp,
            UtcLastUpdateTimestamp = timestamp, CreateTimestamp = timestamp,
            DealStatus = ProtoOADealStatus.Filled
        };
        if (detail is not null) deal.ClosePositionDetail = detail;
        return deal;
    }

    private void UpsertOrder(ProtoOAOrder order)
    {
        // A matching OrderId is replaced in place, so the order keeps its list position; an
        // unknown id is appended at the end.
        int index = openOrders.FindIndex(candidate => candidate.OrderId == order.OrderId);
        if (index >= 0)
        {
            openOrders[index] = order.Clone();
        }
        else
        {
            openOrders.Add(order.Clone());
        }
    }

    private Quote2? TryGetQuote(long brokerSymbolId, DateTime utc)
    {
        return symbolStates.TryGetValue(brokerSymbolId, out SimulatedSymbol? symbol)
            ? calendar.GetQuote(symbol, utc)
            : null;
    }

    private Quote2 GetQuote(long brokerSymbolId, DateTime utc)
    {
        return TryGetQuote(brokerSymbolId, utc)
            ?? throw new InvalidOperationException($"{StringTable.StringAt72()}{brokerSymbolId}{StringTable.StringAt109()}");
    }

    private SimulatedSymbol GetSeries(long brokerSymbolId)
    {
        return symbolStates.TryGetValue(brokerSymbolId, out SimulatedSymbol? symbol)
            ? symbol
            : throw new InvalidOperationException($"{StringTable.StringAt72()}{brokerSymbolId}{StringTable.StringAt109()}");
    }

    private DateTime GetCurrentTime()
    {
        // Real-time mode truncates to whole milliseconds; for example, 12_345_678 ticks loses
        // 5_678 and becomes 12_340_000.
        if (isRealTime)
        {
            DateTimeOffset now = timeProvider.GetUtcNow();
            DateTime utc = now.UtcDateTime;
            return new DateTime(utc.Ticks - utc.Ticks % TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
        }
        // Otherwise the clock is the offset held in nextPositionId, converted through
        // OffsetToTime.
        long ticks = Volatile.Read(in nextPositionId);
        return OffsetToTime(ticks);
    }

    private DateTime OffsetToTime(long ticks)
    {
        return IsSimulatedTickMode()
            ? liveAnchorTime.AddTicks(ticks)
            : liveAnchorTime.AddMilliseconds(ticks * connectionOptions.Simulation.LiveTickIntervalMs);
    }

    private long TimeToOffset(DateTime utc)
    {
        TimeSpan elapsed = DateTime.SpecifyKind(utc, DateTimeKind.Utc) - liveAnchorTime;
        if (IsSimulatedTickMode())
        {
            return Math.Max(0L, elapsed.Ticks);
        }
        // With LiveTickIntervalMs of 250, an elapsed time of 1_130 ms gives 4.52, which rounds to
        // 5; times before the anchor clamp to 0.
        return Math.Max(0L, (long)Math.Round(elapsed.TotalMilliseconds / connectionOptions.Simulation.LiveTickIntervalMs));
    }

    private bool IsSimulatedTickMode() => string.Equals(
        connectionOptions.Simulation.Mode,
        StringTable.StringAt42(),
        StringComparison.OrdinalIgnoreCase);

    private bool IsNettingAccount => string.Equals(
        connectionOptions.Simulation.AccountingMode,
        StringTable.StringAt110(),
        StringComparison.Ordinal);

    private bool HasPendingWork()
    {
        // The subscription check runs before the lock, so the common busy case avoids locking;
        // position, order and subscription counts are read under syncRoot.
        if (!symbolSubscriptions.IsEmpty)
        {
            return true;
        }
        lock (syncRoot)
        {
            return positionsById.Count > 0 || ordersById.Count > 0 || HasActiveSubscriptions();
        }
    }

    /// <summary>
    /// For example, 10:07:30 floored to a 5-minute interval gives 10:05:00, always with Kind set to
    /// Utc.
    /// </summary>
    private static DateTime FloorToInterval(DateTime utc, TimeSpan interval) =>
        new(utc.Ticks - utc.Ticks % interval.Ticks, DateTimeKind.Utc);

    private static long GetPeriodMilliseconds(ProtoOATrendbarPeriod period) => period switch
    {
        ProtoOATrendbarPeriod.M1 => 60_000L,
        ProtoOATrendbarPeriod.M5 => 300_000L,
        ProtoOATrendbarPeriod.M15 => 900_000L,
        ProtoOATrendbarPeriod.M30 => 1_800_000L,
        ProtoOATrendbarPeriod.H1 => 3_600_000L,
        ProtoOATrendbarPeriod.H4 => 14_400_000L,
        ProtoOATrendbarPeriod.H12 => 43_200_000L,
        ProtoOATrendbarPeriod.D1 => 86_400_000L,
        ProtoOATrendbarPeriod.W1 => 604_800_000L,
        _ => 60_000L
    };

    private static ProtoOASpotEvent CreateSpotEvent(long symbolId, Quote2 quote) =>
        new()
        {
            SymbolId = symbolId,
            Bid = (ulong)Math.Max(0L, quote.BidRelative),
            Ask = (ulong)Math.Max(0L, quote.AskRelative),
            Timestamp = new DateTimeOffset(quote.TimestampUtc).ToUnixTimeMilliseconds()
        };

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ThrowIfFaulted();
    }

    private void ThrowIfFaulted()
    {
        // A recorded fault is rethrown as the inner exception, so every later call fails and still
        // carries the original cause.
        Exception? failure = Volatile.Read(in fault);
        if (failure is not null)
        {
            throw new InvalidOperationException(
                StringTable.StringAt111(),
                failure);
        }
    }
}
