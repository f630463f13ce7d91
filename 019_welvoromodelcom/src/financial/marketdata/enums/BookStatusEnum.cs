/*
 * Book states; Crossed has value 0, so it is the enum's default.
 */
namespace welvoro.model.com.financial.marketdata.enums
{
    public enum BookStatusEnum
    {
        Crossed, Locked, Stale, Normal
    }
}
