/*
 * Lists the trading accounts a set of credentials can reach, caches that list under a hash of the
 * credentials, and fills in each account's trader details on demand. A list refresh loads the
 * accounts, drops those without a positive id and builds their profiles. It stores response,
 * fingerprint, time and state under one lock, then returns the list merged with cached details. A
 * detail refresh takes a slot in a shared limiter, opens a short-lived client for one account,
 * scales its balance and caches the result by key. Both refreshes clear their in-flight markers in
 * finally blocks so that a later call can start anew.
 */
global using CTraderConnection = WELVORO.CTrader.Api.CTraderClient;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using WELVORO.Api.Models;
using WELVORO.CTrader.Api;
using WELVORO.CTrader.Configuration;
using WELVORO.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Services;

/// <summary>
/// The account catalog's construction and disposal, the cTrader configuration
/// checks, the account-list refresh and its cache, and the per-account detail load (trader and
/// balance) behind the cached profiles.
/// </summary>
public sealed partial class LiveBrokerAccountCatalogService
{
    /// <summary>
    /// The account list is cached for one minute and each profile for five; every instance copies
    /// the list value into its own field.
    /// </summary>
    static LiveBrokerAccountCatalogService()
    {
        CacheTtl = TimeSpan.FromMinutes(1);
        ProfileCacheTtl = TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// RefreshCTraderDetailsAsync creates its clients through the factory delegate set here, which
    /// builds them without a logger. The minimum age for a detail refresh is 30 seconds.
    /// </summary>
    public LiveBrokerAccountCatalogService(
        IOptions<WelvoroConfiguration> welvoroOptions,
        ILogger<LiveBrokerAccountCatalogService> logger,
        CTraderLinkedIdentityStore? cTraderLinkedIdentities = null)
    {
        _welvoroOptions = welvoroOptions;
        _logger = logger;
        _cTraderLinkedIdentities = cTraderLinkedIdentities;
        _cTraderClientFactory = configuration => new CTraderClient(configuration, (ILogger<CTraderClient>?)null);
        _cTraderCacheTtl = CacheTtl;
        _cTraderDetailRefreshMinAge = TimeSpan.FromSeconds(30);
    }

    /// <summary>How old a cached profile may be for a caller that wants fresh detail.</summary>
    private TimeSpan DetailRefreshMinAge => _cTraderDetailRefreshMinAge;

    /// <summary>
    /// Cancel runs before the token source is disposed, because a disposed source can no longer be
    /// cancelled.
    /// </summary>
    public void Dispose()
    {
        _disposeCts.Cancel();
        _disposeRegistration.Dispose();
        _disposeCts.Dispose();
        _cacheGate.Dispose();
    }

    /// <summary>cTrader is enabled once its application credentials are set.</summary>
    public static bool IsEnabled(CTraderApiConfiguration configuration) => HasCTraderClientCredentials(configuration);

    /// <summary>cTrader is configured once it also holds a token to act with.</summary>
    public static bool IsConfigured(CTraderApiConfiguration configuration) => IsCTraderConfigured(configuration);

    /// <summary>
    /// Linked identities are signed in through the cTrader ID network, so they serve a
    /// configuration that keeps the default host and no other.
    /// </summary>
    public static bool IdentityMatchesNetwork(CTraderApiConfiguration configuration, CTraderLinkedIdentity identity) =>
        identity.CredentialCacheAccountId > 0 && string.IsNullOrWhiteSpace(configuration.Host);

    /// <summary>
    /// Both values must be non-blank; a whitespace-only string counts as missing.
    /// </summary>
    private static bool HasCTraderClientCredentials(CTraderApiConfiguration configuration) =>
        !string.IsNullOrWhiteSpace(configuration.ClientId) && !string.IsNullOrWhiteSpace(configuration.ClientSecret);

    private static bool IsCTraderConfigured(CTraderApiConfiguration configuration) =>
        HasCTraderClientCredentials(configuration) && !string.IsNullOrWhiteSpace(configuration.AccessToken);

    /// <summary>A hash of the credentials the list was loaded with, so a changed token reloads it.</summary>
    private static string BuildCTraderTokenFingerprint(CTraderApiConfiguration configuration) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(
            '\n', configuration.ClientId, configuration.AccessToken, configuration.Host ?? string.Empty,
            configuration.Port?.ToString(CultureInfo.InvariantCulture) ?? string.Empty))));

    /// <summary>
    /// The key joins fingerprint, account id and environment with colons, as in
    /// &lt;hash&gt;:12345:demo, so the same account under other credentials gets its own entry. The
    /// fingerprint covers ClientId, token, host and port only, so ClientSecret and RefreshToken do
    /// not change it.
    /// </summary>
    private static string BuildProvisionalAccountKey(CTraderApiConfiguration configuration, long accountId, bool isDemo) =>
        BuildCTraderTokenFingerprint(configuration) + ":" + accountId.ToString(CultureInfo.InvariantCulture) + ":" + (isDemo ? "demo" : "live");

    /// <summary>The caller's wait ends with its own token; the shared task goes on for the others.</summary>
    private static Task<T> AwaitCancellable<T>(Task<T> task, CancellationToken cancellationToken) =>
        cancellationToken.CanBeCanceled ? task.WaitAsync(cancellationToken) : task;

    /// <summary>
    /// The configured account never gets a linked identity. Any other account takes the first
    /// linked identity that lists its id, or null when no store was given.
    /// </summary>
    private CTraderLinkedIdentity? TryFindCTraderLinkedIdentity(long accountId, long configuredAccountId) =>
        accountId == configuredAccountId
            ? null
            : _cTraderLinkedIdentities?.GetIdentities().FirstOrDefault(identity => identity.AccountIds.Contains(accountId));

    /// <summary>
    /// A failure other than cancellation is logged and becomes an answer with the generic error
    /// text, so the broker's own message never reaches the caller; cancellation propagates. On
    /// failure the cached list and time stay as they were and only the state becomes Failed.
    /// </summary>
    private async Task<LiveBrokerAccountsResponse> RefreshCTraderAccountsAsync(
        CTraderApiConfiguration configuration,
        string fingerprint,
        CancellationToken cancellationToken)
    {
        try
        {
            var accounts = await LoadAccountListAsync(configuration.AccessToken, cancellationToken, true).ConfigureAwait(false);
            // Accounts whose id is not positive are dropped, so every profile carries an AccountId
            // above zero.
            var profiles = accounts
                .Where(account => account.CtidTraderAccountId > 0)
                .Select(account => BuildAccountProfile(configuration, account))
                .ToList();
            var response = new LiveBrokerAccountsResponse { ProviderId = LiveBrokerIds.CTrader, IsConfigured = true, Accounts = profiles };
            // All four cache fields change together under the lock, so a reader holding the same
            // lock never sees a new response paired with an old fingerprint or time.
            lock (_provisionalAccountCacheGate)
            {
                _cachedCTraderResponse = response;
                _cachedCTraderTokenFingerprint = fingerprint;
                _cachedCTraderAtUtc = DateTime.UtcNow;
                _cachedCTraderState = AccountCacheState.Loaded;
                // A later list overwrites the display name of each account it contains; names of
                // accounts no longer listed stay in the map.
                foreach (var profile in profiles)
                    _cTraderDisplayNamesByAccountId[profile.AccountId!.Value] = profile.DisplayName!;
            }

            // The caller gets a new response with cached details merged in, while the cache keeps
            // the bare profiles.
            return ApplyCachedProfileIdentity(BuildCachedProfileLookup(configuration, AccountCacheState.Loaded), response);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "cTrader account list could not be loaded.");
            lock (_provisionalAccountCacheGate)
                _cachedCTraderState = AccountCacheState.Failed;
            return new LiveBrokerAccountsResponse
            {
                ProviderId = LiveBrokerIds.CTrader,
                IsConfigured = true,
                Error = SafeOperationMessages.BrokerAccountsUnavailable
            };
        }
        finally
        {
            lock (_provisionalAccountCacheGate)
            {
                // The marker is cleared only if it still belongs to this fingerprint, so a refresh
                // started for newer credentials keeps its own marker.
                if (string.Equals(_inFlightCTraderFingerprint, fingerprint, StringComparison.Ordinal))
                {
                    _inFlightCTraderRefresh = null;
                    _inFlightCTraderFingerprint = null;
                }
            }
        }
    }

    /// <summary>
    /// Demo is the inverse of IsLive. The same label serves as Name and DisplayName, and the
    /// permission scope is whatever the last validated list answer carried.
    /// </summary>
    private LiveBrokerAccountProfile BuildAccountProfile(CTraderApiConfiguration configuration, ProtoOACtidTraderAccount account)
    {
        // If the broker's id does not fit in a long, the checked cast throws OverflowException
        // instead of wrapping.
        var accountId = checked((long)account.CtidTraderAccountId);
        var isDemo = !account.IsLive;
        var linked = TryFindCTraderLinkedIdentity(accountId, configuration.AccountId);
        var label = FormatAccountLabel(LiveBrokerLabels.BrokerAccount, isDemo, accountId, null, null, null, null, account.TraderLogin);
        return new LiveBrokerAccountProfile
        {
            ProviderId = LiveBrokerIds.CTrader,
            AccountId = accountId,
            AccountKey = LiveAccountKey.Build(LiveBrokerIds.CTrader, isDemo, accountId.ToString(CultureInfo.InvariantCulture)),
            Name = label,
            DisplayName = label,
            IsDemo = isDemo,
            Environment = isDemo ? LiveBrokerEnvironmentNames.Demo : LiveBrokerEnvironmentNames.Live,
            TraderLogin = account.HasTraderLogin ? account.TraderLogin : null,
            PermissionScope = _lastPermissionScope,
            BalanceStatus = LiveBrokerBalanceStatus.NotLoaded,
            LinkedCTraderIdAccountId = linked?.CredentialCacheAccountId,
            LinkedCTraderIdLabel = linked?.Label
        };
    }

    /// <summary>With the list loaded, each account is shown with its cached details and their state.</summary>
    private Func<LiveBrokerAccountProfile, LiveBrokerAccountProfile> BuildCachedProfileLookup(
        CTraderApiConfiguration configuration,
        AccountCacheState state)
    {
        // The time is fixed once per lookup, so every account in one list is judged against the
        // same moment.
        var now = DateTime.UtcNow;
        return state == AccountCacheState.Loaded
            ? account => ApplyCachedProfileDetails(configuration, account, now)
            : account => account;
    }

    private LiveBrokerAccountsResponse ApplyCachedProfileIdentity(
        Func<LiveBrokerAccountProfile, LiveBrokerAccountProfile> lookup,
        LiveBrokerAccountsResponse response) => new()
        {
            ProviderId = response.ProviderId,
            IsConfigured = response.IsConfigured,
            Error = response.Error,
            Accounts = response.Accounts.Select(lookup).ToList()
        };

    /// <summary>The account list answer must carry accounts under a permission scope.</summary>
    private void ValidateAccountListResponse(ProtoOAGetAccountListByAccessTokenRes response)
    {
        // The scope is kept in a shared field and stamped on every profile built afterwards, so
        // the newest list answer's scope wins.
        if (!response.HasPermissionScope)
            throw new InvalidOperationException("cTrader account list carries no permission scope.");
        _lastPermissionScope = response.PermissionScope.ToString();
    }

    private string? _lastPermissionScope;

    /// <summary>
    /// Reads one account's trader record (type, broker, login, balance) and caches it as the
    /// account's profile; a failure is recorded, permanently when the account refuses access.
    /// </summary>
    private async Task<LiveBrokerAccountProfile?> RefreshCTraderDetailsAsync(
        CTraderApiConfiguration configuration,
        LiveBrokerAccountProfile account,
        string key,
        CancellationToken cancellationToken)
    {
        // The wait happens before the try, so the finally block's Release runs only after a slot
        // was actually taken; a cancelled wait releases nothing.
        await ProfileRefreshLimiter.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The client is set up for this single account, with its demo flag and any linked
            // identity's credential cache in place of the shared one.
            var clientConfiguration = new CTraderConfiguration
            {
                CredentialProfileId = configuration.CredentialProfileId,
                CredentialCacheAccountId = account.LinkedCTraderIdAccountId,
                ClientId = configuration.ClientId,
                ClientSecret = configuration.ClientSecret,
                AccessToken = configuration.AccessToken,
                RefreshToken = configuration.RefreshToken,
                AccountId = account.AccountId!.Value,
                IsDemo = account.IsDemo,
                Host = configuration.Host,
                Port = configuration.Port
            };
            // The using declaration disposes the client when the method leaves, on success or
            // failure alike.
            using var client = _cTraderClientFactory(clientConfiguration);
            await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
            var trader = await client.GetTraderAsync(cancellationToken).ConfigureAwait(false);
            // The balance arrives scaled by the account's money digits: with 2 digits, 123456
            // becomes 1234.56.
            var scale = (decimal)Math.Pow(10, trader.MoneyDigits);
            // Currency, equity and the remaining details are left null; status Loaded and the
            // current time mark the balance as fresh.
            var profile = CloneProfile(account, trader.AccountType.ToString(), trader.BrokerName, trader.TraderLogin, null,
                trader.Balance / scale, null, null, null, null, LiveBrokerBalanceStatus.Loaded, null, DateTime.UtcNow, null);
            lock (_provisionalAccountCacheGate)
            {
                // Success replaces the cached profile and clears any earlier failure recorded for
                // the same key.
                _provisionalCTraderProfiles[key] = new CachedProfile(profile, DateTime.UtcNow);
                _permanentCTraderFailures.Remove(key);
            }

            return profile;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The failure is recorded with whether it was an UnauthorizedAccessException, then
            // rethrown unchanged so the caller sees the original exception.
            lock (_provisionalAccountCacheGate)
                _permanentCTraderFailures[key] = new ProfileFailure(exception is UnauthorizedAccessException, exception.Message, DateTime.UtcNow);
            throw;
        }
        finally
        {
            // The limiter slot and the in-flight marker are both released whether the load
            // succeeded, failed or was cancelled after the wait.
            ProfileRefreshLimiter.Release();
            lock (_provisionalAccountCacheGate)
                _inFlightCTraderDetails.Remove(key);
        }
    }

    /// <summary>
    /// The account with the given details and balance state. A null detail clears it; the
    /// identity (provider, id, key, names, environment, linked identity) always stays.
    /// </summary>
    private static LiveBrokerAccountProfile CloneProfile(
        LiveBrokerAccountProfile account,
        string? accountType,
        string? brokerName,
        long? traderLogin,
        string? currency,
        decimal? balance,
        decimal? equity,
        string? permissionScope,
        string? displayName,
        string? name,
        string balanceStatus,
        string? balanceMessage,
        DateTime? balanceUpdatedAtUtc,
        string? accountKey) => new()
        {
            ProviderId = account.ProviderId,
            AccountId = account.AccountId,
            AccountKey = accountKey ?? account.AccountKey,
            Name = name ?? account.Name,
            DisplayName = displayName ?? account.DisplayName,
            IsDemo = account.IsDemo,
            Environment = account.Environment,
            PermissionScope = permissionScope ?? account.PermissionScope,
            LinkedCTraderIdAccountId = account.LinkedCTraderIdAccountId,
            LinkedCTraderIdLabel = account.LinkedCTraderIdLabel,
            AccountType = accountType,
            BrokerName = brokerName,
            TraderLogin = traderLogin ?? account.TraderLogin,
            Currency = currency,
            Balance = balance,
            Equity = equity,
            BalanceStatus = balanceStatus,
            BalanceMessage = balanceMessage,
            BalanceUpdatedAtUtc = balanceUpdatedAtUtc
        };

    /// <summary>The account with a cached profile's details, under the given balance state.</summary>
    private static LiveBrokerAccountProfile CloneProfile(
        LiveBrokerAccountProfile account,
        LiveBrokerAccountProfile details,
        string balanceStatus,
        DateTime? cachedAtUtc,
        string? balanceMessage) =>
        CloneProfile(account, details.AccountType, details.BrokerName, details.TraderLogin, details.Currency,
            details.Balance, details.Equity, null, null, null, balanceStatus, balanceMessage, cachedAtUtc, null);

    /// <summary>A short-lived client session over one cTrader client, disposed with it.</summary>
    private sealed class ClientSession(CTraderClient client, object? owner) : IDisposable
    {
        /// <summary>
        /// Connects first, then asks for the accounts the token can reach; both steps use the
        /// caller's cancellation token.
        /// </summary>
        public async Task<ProtoOAGetAccountListByAccessTokenRes> GetAccountListByAccessTokenAsync(string accessToken, CancellationToken cancellationToken)
        {
            await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
            return await client.GetAccessibleAccountsAsync(accessToken, cancellationToken).ConfigureAwait(false);
        }

        public void Dispose() => client.Dispose();
    }

    /// <summary>
    /// NotLoaded is the enum's default value, so a state field that was never set reads as
    /// NotLoaded.
    /// </summary>
    private enum AccountCacheState
    {
        NotLoaded,
        Loaded,
        Failed
    }

    private sealed record CachedProfile(LiveBrokerAccountProfile Profile, DateTime CachedAtUtc);

    /// <summary>
    /// IsPermanent is set true only for an UnauthorizedAccessException, in
    /// RefreshCTraderDetailsAsync.
    /// </summary>
    private sealed record ProfileFailure(bool IsPermanent, string Message, DateTime FailedAtUtc);
}

