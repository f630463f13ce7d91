/*
 * Checks a crypto symbol's archive against its publish manifest, rejecting a binding source that
 * differs from the symbol's route binding before publish validation runs.
 */
using WELVORO.Core.Models;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersDataService : IDisposable
{
    private async Task ValidateArchiveRouteAsync(string symbol, string archivePath, CancellationToken cancellationToken)
    {
        // Nothing is checked when the configuration is crypto-only or the symbol is not crypto.
        if (configuration.CryptoOnly || ParseSymbol(symbol).AssetClass != AssetClass.Crypto)
        {
            return;
        }

        var plan = ReadPublishManifest(symbol, archivePath);
        // An archive with no manifest passes unchecked.
        if (plan is null)
        {
            return;
        }

        if (plan.Binding.Source != GetRouteBinding(symbol))
        {
            throw CreateInvalidDataException(archivePath, Resources.Messages.gP(), null);
        }

        await ValidatePublishAsync(archivePath, plan, cancellationToken, false).ConfigureAwait(false);
    }
}
