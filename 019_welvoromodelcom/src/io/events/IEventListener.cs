/*
 * Handles one event of type TEventType; these are what IEventDispatcher registers.
 */
namespace welvoro.model.com.io.events
{
    public interface IEventListener<TEventType>
    {
        void HandleEvent(TEventType tevent);
    }
}
