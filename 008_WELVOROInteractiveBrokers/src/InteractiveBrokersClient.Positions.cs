/*
 * Reads the account's open positions from the IB portfolio endpoint and turns them into two views:
 * unrealized PnL keyed by contract id, and ProtoOAPosition objects. Both methods request the same
 * path and require the response to be a JSON array. GetPositionsAsync also updates shared client
 * state: it passes the array to ApplyPositionArray, records per-contract quantity precision in
 * positionQuantities, and refreshes entries in positionCache. Those cached entries supply the stop
 * loss, take profit, label and comment for each returned position.
 */
using System.Text.Json;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient
{
    public async Task<IReadOnlyDictionary<long, LiveBrokerPositionUnrealizedPnl>> GetPositionUnrealizedPnlAsync(
        CancellationToken cancellationToken)
    {
        // The account code is escaped so it always forms a single URL path segment.
        using var document = await SendDocumentRequestAsync(
            HttpMethod.Get,
            $"/v1/api/portfolio/{Uri.EscapeDataString(configuration.AccountCode)}/positions",
            null,
            cancellationToken);

        if (document.RootElement.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("IB portfolio positions response is not an array.");

        // One timestamp is taken before the loop, so every entry in the result carries the same
        // time.
        var timestampUtc = DateTime.UtcNow;
        // Entries are stored by indexer, so if a conid appears twice, the later row replaces the
        // earlier one.
        var byPositionId = new Dictionary<long, LiveBrokerPositionUnrealizedPnl>();
        foreach (var row in EnumerateArrayElements(document.RootElement))
        {
            var conid = ReadOptionalLong(row, "conid", "contractId");
            var quantity = ReadRequiredDecimal(row, "position", "quantity", "size");
            var unrealizedPnl = ReadRequiredDecimal(row, "unrealizedPnl", "unrealized_pnl", "unrealizedpnl");
            // Unlike GetPositionsAsync, rows without a positive conid or a quantity are
            // skipped here rather than rejected. Flat positions and rows without an unrealized PnL
            // are skipped too.
            if (conid is not > 0 || quantity is null || quantity.Value == 0 || unrealizedPnl is null)
                continue;

            // Falls back through the average-price keys in order when no market price is present;
            // a null result is passed on unchanged.
            var marketPrice = ReadRequiredDecimal(row, "mktPrice", "marketPrice", "avgPrice", "averagePrice");
            byPositionId[conid.Value] = new LiveBrokerPositionUnrealizedPnl(
                conid.Value,
                unrealizedPnl.Value,
                null,
                marketPrice,
                timestampUtc);
        }

        return byPositionId;
    }

    public async Task<IReadOnlyList<ProtoOAPosition>> GetPositionsAsync(CancellationToken cancellationToken)
    {
        using var document = await SendDocumentRequestAsync(
            HttpMethod.Get,
            $"/v1/api/portfolio/{Uri.EscapeDataString(configuration.AccountCode)}/positions",
            null,
            cancellationToken);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("IB portfolio positions response is not an array.");

        // This runs before any row is validated, so its effect stays even if a later row throws.
        ApplyPositionArray(document.RootElement);

        var nowUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var positions = new List<ProtoOAPosition>();
        foreach (var row in EnumerateArrayElements(document.RootElement))
        {
            var conid = ReadOptionalLong(row, "conid", "contractId");
            var quantity = ReadRequiredDecimal(row, "position", "quantity", "size");
            // Any single malformed row aborts the whole call, and no partial list is returned.
            if (conid is not > 0 || quantity is null)
                throw new InvalidDataException("IB portfolio position row is missing its contract id or quantity.");
            if (quantity.Value == 0)
                continue;

            // Contract details are fetched one row at a time, awaited in sequence.
            var contract = await GetContractAsync(conid.Value, cancellationToken);
            if (!IsSupportedAsset(contract))
                continue;

            // Decimal places are measured on the absolute quantity, so short positions are checked
            // the same way as long ones.
            var quantityDigits = GetDecimalPlaces(Math.Abs(quantity.Value));
            if (quantityDigits > contract.VolumeDigits)
                throw new InvalidDataException(
                    $"IB position for {contract.DisplayTicker} has quantity {Math.Abs(quantity.Value)} with more decimals than the supported {contract.VolumeDigits} volume digits.");

            // Across calls, the largest decimal count seen for a contract is kept.
            positionQuantities.AddOrUpdate(contract.Conid, quantityDigits, (_, existing) => Math.Max(existing, quantityDigits));

            // A negative quantity means a short position, e.g. -3 becomes Sell and 3 becomes Buy.
            var side = quantity.Value < 0 ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy;
            var volume = ToProviderRelativePriceOrThrow(quantity, contract, "position", false);
            var averageCost = ReadRequiredDecimal(row, "avgPrice", "averagePrice", "avgCost", "averageCost");
            if (averageCost is null || averageCost.Value <= 0)
                throw new InvalidDataException($"IB position for conid {conid.Value} has no valid average cost.");

            // A cached entry keeps its label, comment and protection levels, while side, volume
            // and entry price are always overwritten from the broker row.
            var entry = positionCache.TryGetValue(contract.Conid, out var cached)
                ? cached
                : new EntryOrderRequest(contract.Conid, side, volume, null, null, averageCost.Value, null, null);
            entry = entry with { Side = side, Volume = volume, EntryPrice = averageCost.Value };
            positionCache[contract.Conid] = entry;

            var position = new ProtoOAPosition
            {
                PositionId = contract.Conid,
                Price = (double)averageCost.Value,
                UtcLastUpdateTimestamp = nowUnixMs,
                TradeData = BuildTradeData(contract.Conid, side, volume, entry.Label, entry.Comment)
            };

            if (entry.StopLoss.HasValue)
                position.StopLoss = (double)entry.StopLoss.Value;
            if (entry.TakeProfit.HasValue)
                position.TakeProfit = (double)entry.TakeProfit.Value;

            // Runs after the cached stop loss and take profit are set, so it acts on a position
            // that already carries them.
            SyncProtectionFromOrders(position);
            positions.Add(position);
        }

        return positions;
    }
}
