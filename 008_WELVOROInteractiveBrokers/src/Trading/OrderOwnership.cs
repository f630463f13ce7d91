/*
 * Declares an immutable positional record holding one order's account scope, client order id,
 * symbol, volume, side, type and time in force.
 */
namespace Trading
{
    /// <summary>
    /// The last five parameters default to null or false, so callers can omit them; record equality
    /// compares every property.
    /// </summary>
    internal sealed record OrderOwnership(
        int Version,
        string AccountScope,
        string ClientOrderId,
        long SymbolId,
        long Volume,
        int Side,
        int OrderType,
        string Label,
        string Comment,
        string TimeInForce,
        bool Unresolved,
        long? NativeOrderId,
        int? VolumeDigits = null,
        bool IsClosingOrder = false,
        string CoverageAnchorReference = null,
        string CoverageRegistrationReference = null,
        bool OutsideRth = false
    );
}
