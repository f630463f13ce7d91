/*
 * Signals a denied market data permission; since it derives from InvalidOperationException,
 * handlers for that type also catch it.
 */
namespace WELVORO.Core.LiveBroker;

public sealed class LiveBrokerMarketDataPermissionDeniedException : InvalidOperationException
{
    public LiveBrokerMarketDataPermissionDeniedException(string message) : base(message)
    {
    }

    public LiveBrokerMarketDataPermissionDeniedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
