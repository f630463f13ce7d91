/*
 * One price level of a book: price, size, order count and an entry id.
 */
namespace welvoro.model.api.com.financial.marketdata
{
    public interface AMBookEntry
    {
        string EntryID { get; set; }
        double Price { get; set; }
        long Size { get; set; }
        int NumOrders { get; set; }
    }
}
