/*
 * Passes network availability and address changes on to the registered handlers, hooking the
 * static NetworkChange events only once for all handlers.
 */
using System.Net.NetworkInformation;
using Analytics.Series;

namespace Networking;

internal sealed partial class NetworkChangeObserver : ClockSource
{
    private EventHandler? _changed;
    private bool _subscriptionsActive;

    public void AddChangedHandler(EventHandler handler)
    {
        lock (_gate)
        {
            _changed += handler;
            if (_subscriptionsActive)
            {
                return;
            }

            try
            {
                NetworkChange.NetworkAvailabilityChanged += HandleAvailabilityChanged;
                NetworkChange.NetworkAddressChanged += HandleAddressChanged;
                // Set only after subscribing succeeds; if the platform throws, it stays false so
                // the next call tries again, and the handler is kept either way.
                _subscriptionsActive = true;
            }
            catch (Exception ex) when (ex is PlatformNotSupportedException or NetworkInformationException)
            {
            }
        }
    }
}
