namespace WELVORO.Massive;

/// <summary>REST endpoints of the Massive data sets.</summary>
internal static class MassiveDataConstants
{
    internal static class Stocks
    {
        /// <summary>The stock quotes endpoint; the escaped ticker follows.</summary>
        internal static string QuotesEndpoint => Resources.Messages.QuotesEndpointPrefix();
    }
}
