/*
 * Settable caps on long position, short position and order quantity, plus a float SanityFactor.
 */
namespace welvoro.model.com.financial.securities
{
    public interface IRiskLimits
    {
        long MaxLongPositions { get; set; }
        long MaxShortPosition { get; set; }
        long MaxOrderQty { get; set; }

        float SanityFactor { get; set; }
    }
}
