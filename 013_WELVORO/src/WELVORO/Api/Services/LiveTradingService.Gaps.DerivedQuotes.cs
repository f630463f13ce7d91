using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine;

namespace WELVORO.Api.Services;

// Spot times, derived quotes and currency sources, broker positions and protection prices.
public sealed partial class LiveTradingService
{
    /// <summary>A spot event's broker timestamp (Unix milliseconds) as a UTC time.</summary>
    private static DateTime GetSpotTime(ProtoOASpotEvent spot)
        => DateTimeOffset.FromUnixTimeMilliseconds(spot.Timestamp).UtcDateTime;

    internal sealed partial class DerivedQuoteSeries
    {
        public DerivedQuoteSeries(Symbol instrument, Timeframe period)
        {
            Instrument = instrument;
            Period = period;
            Ticks = new List<Tick>();
            CurrentBarStart = long.MinValue;
        }

        /// <summary>The accepted quotes, oldest first.</summary>
        public IReadOnlyList<Tick> Quotes => Ticks;
    }

    internal sealed partial class SpotQuoteConverter
    {
        public SpotQuoteConverter(Symbol instrument, TimeSpan maxAge)
        {
            Instrument = instrument;
            MaxAge = maxAge;
        }

        /// <summary>Forgets both sides and the clock, so the next events build the quote afresh.</summary>
        public void Reset()
        {
            BidPrice = null;
            AskPrice = null;
            LastBidTime = null;
            LastAskTime = null;
            LastQuoteTime = null;
        }
    }

    private sealed partial class CurrencySource
    {
        /// <summary>The conversion instrument this source feeds into the run.</summary>
        public required SymbolConfig SymbolConfig { get; init; }

        public SymbolConfig Instrument => SymbolConfig;

        /// <summary>The session entry whose market-data client delivers this source's spots.</summary>
        public required LiveSessionEntry Feed { get; init; }

        /// <summary>Builds quotes from the buffered spot events, one side at a time.</summary>
        public required SpotQuoteConverter Accumulator { get; init; }

        /// <summary>The handler that buffers spots until replay takes over (removed by ReplayBufferedEvents).</summary>
        public EventHandler<ProtoOASpotEvent>? SeedHandler { get; set; }
    }

    /// <summary>The quote a buffered spot event completes, or null while a side is missing or stale.</summary>
    private static Tick? CreateSeedTick(CurrencySource source, ProtoOASpotEvent spot)
        => source.Accumulator.ToTick(spot);

    /// <summary>
    /// A quote older than the route allows is still good at the start when the source's history
    /// was recovered through the start and held no newer quote (the market did not move).
    /// </summary>
    private static bool IsQuoteGapCovered(CurrencySource source, DateTime lastQuoteAtUtc, DateTime startUtc, TimeSpan maxAge)
        => source.RecoveredThroughUtc is { } recovered && recovered >= startUtc && lastQuoteAtUtc <= recovered;

    /// <summary>The request's venues: the ledger's connection options, then the market data's.</summary>
    private static (LiveVenueConnectionOptions Ledger, LiveVenueConnectionOptions MarketData) ResolveSessionVenue(LiveSessionStartRequest request)
    {
        var ledger = ResolveBrokerVenueOptions(request);
        return (ledger, request.DataFeedVenueOptions ?? ledger);
    }

    /// <summary>
    /// Broker positions speak for the session only while it trades its own broker symbol through
    /// a broker client in this process (a remote session's positions belong to its worker).
    /// </summary>
    private static bool HasBrokerPositionAuthority(LiveSessionEntry session)
        => session.BrokerClient is not null && !session.IsRemote && session.BrokerSymbolId > 0;

