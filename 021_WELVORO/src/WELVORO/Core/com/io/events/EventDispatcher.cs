/*
 * Passes each fired event to every subscribed listener, in the order they subscribed.
 */
using System.Collections.Generic;
using welvoro.model.com.io.events;

namespace welvoro.core.com.io.events {
	public class EventDispatcher<TEventType> : IEventDispatcher<TEventType> {
		private List<IEventListener<TEventType>> _subscribers = new List<IEventListener<TEventType>>();

		public void Subscribe(IEventListener<TEventType> sub) {
			// Duplicates are allowed, so a listener added twice gets each event twice, and Remove
			// drops only the first copy.
			_subscribers.Add(sub);
		}

		public void Unsubscribe(IEventListener<TEventType> sub) {
			_subscribers.Remove(sub);
		}

		public void FireEvent(TEventType tevent) {
			// Subscribing or unsubscribing from inside HandleEvent makes this foreach throw
			// InvalidOperationException.
			foreach (IEventListener<TEventType> e in _subscribers) {
				e.HandleEvent(tevent);
			}
		}

		public bool ContainsSubscriber(IEventListener<TEventType> sub) {
			return _subscribers.Contains(sub);
		}
	}
}
