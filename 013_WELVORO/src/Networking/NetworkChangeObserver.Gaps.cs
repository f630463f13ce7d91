/*
 * Keeps a single process-wide observer that turns both address and availability changes into one
 * Changed notification.
 */
using System.Net.NetworkInformation;

namespace Networking;

internal sealed partial class NetworkChangeObserver
{
    /// <summary>The one observer of the process's network changes.</summary>
    public static NetworkChangeObserver Instance { get; } = new();

    /// <summary>
    /// The constructor is private, so Instance is the only observer.
    /// </summary>
    private NetworkChangeObserver()
    {
    }

    /// <summary>
    /// The event arguments are dropped; listeners learn only that something changed.
    /// </summary>
    private void HandleAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => Raise();

    private void HandleAddressChanged(object? sender, EventArgs e) => Raise();

    private void Raise()
    {
        EventHandler? handlers;
        // The handler list is copied under the lock and invoked outside it. A handler may
        // therefore subscribe or unsubscribe during the call without blocking on _gate, and the
        // copy is not affected by that change.
        lock (_gate)
        {
            handlers = _changed;
        }

        handlers?.Invoke(this, EventArgs.Empty);
    }
}
