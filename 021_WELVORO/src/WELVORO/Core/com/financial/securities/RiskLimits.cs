/*
 * Holds per-instrument limits on long and short position, order size and a sanity factor as plain
 * settable values with no checks here.
 */
using welvoro.model.com.financial.securities;

namespace welvoro.core.com.financial.securities;

[Serializable]
public class RiskLimits : IRiskLimits
{
    public long MaxLongPositions { get; set; }  
    public long MaxShortPosition { get; set; }
    public long MaxOrderQty { get; set; }
    public float SanityFactor { get; set; }
}
