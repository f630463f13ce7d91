/*
 * Refreshes the cTrader access token and keeps stored and in-memory credentials in step.
 * RefreshAccessAsync hands off to an injected refresher if one is set; otherwise
 * RefreshAccessTokenAsync does the work. That method holds disposeGate, makes sure an
 * application-authenticated connection is up, and takes an in-process lock and then a
 * cross-process file lock. It then returns a token that another holder already rotated, or it
 * sends the refresh request, saves the result and updates the configuration.
 */
using WELVORO.Core.Concurrency;
using Localization;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    private async Task<string> RefreshAccessAsync(CancellationToken cancellationToken = default)
    {
        if (accessTokenRefresher is not null)
            return await accessTokenRefresher.Invoke(cancellationToken);

        return await RefreshAccessTokenAsync(cancellationToken);
    }

    /// <summary>
    /// Opens an application-authenticated connection for the token refresh when none is up. The
    /// refresh runs under disposeGate, so this does not take it again.
    /// </summary>
    private async Task StopAsync(CancellationToken cancellationToken)
    {
        if (activeConnection is { IsConnected: true } && applicationAuthenticated)
            return;

        var connection = await ConnectAsync2(ResolveHost(), cancellationToken);
        Interlocked.Exchange(ref activeConnection, connection)?.Dispose();
        await AuthorizeApplicationAsync(cancellationToken);
    }

    public async Task<string> RefreshAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // Captured before any lock is taken, so a later mismatch with the stored refresh token
        // shows that someone else refreshed in the meantime.
        var refreshToken = configuration.RefreshToken;
        // The linked token cancels when either the caller cancels or the client's lifetime ends.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetimeSource.Token);
        var token = linkedCts.Token;
        // When the flag is already set, an outer call on this flow holds disposeGate, so this call
        // neither waits on it nor releases it.
        var reentrant = reentrancyFlag.Value;

        if (!reentrant)
            await disposeGate.WaitAsync(token);
        try
        {
            ObjectDisposedException.ThrowIf(isClosing, this);
            if (!reentrant)
                reentrancyFlag.Value = true;

            await StopAsync(token);

            // Locks are taken in a fixed order, in-process per registryKey first and then the file
            // lock. Both are released by using at the end of the try block.
            using var refreshLock = await RefreshLocks.AcquireAsync(registryKey, token);
            using var refreshMutex = await CrossProcessFileLock.AcquireAsync(ResolveStatePath(), registryKey, token);

            // Example: the captured refresh token is "A" and the stored one is "B". Another holder
            // has already refreshed, so the stored access token is returned without a network
            // call. If the stored token is also "A", the refresh goes ahead.
            if (TryLoadStoredCredentials(out var currentAccessToken, out var currentRefreshToken))
            {
                if (!string.IsNullOrWhiteSpace(currentAccessToken))
                    configuration.AccessToken = currentAccessToken;
                if (!string.IsNullOrWhiteSpace(currentRefreshToken))
                {
                    configuration.RefreshToken = currentRefreshToken;
                    if (!string.Equals(currentRefreshToken, refreshToken, StringComparison.Ordinal))
                    {
                        logger?.LogInformation(StringTable.CachedString826());
                        return currentAccessToken;
                    }
                }
            }

            // A blocking registry entry for this key and refresh token turns the refresh into a
            // sign-in-required failure before any request is sent.
            var signInSyncError = CTraderSignInRegistry.FindBlocking(registryKey, configuration.RefreshToken);
            if (signInSyncError is not null)
                throw new CTraderSignInRequiredException(signInSyncError, null);
            if (string.IsNullOrWhiteSpace(configuration.RefreshToken))
                throw CreateSignInRequired(StringTable.CachedString827(), null);

            logger?.LogInformation(StringTable.CachedString828());

            ProtoOARefreshTokenRes result;
            try
            {
                result = await SendAsync<ProtoOARefreshTokenRes>(
                        new ProtoOARefreshTokenReq { RefreshToken = configuration.RefreshToken },
                        ProtoOAPayloadType.ProtoOaRefreshTokenReq,
                        token,
                        30,
                        1,
                        false)
                    ;
            }
            catch (CTraderApiException ex) when (ContainsSignInHint(ex.ErrorCode))
            {
                throw CreateSignInRequired(StringTable.CachedString829() + ex.ErrorCode + StringTable.CachedString830(), ex);
            }
            if (string.IsNullOrWhiteSpace(result.AccessToken))
                throw new InvalidDataException(StringTable.CachedString831());
            if (string.IsNullOrWhiteSpace(result.RefreshToken))
                throw new InvalidDataException(StringTable.CachedString832());

            // Saving happens before the configuration is updated, so if saving throws, the
            // configuration keeps the old tokens.
            await SaveCredentialsAsync(result.AccessToken, result.RefreshToken, result.ExpiresIn);
            configuration.AccessToken = result.AccessToken;
            configuration.RefreshToken = result.RefreshToken;
            logger?.LogInformation(StringTable.CachedString833());
            return result.AccessToken;
        }
        finally
        {
            // Only the outermost call clears the flag and releases the gate.
            if (!reentrant)
            {
                reentrancyFlag.Value = false;
                disposeGate.Release();
            }
        }
    }
}
