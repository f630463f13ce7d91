/*
 * Chooses the connection factory for a configuration: the connect-service factory when the client
 * secret calls for it, then the plain factory for hosts in a fixed list of three names, and
 * otherwise the validating factory with no custom certificate callback.
 */
using System;
using WELVORO.CTrader.Api.Connect;
using WELVORO.CTrader.Configuration;
using ConnectionFactories;
using Localization;

namespace App.Trading
{
    internal static class ConnectionSetup
    {
        public static IScheduler CreateFactory(CTraderConfiguration configuration)
        {
            if (CTraderConnect.UsesConnectService(configuration.ClientSecret))
            {
                return new AuthorizedConnectionFactory();
            }
            if (IsKnownHost(configuration.Host))
            {
                return new PlainConnectionFactory();
            }
            return new ValidatedConnectionFactory(null);
        }

        internal static bool IsKnownHost(string host)
        {
            // Null, empty or whitespace-only hosts never count as known, so they fall through to
            // the validating factory.
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }
            // Trimming and lowercasing first means " Host " and "host" compare the same.
            string text = host.Trim().ToLowerInvariant();
            return text == StringTable.LoadString465() || text == StringTable.LoadString467() || text == StringTable.LoadString466();
        }
    }
}
