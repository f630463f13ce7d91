using Microsoft.Extensions.Logging;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// The native Client Portal backend that the data service prefers. The native engine library
/// (native/WELVORO.NativeEngine) exports symbol and order-code helpers but no Interactive Brokers
/// transport, so no native client can be made here: TryCreatePreferred says so and the data
/// service falls back to the client that InteractiveBrokersClientFactory creates.
/// </summary>
internal static class NativeInteractiveBrokersClient
{
    internal const string NativeBackendName = "CPAPI";

    internal static IInteractiveBrokersClient? TryCreatePreferred(
        InteractiveBrokersConfiguration configuration, ILoggerFactory? loggerFactory, out Exception? failure)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        failure = new NotSupportedException("The native engine library has no Interactive Brokers transport.");
        return null;
    }
}
