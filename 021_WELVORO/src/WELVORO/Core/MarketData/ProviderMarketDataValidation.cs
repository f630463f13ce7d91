/*
 * Checks one bar received from a provider and throws InvalidDataException at the first failed
 * check; it returns normally only when every check passes.
 */
using System;
using System.IO;

namespace WELVORO.Core.MarketData;

public static class ProviderMarketDataValidation
{
    public static void RequireValidBar(string providerName, DateTime timestamp, decimal open, decimal high, decimal low, decimal close, decimal volume)
    {
        // The provider name goes into every error message, so a blank name is rejected before any
        // bar data is checked.
        ArgumentException.ThrowIfNullOrWhiteSpace(providerName);
        if (timestamp == default) throw new InvalidDataException(providerName + " returned bar with invalid timestamp.");
        if (timestamp == DateTime.MaxValue) throw new InvalidDataException(providerName + " returned bar with invalid timestamp.");
        if (open <= 0 || high <= 0 || low <= 0 || close <= 0) throw new InvalidDataException(providerName + " returned zero or negative bar price.");
        // Example: open 10, close 12, high 11 fails because 11 is below 12.
        if (high < Math.Max(open, close)) throw new InvalidDataException(providerName + " returned inconsistent bar data: high is below open/close.");
        if (low > Math.Min(open, close)) throw new InvalidDataException(providerName + " returned inconsistent bar data: low is above open/close.");
        // Zero volume is accepted.
        if (volume < 0m) throw new InvalidDataException(providerName + " returned negative bar volume.");
    }

}
