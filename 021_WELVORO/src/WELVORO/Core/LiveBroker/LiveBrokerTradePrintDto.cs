/*
 * Carries one trade print in a JSON-friendly shape. From copies a market-data print field by field
 * and turns its aggressor into a wire string. LiveBrokerTradePrintsEvent.ToBatch validates these
 * DTOs and turns them back into prints.
 */
using WELVORO.Core.MarketData;

namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Transport shape for one client-owned broker trade print.
/// </summary>
public sealed class LiveBrokerTradePrintDto
{
    /// <summary>
    /// Defaults to 1 when omitted, unlike the required members. ToBatch rejects zero or negative
    /// values.
    /// </summary>
    public long SizeScale { get; init; } = 1;

    public required long TimestampUnixMilliseconds { get; init; }

    public required decimal Price { get; init; }

    public required long Size { get; init; }

    /// <summary>
    /// Holds the wire form from LiveBrokerTradeAggressors.ToWire. ToBatch parses it back with
    /// TryParse and rejects unknown values.
    /// </summary>
    public required string Aggressor { get; init; }

    public string? TradeId { get; init; }

    public long? SessionVolume { get; init; }

    /// <summary>Converts a validated market-data trade print into a JSON-safe DTO.</summary>
    public static LiveBrokerTradePrintDto From(TradePrint print)
    {
        ArgumentNullException.ThrowIfNull(print);

        return new LiveBrokerTradePrintDto
        {
            TimestampUnixMilliseconds = print.TimestampUnixMilliseconds,
            Price = print.Price,
            Size = print.Size,
            SizeScale = print.SizeScale,
            Aggressor = LiveBrokerTradeAggressors.ToWire(print.Aggressor),
            TradeId = print.TradeId,
            SessionVolume = print.SessionVolume,
        };
    }
}
