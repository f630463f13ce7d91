/*
 * Recognizes internal broker symbol keys made of a provider prefix, a colon and an all-digit id,
 * with an optional trailing dot and market name. The market suffix is stripped first. The prefix
 * is then normalized and checked against a fixed set of provider ids.
 */
using System;
using System.Linq;
using WELVORO.Core.Models;

namespace WELVORO.Core.LiveBroker;

public static class BrokerSymbolKeys
{
    public static bool IsInternalBrokerSymbolKey(string? symbolText)
    {
        string? value = symbolText?.Trim();
        if (string.IsNullOrWhiteSpace(value))
            return false;

        string key = value;
        // Only the last dot is considered, and it is stripped only when the text after it parses
        // as a Market value, ignoring case. Otherwise the dot stays in the key, so an id ending in
        // an unparsable suffix then fails the digit check.
        int venueSeparator = value.LastIndexOf('.');
        if (venueSeparator > 0 &&
            venueSeparator < value.Length - 1 &&
            Enum.TryParse(value[(venueSeparator + 1)..],
                true,
                out Market _))
        {
            key = value[..venueSeparator];
        }

        // The first colon splits the prefix from the id. A colon at either end, or no colon at
        // all, rejects the key.
        int providerSeparator = key.IndexOf(':');
        if (providerSeparator <= 0 || providerSeparator >= key.Length - 1)
            return false;

        if (!IsKnownProviderPrefix(key[..providerSeparator]))
            return false;

        string suffix = key[(providerSeparator + 1)..];
        // char.IsDigit accepts any Unicode decimal digit, not only ASCII 0-9.
        return suffix.Length > 0 && suffix.All(char.IsDigit);
    }

    public static bool IsKnownProviderPrefix(string prefix)
    {
        if (!TradingVenueIds.TryNormalize(prefix, out string providerId))
            return false;

        // Matching ignores case. Prefixes that TryNormalize cannot resolve are rejected before any
        // comparison is made.
        return string.Equals(
                   providerId,
                   ProviderIds.CTraderReplica,
                   StringComparison.OrdinalIgnoreCase) ||
               string.Equals(
                   providerId,
                   ProviderIds.CTraderOpenApi,
                   StringComparison.OrdinalIgnoreCase) ||
               string.Equals(
                   providerId,
                   ProviderIds.InteractiveBrokersReplica,
                   StringComparison.OrdinalIgnoreCase) ||
               string.Equals(
                   providerId,
                   ProviderIds.TradovateReplica,
                   StringComparison.OrdinalIgnoreCase) ||
               string.Equals(
                   providerId,
                   ProviderIds.Paper,
                   StringComparison.OrdinalIgnoreCase) ||
               string.Equals(
                   providerId,
                   ProviderIds.CTrader,
                   StringComparison.OrdinalIgnoreCase) ||
               string.Equals(
                   providerId,
                   ProviderIds.InteractiveBrokers,
                   StringComparison.OrdinalIgnoreCase) ||
               string.Equals(
                   providerId,
                   ProviderIds.Tradovate,
                   StringComparison.OrdinalIgnoreCase);
    }
}
