/*
 * Wraps a batch of public trade prints for one symbol. From maps market-data prints to DTOs for
 * sending. ToBatch checks the batch bounds and every DTO. It then rebuilds market-data prints
 * stamped with the event's symbol id and returns them as a TradePrintBatch.
 */
using WELVORO.Core.MarketData;

namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Typed client-only event for public trade prints from one broker symbol session.
/// </summary>
public sealed class LiveBrokerTradePrintsEvent
{
    /// <summary>
    /// Upper bound enforced by ToBatch. A batch of 201 prints is rejected, and so is an empty one.
    /// </summary>
    private const int MaxPrintsPerBatch = 200;

    public required long SymbolId { get; init; }

    public required List<LiveBrokerTradePrintDto> Prints { get; init; }

    /// <summary>Converts prints to a client DTO without copying quotes or static contract metadata.</summary>
    public static LiveBrokerTradePrintsEvent From(long symbolId, IEnumerable<TradePrint> prints) =>
        new()
        {
            SymbolId = symbolId,
            Prints = prints.Select(LiveBrokerTradePrintDto.From).ToList(),
        };

    /// <summary>Validates and converts client-owned DTOs into market-data print evidence.</summary>
    public TradePrintBatch ToBatch()
    {
        // The required modifier is enforced only in object initializers, so a null list must still
        // be rejected here.
        if (SymbolId <= 0 || Prints is null || Prints.Count == 0 || Prints.Count > MaxPrintsPerBatch)
        {
            throw new InvalidDataException(
                $"LiveClientRemote trade prints require a positive symbol id and 1 through {MaxPrintsPerBatch} prints.");
        }

        var prints = new List<TradePrint>(Prints.Count);
        foreach (var dto in Prints)
        {
            // A null SessionVolume passes, because the "is < 0" pattern fails for null. Price is
            // not range-checked.
            if (dto is null
                || dto.TimestampUnixMilliseconds < 0
                || dto.Size < 0
                || dto.SizeScale <= 0
                || !LiveBrokerTradeAggressors.TryParse(dto.Aggressor, out var aggressor)
                || dto.SessionVolume is < 0)
            {
                // A single bad print fails the whole batch, so no partial list is ever returned.
                throw new InvalidDataException(
                    "LiveClientRemote trade prints require non-negative timestamps, sizes and session volumes, a positive size scale, and a known aggressor.");
            }

            // Each print takes the event's symbol id, because the DTO carries none of its own.
            prints.Add(new TradePrint
            {
                SymbolId = SymbolId,
                TimestampUnixMilliseconds = dto.TimestampUnixMilliseconds,
                Price = dto.Price,
                Size = dto.Size,
                SizeScale = dto.SizeScale,
                Aggressor = aggressor,
                TradeId = dto.TradeId,
                SessionVolume = dto.SessionVolume,
            });
        }

        return new TradePrintBatch(SymbolId, prints);
    }
}
