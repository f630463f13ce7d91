/*
 * Tags a price as high or low; High is the default.
 */
namespace welvoro.model.com.financial.marketdata.enums
{
    public enum HighLowType
    {
        High, Low
    }
}
