/*
 * Builds the trade-by-trade view of one comparison row. It finds the persisted status and its row,
 * reads the saved request, loads both trade lists and pairs them strictly by position, not by time
 * or price. An unknown comparison answers 404, and a request file that is absent or deserializes
 * to null answers 409, both through CTraderComparisonTradesException.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;

namespace WELVORO.Api.Services;

public sealed partial class CTraderComparisonService
{
    /// <summary>
    /// A comparison's completed row, trade by trade: the WELVORO and cTrader trades at each
    /// position, matched when their five compared fields agree, and the side a surplus trade is on.
    /// </summary>
    public async Task<CTraderComparisonTradePairsResponse> GetTradePairsAsync(string comparisonId, string backtestId, CancellationToken cancellationToken)
    {
        var directory = ComparisonPath(comparisonId);
        // Ids are compared case-insensitively, so a differently cased id still finds the
        // comparison.
        var status = ReadPersistedStatuses().FirstOrDefault(item => string.Equals(item.Id, comparisonId, StringComparison.OrdinalIgnoreCase))
            ?? throw new CTraderComparisonTradesException(StatusCodes.Status404NotFound, ComparisonTradesUnavailable, "Comparison " + comparisonId + " was not found.");
        var row = FindResultRow(status, backtestId);
        var requestPath = Path.Combine(directory, "request.json");
        var request = File.Exists(requestPath)
            ? WelvoroJsonSerializer.Deserialize<CTraderComparisonRequest>(await File.ReadAllTextAsync(requestPath, cancellationToken).ConfigureAwait(false), jsonOptions)
            : null;
        if (request is null)
            throw new CTraderComparisonTradesException(StatusCodes.Status409Conflict, ComparisonTradesUnavailable, "Comparison " + comparisonId + " has no request.");

        var welvoro = await LoadLocalTradesAsync(request, row).ConfigureAwait(false);
        var cTrader = await LoadCTraderTradesAsync(row, cancellationToken).ConfigureAwait(false);
        var pairs = new List<CTraderComparisonTradePair>();
        // The loop runs to the longer list: 5 WELVORO and 3 cTrader trades give pairs 1 to 5, with
        // 4 and 5 WELVORO-only. Differences are computed only when both sides exist, and a pair
        // counts as matched only when none are found.
        for (var index = 0; index < Math.Max(welvoro.Trades.Count, cTrader.Trades.Count); index++)
        {
            var left = index < welvoro.Trades.Count ? welvoro.Trades[index] : null;
            var right = index < cTrader.Trades.Count ? cTrader.Trades[index] : null;
            var differences = left is not null && right is not null ? FindTradeDifferences(left, right) : [];
            pairs.Add(new CTraderComparisonTradePair
            {
                Index = index + 1,
                Status = left is null ? TradePairStatusCTraderOnly
                    : right is null ? TradePairStatusWelvoroOnly
                    : differences.Count == 0 ? TradePairStatusMatched : TradePairStatusMismatched,
                WelvoroTrade = left,
                CTraderTrade = right,
                WelvoroNetProfit = left is null ? null : welvoro.NetProfits[index],
                CTraderNetProfit = right is null ? null : cTrader.NetProfits[index],
                Differences = differences
            });
        }

        return new CTraderComparisonTradePairsResponse { ComparisonId = status.Id, BacktestId = row.BacktestId, Pairs = pairs };
    }
}
