namespace WELVORO.Core.Contracts;

/// <summary>Settings shared between the stock data loaders and the Massive archives.</summary>
public static class WelvoroMassiveContract
{
    public static class Provider
    {
        /// <summary>Environment variable that selects the data basis of raw stock bars.</summary>
        public const string EmbedEnvironment = "WELVORO_STOCK_DATA_BASIS";

        /// <summary>The value that selects the embedded SIP basis.</summary>
        public const string EmbeddedValue = "sip";
    }
}
