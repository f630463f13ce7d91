/*
 * Records broker fills as snapshots and compares a new fill against the fill a checker instance
 * stores as its last one.
 */
namespace WalkForwardAudit;

internal readonly record struct FillSnapshot(
    DateTime TimestampUtc,
    long Sequence,
    decimal? SignedFillQuantity,
    decimal? FillPrice,
    decimal? Commission,
    long? BrokerOrderId,
    long? PositionId,
    long? DealId);

internal static class FillUtilities
{
    private sealed class ReversalChecker
    {
        public FillSnapshot LastFill;

        internal bool IsOppositeDirection(FillSnapshot fill)
        {
            // A changed order id or price, or a missing quantity, counts as opposite; otherwise
            // LastFill needs a quantity for the sign test.
            return fill.BrokerOrderId != LastFill.BrokerOrderId
                || fill.FillPrice != LastFill.FillPrice
                || !fill.SignedFillQuantity.HasValue
                || Math.Sign(fill.SignedFillQuantity.Value) != Math.Sign(LastFill.SignedFillQuantity!.Value);
        }
    }
}
