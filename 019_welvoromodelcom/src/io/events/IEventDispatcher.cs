/*
 * A generic dispatcher: subscribe, unsubscribe and check for listeners of one event type, and fire
 * events of that type.
 */
namespace welvoro.model.com.io.events
{
    public interface IEventDispatcher<TEventType>
    {
        void Subscribe(IEventListener<TEventType> sub);

        void Unsubscribe(IEventListener<TEventType> sub);

        void FireEvent(TEventType tevent);

        bool ContainsSubscriber(IEventListener<TEventType> sub);
    }
}
