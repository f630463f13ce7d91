/*
 * Exposes two long readings, GetReqdChgQty and GetTicks, with no setters.
 */
namespace welvoro.model.com.market
{

    public interface IQtyAtTicks
    {

        long GetReqdChgQty();

        long GetTicks();

    }

}
