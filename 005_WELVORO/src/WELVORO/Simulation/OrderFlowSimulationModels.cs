/*
 * Records describe a simulated futures product and one dated contract of it; the contract takes
 * its tick size, price digits and two lookup keys from its product.
 */
using WELVORO.Core.Futures;

namespace WELVORO.Simulation;

public sealed record SimulationOrderFlowProduct(
    string Root,
    string Underlying,
    string Description,
    decimal TickSize,
    decimal PointValue,
    string Currency,
    decimal DecemberAnchor,
    double DailyReturnSd,
    double RateScale,
    double SizeScale,
    double BookScale
);

public sealed record SimulationOrderFlowContract(
    string Symbol,
    string ContractCode,
    SimulationOrderFlowProduct Product,
    int Year,
    int Month,
    DateOnly? Expiry,
    decimal AnchorPrice
)
{
    public decimal TickSize => Product.TickSize;

    public int PriceDigits => FuturesSymbology.DigitsForTick(Product.TickSize);

    /// <summary>
    /// Year and month are joined unpadded, so year 2024 and month 3 on underlying U give "U:20243";
    /// contracts with different roots share this key.
    /// </summary>
    public string DailyPathKey => $"{Product.Underlying}:{Year}{Month}";

    public string StreamKey => $"{Product.Root}:{Year}{Month}";
}
