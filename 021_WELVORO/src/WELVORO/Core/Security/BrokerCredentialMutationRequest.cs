/*
 * Records that carry a broker API key and secret; both override ToString so printing or logging
 * them shows [redacted] in place of the values.
 */
namespace WELVORO.Core.Security
{
    public sealed record BrokerCredentialPair(string ApiKey, string ApiSecret)
    {
        public override string ToString()
        {
            return "BrokerCredentialPair { ApiKey = [redacted], ApiSecret = [redacted] }";
        }
    }

    public sealed record BrokerCredentialExternalOverride(
        string ApiKey,
        string ApiSecret,
        string Source)
    {
        public override string ToString()
        {
            // Source is printed as given; only the key and secret are masked.
            return "BrokerCredentialExternalOverride { Source = " + Source + ", ApiKey = [redacted], ApiSecret = [redacted] }";
        }
    }
}
