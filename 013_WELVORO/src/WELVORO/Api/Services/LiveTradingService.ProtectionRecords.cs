// Moved from piece .86, whose InstrumentResolver part nothing constructs.
namespace WELVORO.Api.Services
{
    public sealed partial class LiveTradingService
    {
        private sealed record PriceLimits(
            string BrokerKey,
            decimal? StopPrice,
            decimal? LimitPrice,
            decimal? TakeProfit,
            decimal? StopLoss);

        private sealed partial record InstrumentRequest(
            decimal? Threshold,
            decimal? MinPrice,
            string Description,
            string Tag,
            IReadOnlyList<long> InstrumentIds);
    }
}