    /// <summary>Broker symbol names match when both are given, trimmed, ignoring case.</summary>
    private static bool IsSameBrokerSymbol(string? left, string? right)
        => !string.IsNullOrWhiteSpace(left)
            && !string.IsNullOrWhiteSpace(right)
            && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);

    private static string? GetBrokerSymbolName(LiveSessionEntry session)
        => ResolveSymbolForHotPath(session, session.BrokerSymbolId);

    /// <summary>
    /// The price grid of a broker symbol: the one the broker reported for it, else the session's
    /// own for its symbol, else the grid of the symbol's digits.
    /// </summary>
    private static LiveBrokerPriceContract GetPriceContract(LiveSessionEntry session, long symbolId)
    {
        if (session.PriceContracts.TryGetValue(symbolId, out var contract))
            return contract;
        if (symbolId == session.BrokerSymbolId && session.PriceContract is not null)
            return session.PriceContract;
        return LiveBrokerPriceContract.FromDecimalDigits(
            session.SymbolDigits[symbolId], symbolId.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>A protection price moved to the nearest step of the symbol's grid (half away from zero).</summary>
    private static bool TryAlignProtectionPrice(LiveSessionEntry session, long symbolId, decimal price, out decimal aligned)
    {
        var increment = GetPriceContract(session, symbolId).ResolveIncrement(price);
        aligned = increment > 0m
            ? Math.Round(price / increment, MidpointRounding.AwayFromZero) * increment
            : price;
        return aligned > 0m;
    }

    /// <summary>Whether the broker still reports the position open (a positive volume).</summary>
    private static bool IsBrokerPositionOpen(LiveSessionEntry session, long positionId)
        => session.BrokerPositions.TryGetValue(positionId, out var position) && position.VolumeUnits > 0L;

    /// <summary>
    /// BuildProtection's working state: the position's side, whether the owner's state is used,
    /// the session whose orders own the protection and the quantity contract of its volumes.
    /// </summary>
    private sealed class ProtectionCalcState
    {
        public bool IsShort;
        public bool UsesOwnerState;
        public LiveSessionEntry OrderOwner = null!;
        public LiveBrokerQuantityContract QuantityContract = null!;

        /// <summary>
        /// A working order protects the position when it protects the position's side and, if it
        /// hangs on a parent order, that parent is one of the owning session's tracked orders.
        /// </summary>
        public bool Protects(LiveBrokerProtectionOrder order)
            => order.IsBuy == !IsShort
                && (order.ParentOrderId is not { } parent || OrderOwner.TrackedBrokerOrders.Values.Any(tracked => tracked.CTraderOrderId == parent));

        /// <summary>The orders' protected volume in lots.</summary>
        public decimal SumLots(List<LiveBrokerProtectionOrder> orders)
            => orders.Sum(order => QuantityContract.ConvertTransportToLots(order.Volume));
    }

    /// <summary>ComputeProtectionPrices' working state: whether the position is short.</summary>
    private sealed class PositionProtectionState
    {
        public bool IsShort;

        /// <summary>A working order protects the position when it protects the position's side.</summary>
        public bool Protects(LiveBrokerProtectionOrder order) => order.IsBuy == !IsShort;
    }

    /// <summary>Whether the session is an instrument whose broker state another session, its execution owner, holds.</summary>
    private static bool IsExecutionView(LiveSessionEntry session)
        => session.ExecutionOwner is { } owner && !ReferenceEquals(owner, session);

    /// <summary>The broker symbol of a session's position: the one reported for the position, else the session's own.</summary>
    private static bool TryGetPositionBrokerSymbol(LiveSessionEntry session, long positionId, out long brokerSymbolId)
    {
        brokerSymbolId = (session.OwnedPositionRows.TryGetValue(positionId, out var position) || session.BrokerPositionRows.TryGetValue(positionId, out position))
            && position.SymbolId > 0
                ? position.SymbolId
                : session.BrokerSymbolId;
        return brokerSymbolId > 0;
    }

    /// <summary>A protection detail prefixed with the broker symbol it concerns, when the session knows its name.</summary>
    private static string DescribeForSymbol(LiveSessionEntry session, long symbolId, string detail)
        => ResolveSymbolForHotPath(session, symbolId) is { } name ? name + ": " + detail : detail;
}
