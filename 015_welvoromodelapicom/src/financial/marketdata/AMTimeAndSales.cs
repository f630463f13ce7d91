/*
 * One trade print: size, price and its side as a SideEnum.
 */
namespace welvoro.model.api.com.financial.marketdata
{
    public interface AMTimeAndSales
    {
        long Size { get; set; }
        double Price { get; set; }
        SideEnum Side { get; set; }
    }
}
