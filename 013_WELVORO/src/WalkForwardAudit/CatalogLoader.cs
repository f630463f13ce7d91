/*
 * Makes sure an instrument catalog file exists in the configured data folder and turns load
 * failures into an HTTP problem result. TryLoadAsync resolves services and calls
 * InitializeServicesAsync, which hands ReadCatalogAsync a callback that downloads through a new
 * AlpacaDataService. ReadCatalogAsync reads an existing file directly; otherwise it takes a lock
 * under a 20-second timeout and downloads only if the file is still missing. A null return means
 * no problem result is needed.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Alpaca;
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;
using Localization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace WalkForwardAudit {
    internal static partial class CatalogLoader
    {
        internal static async Task<IResult?> TryLoadAsync(
            WelvoroConfiguration configuration,
            IServiceProvider serviceProvider,
            CancellationToken token)
        {
            // Only the listed exception types become a problem result; any other exception reaches
            // the caller.
            try
            {
                await InitializeServicesAsync(
                    configuration,
                    serviceProvider.GetService<IBrokerCredentialService>(),
                    serviceProvider.GetRequiredService<ILoggerFactory>(),
                    token).ConfigureAwait(false);
                return null;
            }
            catch (Exception exception) when (exception is IOException
                or HttpRequestException
                or InvalidOperationException
                or ArgumentException
                or OperationCanceledException)
            {
                serviceProvider.GetRequiredService<ILoggerFactory>()
                    .CreateLogger(Messages.Ese())
                    .LogWarning(Messages.EsF(), exception.GetType().Name);
                // Failures map to status 502, and only the exception's type name is logged.
                return Results.Problem(Messages.Esf(), null, 502, Messages.EsG());
            }
        }

        private static async Task InitializeServicesAsync(
            WelvoroConfiguration configuration,
            IBrokerCredentialService? credentialService,
            ILoggerFactory loggerFactory,
            CancellationToken token)
        {
            await ReadCatalogAsync(
                configuration,
                credentialService,
                async (alpacaConfiguration, cancellationToken) =>
                {
                    // Each download builds its own service and disposes it when the callback
                    // finishes.
                    using var dataService = new AlpacaDataService(alpacaConfiguration, configuration.DataFolder, loggerFactory);
                    await dataService.DownloadInstrumentCatalogAsync(cancellationToken).ConfigureAwait(false);
                },
                token).ConfigureAwait(false);
        }

        private static async Task ReadCatalogAsync(
            WelvoroConfiguration configuration,
            IBrokerCredentialService? credentialService,
            Func<AlpacaApiConfiguration, CancellationToken, Task> download,
            CancellationToken token)
        {
            // With an empty or whitespace folder nothing is loaded, and TryLoadAsync still returns
            // null.
            if (string.IsNullOrWhiteSpace(configuration.DataFolder))
            {
                return;
            }

            if (File.Exists(AlpacaInstrumentCatalog.PathFor(configuration.DataFolder)))
            {
                // An existing file is read without taking the lock, and the read result is
                // discarded.
                AlpacaInstrumentCatalog.Read(configuration.DataFolder);
                return;
            }

            await AcquireWithTimeoutAsync(
                configuration.DataFolder,
                cancellationToken => DownloadWithCredentialsAsync(configuration, credentialService, download, cancellationToken),
                token).ConfigureAwait(false);
        }

        private static async Task AcquireWithTimeoutAsync(
            string dataFolder,
            Func<CancellationToken, Task> download,
            CancellationToken token)
        {
            // The token fires on caller cancellation or after 20 seconds, whichever comes first,
            // and bounds both the lock wait and the download.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            using var handle = await CatalogLock.AcquireAsync(Path.GetFullPath(dataFolder), timeout.Token).ConfigureAwait(false);
            // The file is checked again after the lock is acquired, because another holder may
            // have written it while this call waited.
            if (!File.Exists(AlpacaInstrumentCatalog.PathFor(dataFolder)))
            {
                await download(timeout.Token).ConfigureAwait(false);
            }
        }
    }
}
