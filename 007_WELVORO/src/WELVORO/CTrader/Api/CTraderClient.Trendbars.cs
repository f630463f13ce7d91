/*
 * Fetches trader details, writes sign-in credentials for a profile, and subscribes to live
 * trendbars for one symbol and period. The trader fetch and the trendbar read first await
 * RunAsync, then send a request for the configured account id through SendAsync. Credential
 * writing takes an in-process lock and then a cross-process file lock, both keyed by the
 * credential file name, before writing the file and clearing the registry entry. Trendbar reads
 * subscribe first, then record the key in the subscription set and read the cache under
 * spotEventLock.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.CTrader.Configuration;
using WELVORO.Core.Concurrency;
using WELVORO.Core.Security;
using Localization2 = Localization;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    private async Task<ProtoOATrader> FetchTraderAsync(CancellationToken cancellationToken = default)
    {
        // RunAsync is awaited before the request is built, so the send happens only after that
        // call completes.
        await RunAsync(cancellationToken);
        var request = new ProtoOATraderReq
        {
            CtidTraderAccountId = configuration.AccountId
        };
        var response = await SendAsync<ProtoOATraderRes>(request, ProtoOAPayloadType.ProtoOaTraderReq, cancellationToken, 15, 3);
        return response.Trader;
    }

    /// <summary>
    /// Writes the sign-in credentials for the configured profile and clears its sign-in registry. The work is
    /// serialized per credential file within the process and across processes.
    /// </summary>
    public static async Task PrepareForSignInDiscoveryAsync(
        CTraderConfiguration configuration,
        string host,
        string openToken,
        long explicitTraderAccountId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(configuration, nameof(configuration));
        if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException(Localization2.StringTable.CachedString810());
        if (string.IsNullOrWhiteSpace(openToken)) throw new ArgumentException(Localization2.StringTable.CachedString810());
        // The account id resolved for the credential cache must be positive; zero or a negative
        // value is rejected before any lock is taken.
        if (ResolveCredentialCacheAccountId(configuration) <= 0) throw new ArgumentException(Localization2.StringTable.CachedString841());
        var credentialBinding = BuildCredentialFileName(configuration);
        // The in-process lock is taken before the cross-process lock; the using declarations
        // release them in reverse order when the method returns.
        using var refreshLock = await RefreshLocks.AcquireAsync(credentialBinding, cancellationToken);
        using var credentialLock = await WELVORO.Core.Concurrency.CrossProcessFileLock.AcquireAsync(ResolveStatePath(), credentialBinding, cancellationToken);
        var credentialsPath = Path.Combine(WELVORO.Core.Security.CTraderApplicationCredentials.GetStateDirectory(), credentialBinding);
        WELVORO.Core.Security.SensitivePathPermissions.CreateDirectoryOwnerOnly(Path.GetDirectoryName(credentialsPath));
        var credentialsJson = BuildCredentialsJson(host.Trim(), openToken.Trim(), explicitTraderAccountId);
        // A fresh GUID in N format gives each attempt its own temporary file name beside the
        // target path.
        await SeedCredentialsFileAsync(credentialsPath, $"{credentialsPath}.{Guid.NewGuid():N}.tmp", credentialsJson);
        // The registry entry is cleared only after the file has been written, while both locks are
        // still held.
        CTraderSignInRegistry.Clear(credentialBinding);
    }

    private async Task SubscribeTrendbarCore(long symbolId, ProtoOATrendbarPeriod period, CancellationToken cancellationToken)
    {
        var request = new ProtoOASubscribeLiveTrendbarReq
        {
            CtidTraderAccountId = configuration.AccountId,
            SymbolId = symbolId,
            Period = period
        };

        try
        {
            await SendAsync<ProtoOASubscribeLiveTrendbarRes>(request, ProtoOAPayloadType.ProtoOaSubscribeLiveTrendbarReq, cancellationToken, 15, 3);
        }
        catch (CTraderApiException exception) when (string.Equals(exception.ErrorCode, Localization2.StringTable.CachedString854(), StringComparison.OrdinalIgnoreCase))
        {
            // An existing subscription for the same symbol and period is kept as it is.
        }
    }

    public async Task<ProtoOATrendbar?> GetLatestTrendbarAsync(
        long symbolId,
        ProtoOATrendbarPeriod period,
        CancellationToken cancellationToken = default)
    {
        await RunAsync(cancellationToken);
        await SubscribeTrendbarCore(symbolId, period, cancellationToken);
        var key = (symbolId, period);
        lock (spotEventLock)
        {
            activeTrendbarSubscriptions.Add(key);
            return trendbarCache.TryGetValue(key, out var cached) ? cached.Clone() : null;
        }
    }
}
