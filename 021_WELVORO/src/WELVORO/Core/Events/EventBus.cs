/*
 * Routes each published event to the handlers registered for the generic type it was published as,
 * calling them in subscription order. Subscribing adds a delegate under the lock, and disposing
 * the returned token removes it. Publish copies the handler list under the lock and invokes the
 * copy outside it. A volatile flag and a concurrent count map let Publish and HasSubscribers skip
 * work without taking the lock.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace WELVORO.Core.Events;

/// <summary>
/// Topic-based in-process event bus. <see cref="Subscribe{T}(Action{T})"/> returns an
/// <see cref="IDisposable"/>; handlers are stored in insertion order.
/// </summary>
public sealed class EventBus : IEventBus
{
    private readonly ILogger<EventBus>? _logger;
    private readonly Dictionary<Type, List<Delegate>> _handlers = [];
    /// <summary>
    /// Mirrors each handler list's Count so that HasSubscribers can read it without the lock. An
    /// entry is removed when its list becomes empty.
    /// </summary>
    private readonly ConcurrentDictionary<Type, int> _subscriberCounts = new();
    private readonly Lock _lock = new();
    /// <summary>
    /// Read without the lock. Each Subscribe and Unsubscribe sets it to whether any handler list
    /// exists.
    /// </summary>
    private volatile bool _hasSubscribers;

    public EventBus(ILogger<EventBus>? logger = null)
    {
        _logger = logger;
    }

    public void Publish<T>(T @event)
        where T : EngineEvent
    {
        ArgumentNullException.ThrowIfNull(@event);

        if (!_hasSubscribers) return;

        List<Delegate> snapshot;
        lock (_lock)
        {
            if (!_handlers.TryGetValue(typeof(T), out var list)) return;
            // Copy so handlers that subscribe or unsubscribe during dispatch cannot disturb
            // enumeration. A handler removed mid-dispatch still receives this event.
            snapshot = [.. list];
        }

        foreach (var raw in snapshot)
        {
            try
            {
                // Lists are keyed by typeof(T), so every stored delegate is one of these two
                // shapes for this T.
                switch (raw)
                {
                    case Action<T> action:
                        action(@event);
                        break;
                    case Func<T, Task> asyncAction:
                        asyncAction(@event).GetAwaiter().GetResult();
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Event handler for {EventType} threw", typeof(T).Name);
                // Rethrowing stops dispatch, so handlers later in the snapshot do not see this
                // event.
                throw;
            }
        }
    }

    /// <summary>
    /// True if any handler is subscribed for <typeparamref name="T"/>. Hot-path producers
    /// use this to skip building events when nobody is listening.
    /// </summary>
    public bool HasSubscribers<T>() where T : EngineEvent
        => _hasSubscribers && _subscriberCounts.TryGetValue(typeof(T), out var c) && c > 0;

    public IDisposable Subscribe<T>(Action<T> handler)
        where T : EngineEvent
    {
        ArgumentNullException.ThrowIfNull(handler);
        return Subscribe(typeof(T), handler);
    }

    /// <summary>Subscribes an async handler. The returned task is awaited synchronously inside <see cref="Publish{T}"/>.</summary>
    public IDisposable Subscribe<T>(Func<T, Task> handler)
        where T : EngineEvent
    {
        ArgumentNullException.ThrowIfNull(handler);
        return Subscribe(typeof(T), handler);
    }

    private IDisposable Subscribe(Type eventType, Delegate handler)
    {
        lock (_lock)
        {
            if (!_handlers.TryGetValue(eventType, out var list))
            {
                list = new List<Delegate>();
                _handlers[eventType] = list;
            }
            list.Add(handler);
            _subscriberCounts[eventType] = list.Count;
            _hasSubscribers = true;
        }

        return new Subscription(this, eventType, handler);
    }

    private void Unsubscribe(Type eventType, Delegate handler)
    {
        lock (_lock)
        {
            if (!_handlers.TryGetValue(eventType, out var list)) return;
            // Removes only the first equal delegate. A handler subscribed twice needs both tokens
            // disposed.
            list.Remove(handler);
            if (list.Count == 0)
            {
                _handlers.Remove(eventType);
                _subscriberCounts.TryRemove(eventType, out _);
            }
            else
            {
                _subscriberCounts[eventType] = list.Count;
            }
            _hasSubscribers = _handlers.Count > 0;
        }
    }

    private sealed class Subscription : IDisposable
    {
        private EventBus? _bus;
        private readonly Type _eventType;
        private readonly Delegate _handler;
        private bool _disposed;

        public Subscription(EventBus bus, Type eventType, Delegate handler)
        {
            _bus = bus;
            _eventType = eventType;
            _handler = handler;
        }

        public void Dispose()
        {
            // A second Dispose does nothing, so a handler is never unsubscribed twice by the same
            // token.
            if (_disposed) return;
            _disposed = true;
            _bus!.Unsubscribe(_eventType, _handler);
        }
    }
}
