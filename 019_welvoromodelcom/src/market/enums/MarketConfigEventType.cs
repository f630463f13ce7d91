/*
 * Kinds of market configuration change: added, modified or deleted.
 */
namespace welvoro.model.com.market.enums
{
    public enum MarketConfigEventType
    {
        Added, Modified, Deleted
    }
}
