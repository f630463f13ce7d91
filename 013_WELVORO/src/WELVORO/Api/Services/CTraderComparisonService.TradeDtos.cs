using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class CTraderComparisonService
{
    /// <summary>
    /// The stored trades' form of ProjectClosedTrades (CTraderComparisonService.TradeComparison.cs), which the
    /// trade loader calls with a saved result's trades: open trades are dropped, and a closed trade
    /// missing its exit or its gross profit in account currency throws, with the trade id.
    /// </summary>
    private static IReadOnlyList<TradeRecord> ProjectClosedTrades(IReadOnlyList<TradeDto> trades, int expectedCount)
    {
        ArgumentNullException.ThrowIfNull(trades);
        var records = new List<TradeRecord>(expectedCount);
        foreach (var trade in trades)
        {
            if (trade.IsOpen)
                continue;
            if (!trade.ExitTime.HasValue || !trade.ExitPrice.HasValue || !trade.GrossProfitAccountCurrency.HasValue)
                throw new InvalidDataException($"{Localization.Messages.Pe()}{trade.Id}{Localization.Messages.PF()}");
            var label = $"{Localization.Messages.Pe()}{trade.Id}";
            var direction = ToBuyOrSell(trade.Direction, label);
            ValidateTradeTimes(trade.EntryTime, trade.ExitTime.Value, trade.EntryPrice, trade.ExitPrice.Value, trade.Quantity, label);
            records.Add(new TradeRecord(direction, trade.EntryTime, trade.ExitTime.Value, trade.EntryPrice, trade.ExitPrice.Value, trade.Quantity, trade.GrossProfitAccountCurrency.Value));
        }
        return RequireTradeCount(records, expectedCount);
    }
}
