using System.Runtime.CompilerServices;

namespace WELVORO.Core.Events;

/// <summary>
/// Strongly-typed in-process event bus. Subscribe<T> returns an IDisposable.
/// </summary>
public interface IEventBus
{
    /// <summary>
    /// Events must derive from EngineEvent, so arbitrary objects cannot be published.
    /// </summary>
    void Publish<T>(T @event) where T : EngineEvent;
    bool HasSubscribers<T>() where T : EngineEvent;
    /// <summary>
    /// Dispose the returned object to unsubscribe. The Func overload takes handlers that return a
    /// Task.
    /// </summary>
    IDisposable Subscribe<T>(Action<T> handler) where T : EngineEvent;
    IDisposable Subscribe<T>(Func<T, Task> handler) where T : EngineEvent;
}