/// <summary>The provider ids and the account-discovery credential profile of the account catalog.</summary>
public static class LiveBrokerIds
{
    public const string CTrader = "ctrader";
    public const string CTraderAccountDiscoveryProfile = "ctrader-account-discovery";
}

/// <summary>The environment names an account profile carries.</summary>
public static class LiveBrokerEnvironmentNames
{
    public const string Demo = "demo";
    public const string Live = "live";
}

/// <summary>Where an account's balance detail stands.</summary>
public static class LiveBrokerBalanceStatus
{
    public const string NotLoaded = "not-loaded";
    public const string Loading = "loading";
    public const string Loaded = "loaded";
    public const string Stale = "stale";
    public const string Failed = "failed";
    public const string Unavailable = "unavailable";
}

/// <summary>The parts of an account label.</summary>
public static class LiveBrokerLabels
{
    public const string BrokerAccount = "cTrader account";
    public const string AccountNumberPrefix = "#";
    public const string AmountSeparator = " ";
    public const string EquityPrefix = "Equity ";
    public const string DetailSeparator = " · ";
    public const string OffshoreYuan = "CNH";
    public const string Yuan = "CNY";
    public const string HkDollar = "HKD";
    public const string UsDollar = "USD";
}

/// <summary>Messages that an answer may carry without exposing a broker's own error text.</summary>
public static class SafeOperationMessages
{
    public const string BrokerNotConfigured = "The broker is not configured.";
    /// <summary>
    /// These fixed texts stand in for exception messages in answers, as RefreshCTraderAccountsAsync
    /// does when a list fails to load.
    /// </summary>
    public const string BrokerAccountsUnavailable = "The broker's accounts could not be loaded.";
}

/// <summary>One cTrader trading account available for execution, and the linked identity's credential cache it uses.</summary>
public sealed record CTraderSignedInAccount(long AccountId, bool IsDemo, long? CredentialCacheAccountId);
