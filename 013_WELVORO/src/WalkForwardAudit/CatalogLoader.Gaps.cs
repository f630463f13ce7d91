using WELVORO.Alpaca;
using WELVORO.Api.Endpoints;
using WELVORO.Core.Concurrency;
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;

namespace WalkForwardAudit {
    /// <summary>The per-folder lock and the credentialed download that ReadCatalogAsync calls.</summary>
    internal static partial class CatalogLoader
    {
        /// <summary>One lock per full data-folder path, so one catalog download runs at a time.</summary>
        private static readonly KeyedAsyncLock CatalogLock = new();

        /// <summary>
        /// Builds the stock-venue Alpaca configuration with the stored or configured credentials,
        /// as the Alpaca data routes do for a request without overrides, and hands it to the download.
        /// </summary>
        private static Task DownloadWithCredentialsAsync(
            WelvoroConfiguration configuration,
            IBrokerCredentialService? credentialService,
            Func<AlpacaApiConfiguration, CancellationToken, Task> download,
            CancellationToken token)
            => download(AlpacaDataEndpoints.BuildAlpacaApiConfiguration(configuration, null, useCrypto: false, credentialService), token);
    }
}
