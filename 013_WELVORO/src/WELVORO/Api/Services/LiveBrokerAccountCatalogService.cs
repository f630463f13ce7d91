/*
 * Lists the cTrader accounts reachable with the configured credentials and supplies per-account
 * profile details. Both are cached in memory and keyed by a fingerprint of the token or by an
 * account key. Concurrent callers share one in-flight refresh task, and each caller waits on it
 * through its own cancellation token. The shared work runs on CancellationToken.None or on the
 * dispose token. In the methods shown, the cached list, its fingerprint, the provisional profiles,
 * the recorded failures and the in-flight tasks are read and written while holding
 * _provisionalAccountCacheGate.
 */
using WELVORO.Api.Models;
using WELVORO.CTrader.Api;
using WELVORO.CTrader.Configuration;
using WELVORO.Core.Configuration;
using Backtesting;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Globalization;

namespace WELVORO.Api.Services;

public sealed partial class LiveBrokerAccountCatalogService : IDisposable
{
    /// <summary>
    /// Lifetime of the cached account list. A cache age equal to this value already counts as
    /// expired in ResolveIsDemo, which uses &gt;=.
    /// </summary>
    private static readonly TimeSpan CacheTtl;
    private static readonly TimeSpan ProfileCacheTtl;
    internal const int MaxConcurrentLoads = 4;
    /// <summary>
    /// Static, so its four permits are shared by every instance of the service in the process, not
    /// granted per instance.
    /// </summary>
    private static readonly SemaphoreSlim ProfileRefreshLimiter = new(
        MaxConcurrentLoads,
        MaxConcurrentLoads);

    private readonly SemaphoreSlim _cacheGate = new(1, 1);
    private readonly CancellationTokenSource _disposeCts = new();
    private readonly CancellationTokenRegistration _disposeRegistration;
    private readonly IOptions<WelvoroConfiguration> _welvoroOptions;
    private readonly ILogger<LiveBrokerAccountCatalogService> _logger;
    private readonly Func<CTraderConfiguration, CTraderConnection> _cTraderClientFactory;
    /// <summary>
    /// Lock object guarding the cached account list, its fingerprint, the profile and failure
    /// dictionaries and the in-flight tasks.
    /// </summary>
    private readonly object _provisionalAccountCacheGate = new();
    /// <summary>
    /// Fingerprint of the credentials that produced _cachedCTraderResponse. If it does not match
    /// the current fingerprint, the cached list is ignored.
    /// </summary>
    private string? _cachedCTraderTokenFingerprint;
    private LiveBrokerAccountsResponse? _cachedCTraderResponse;
    private AccountCacheState _cachedCTraderState;
    private DateTime _cachedCTraderAtUtc;
    private Task<LiveBrokerAccountsResponse>? _inFlightCTraderRefresh;
    /// <summary>
    /// A request whose fingerprint differs from this one does not join the stored task; it starts a
    /// new refresh and overwrites both fields.
    /// </summary>
    private string? _inFlightCTraderFingerprint;
    private readonly Dictionary<string, CachedProfile> _provisionalCTraderProfiles = new();
    /// <summary>
    /// Entries can be permanent or not. LoadCTraderProfileAsync stops only on permanent ones, while
    /// ApplyCachedProfileDetails reports non-permanent ones as Failed.
    /// </summary>
    private readonly Dictionary<string, ProfileFailure> _permanentCTraderFailures = new();
    private readonly Dictionary<string, Task<LiveBrokerAccountProfile?>> _inFlightCTraderDetails = new();
    private readonly CTraderLinkedIdentityStore? _cTraderLinkedIdentities;
    private readonly Dictionary<long, string> _cTraderDisplayNamesByAccountId = new();
    private TimeSpan _cTraderCacheTtl;
    private TimeSpan _cTraderDetailRefreshMinAge;

    /// <summary>
    /// Answers from the cached account list alone and never starts a refresh. Returns null for a
    /// non-positive id, a missing configuration, no cached list, a changed token fingerprint, an
    /// expired cache or an account not in the list.
    /// </summary>
    internal bool? ResolveIsDemo(long accountId)
    {
        if (accountId <= 0)
        {
            return null;
        }

        var configuration = _welvoroOptions.Value.CTrader;
        if (configuration is null)
        {
            return null;
        }

        lock (_provisionalAccountCacheGate)
        {
            if (_cachedCTraderResponse is null ||
                !string.Equals(_cachedCTraderTokenFingerprint, BuildCTraderTokenFingerprint(configuration),
                    StringComparison.Ordinal) ||
                DateTime.UtcNow - _cachedCTraderAtUtc >= CacheTtl)
            {
                return null;
            }

            return _cachedCTraderResponse.Accounts
                .FirstOrDefault(account => account.AccountId == accountId)?.IsDemo;
        }
    }

    public Task<LiveBrokerAccountsResponse> GetCTraderAccountsAsync(
        CancellationToken cancellationToken = default)
    {
        // A missing section is replaced by an empty configuration, so the credential check below
        // runs instead of a null dereference.
        var configuration = _welvoroOptions.Value.CTrader ?? new CTraderApiConfiguration();
        if (!HasCTraderClientCredentials(configuration))
        {
            return Task.FromResult(new LiveBrokerAccountsResponse
            {
                ProviderId = LiveBrokerIds.CTrader,
                IsConfigured = false,
                Error = SafeOperationMessages.BrokerNotConfigured
            });
        }

        if (!IsCTraderConfigured(configuration))
        {
            // When credentials exist but the configuration is incomplete, linked identities alone
            // are enough to report the broker as configured, without fetching any accounts.
            var identityCount = _cTraderLinkedIdentities?.GetIdentities().Count ?? 0;
            if (identityCount > 0)
            {
                return Task.FromResult(new LiveBrokerAccountsResponse
                {
                    ProviderId = LiveBrokerIds.CTrader,
                    IsConfigured = true
                });
            }

            return Task.FromResult(new LiveBrokerAccountsResponse
            {
                ProviderId = LiveBrokerIds.CTrader,
                IsConfigured = false,
                Error = SafeOperationMessages.BrokerNotConfigured
            });
        }

        var fingerprint = BuildCTraderTokenFingerprint(configuration);
        lock (_provisionalAccountCacheGate)
        {
            if (_cachedCTraderResponse is not null &&
                string.Equals(_cachedCTraderTokenFingerprint, fingerprint, StringComparison.Ordinal) &&
                DateTime.UtcNow - _cachedCTraderAtUtc < CacheTtl)
            {
                // A cache hit still passes through ApplyCachedProfileIdentity with the current
                // profile lookup, so identity data is reapplied on every read.
                return Task.FromResult(ApplyCachedProfileIdentity(
                    BuildCachedProfileLookup(configuration, _cachedCTraderState),
                    _cachedCTraderResponse));
            }

            if (_inFlightCTraderRefresh is not null &&
                string.Equals(_inFlightCTraderFingerprint, fingerprint, StringComparison.Ordinal))
            {
                return AwaitCancellable(_inFlightCTraderRefresh, cancellationToken);
            }

            _inFlightCTraderFingerprint = fingerprint;
            // Started with CancellationToken.None so one caller's cancellation cannot abort a
            // refresh that other callers may have joined. Each caller's token is applied only to
            // its own wait through AwaitCancellable.
            _inFlightCTraderRefresh = RefreshCTraderAccountsAsync(
                configuration,
                fingerprint,
                CancellationToken.None);
            return AwaitCancellable(_inFlightCTraderRefresh, cancellationToken);
        }
    }

    private Task<LiveBrokerAccountProfile?> LoadCTraderProfileAsync(
        CTraderApiConfiguration configuration,
        long accountId,
        bool isDemo,
        bool includeExpensiveDetail,
        CancellationToken cancellationToken)
    {
        // The key combines the configuration, account id and demo flag, so the same id on demo and
        // on live is cached separately.
        var key = BuildProvisionalAccountKey(configuration, accountId, isDemo);
        var now = DateTime.UtcNow;
        Task<LiveBrokerAccountProfile?> refreshTask;

        lock (_provisionalAccountCacheGate)
        {
            // Detail requests use the DetailRefreshMinAge threshold and plain requests use
            // ProfileCacheTtl. Because this check comes first, a fresh cached profile wins over
            // any recorded failure.
            if (_provisionalCTraderProfiles.TryGetValue(key, out var cachedProfile) &&
                now - cachedProfile.CachedAtUtc < (includeExpensiveDetail
                    ? DetailRefreshMinAge
                    : ProfileCacheTtl))
            {
                return Task.FromResult<LiveBrokerAccountProfile?>(cachedProfile.Profile);
            }

            if (_inFlightCTraderDetails.TryGetValue(key, out var inFlightTask))
            {
                return AwaitCancellable(inFlightTask, cancellationToken);
            }

            // Only permanent failures short-circuit here. A non-permanent failure falls through,
            // and a new load is attempted.
            if (_permanentCTraderFailures.TryGetValue(key, out var failure) && failure.IsPermanent)
            {
                return Task.FromException<LiveBrokerAccountProfile?>(
                    new InvalidOperationException(failure.Message));
            }

            var linkedIdentity = TryFindCTraderLinkedIdentity(accountId, configuration.AccountId);
            // Placeholder profile whose display name is the account id itself, for example 12345
            // becomes "12345". RefreshCTraderDetailsAsync works from this starting point.
            var account = new LiveBrokerAccountProfile
            {
                ProviderId = LiveBrokerIds.CTrader,
                DisplayName = accountId.ToString(CultureInfo.InvariantCulture),
                AccountId = accountId,
                IsDemo = isDemo,
                Environment =
                    isDemo ? LiveBrokerEnvironmentNames.Demo : LiveBrokerEnvironmentNames.Live,
                LinkedCTraderIdAccountId = linkedIdentity?.CredentialCacheAccountId,
                LinkedCTraderIdLabel = linkedIdentity?.Label
            };
            // Bound to the dispose token rather than the caller's token, so disposing the service
            // stops the load while a single caller's cancellation does not.
            refreshTask = RefreshCTraderDetailsAsync(
                configuration,
                account,
                key,
                _disposeCts.Token);
            // Registered before the lock is released, so a concurrent call for the same key joins
            // this task instead of starting a second load.
            _inFlightCTraderDetails[key] = refreshTask;
            return AwaitCancellable(refreshTask, cancellationToken);
        }
    }

    /// <summary>
    /// Builds a status copy of the account from cached state and never starts a load. Precedence
    /// is: cached profile (Loaded or Stale), then in-flight (Loading), then recorded failure
    /// (Unavailable if permanent, otherwise Failed), then NotLoaded.
    /// </summary>
    private LiveBrokerAccountProfile ApplyCachedProfileDetails(
        CTraderApiConfiguration configuration,
        LiveBrokerAccountProfile account,
        DateTime nowUtc)
    {
        if (!account.AccountId.HasValue)
        {
            return CloneProfile(account, null, null, null, null, null, null, null, null, null,
                LiveBrokerBalanceStatus.Unavailable, null, null, null);
        }

        var accountId = account.AccountId.Value;
        var key = BuildProvisionalAccountKey(configuration, accountId, account.IsDemo);
        lock (_provisionalAccountCacheGate)
        {
            if (_provisionalCTraderProfiles.TryGetValue(key, out var cachedProfile))
            {
                // A cached profile older than ProfileCacheTtl is still returned, marked Stale,
                // rather than being dropped.
                var balanceStatus = nowUtc - cachedProfile.CachedAtUtc < ProfileCacheTtl
                    ? LiveBrokerBalanceStatus.Loaded
                    : LiveBrokerBalanceStatus.Stale;
                return CloneProfile(account, cachedProfile.Profile, balanceStatus,
                    cachedProfile.CachedAtUtc, null);
            }

            if (_inFlightCTraderDetails.ContainsKey(key))
            {
                return CloneProfile(account, null, null, null, null, null, null, null, null, null,
                    LiveBrokerBalanceStatus.Loading, null, null, null);
            }

            if (_permanentCTraderFailures.TryGetValue(key, out var failure))
            {
                return CloneProfile(account, null, null, null, null, null, null, null, null, null,
                    failure.IsPermanent
                        ? LiveBrokerBalanceStatus.Unavailable
                        : LiveBrokerBalanceStatus.Failed,
                    failure.Message,
                    failure.FailedAtUtc,
                    null);
            }
        }

        // Keeps a Failed status already on the input account. Any other status becomes NotLoaded.
        return CloneProfile(account, null, null, null, null, null, null, null, null, null,
            account.BalanceStatus == LiveBrokerBalanceStatus.Failed
                ? LiveBrokerBalanceStatus.Failed
                : LiveBrokerBalanceStatus.NotLoaded,
            null, null, null);
    }

    /// <summary>
    /// Example: an empty prefix, isDemo true, id 42, no account number, no status, deposit asset
    /// "usd", balance 1234.5 and equity 0. This yields the BrokerAccount label, Demo, "42", then
    /// the normalized currency joined with "1,234.50", all joined by DetailSeparator. Equity is
    /// left out because it is not above zero.
    /// </summary>
    internal static string FormatAccountLabel(
        string prefix,
        bool isDemo,
        long? accountId,
        string? status,
        ProtoOAAsset? depositAsset,
        decimal? balance,
        decimal? equity,
        long? accountNumber = null)
    {
        var parts = new List<string>
        {
            string.IsNullOrWhiteSpace(prefix) ? LiveBrokerLabels.BrokerAccount : prefix,
            isDemo ? LiveBrokerEnvironmentNames.Demo : LiveBrokerEnvironmentNames.Live
        };
        if (accountId.HasValue)
        {
            parts.Add(accountId.Value.ToString(CultureInfo.InvariantCulture));
        }
        // A null, zero or negative account number is left out.
        if (accountNumber.GetValueOrDefault() > 0)
        {
            parts.Add(LiveBrokerLabels.AccountNumberPrefix +
                accountNumber.GetValueOrDefault().ToString(CultureInfo.InvariantCulture));
        }
        if (!string.IsNullOrWhiteSpace(status))
        {
            parts.Add(status);
        }
        if (balance.HasValue)
        {
            // DisplayName is preferred over Name. With neither set, the currency becomes an empty
            // string and the amount part starts with the separator.
            var currency = NormalizeCurrency(depositAsset?.DisplayName ?? depositAsset?.Name);
            // N2 formats with the current culture, unlike the ids above, which use the invariant
            // culture.
            parts.Add($"{currency}{LiveBrokerLabels.AmountSeparator}{balance.Value:N2}");
        }
        if (equity.HasValue && equity.Value > 0m)
        {
            parts.Add($"{LiveBrokerLabels.EquityPrefix}{equity.Value:N2}");
        }
        return string.Join(LiveBrokerLabels.DetailSeparator, parts);
    }

    private static string NormalizeCurrency(string? currency)
    {
        // The code is trimmed and upper-cased before matching, so " cnh" maps to OffshoreYuan.
        // Unknown codes come back upper-cased, and null becomes an empty string.
        var code = currency?.Trim().ToUpperInvariant();
        var normalized = code switch
        {
            "CNH" => LiveBrokerLabels.OffshoreYuan,
            "CNY" => LiveBrokerLabels.Yuan,
            "HKD" => LiveBrokerLabels.HkDollar,
            "USD" => LiveBrokerLabels.UsDollar,
            _ => code
        };
        return normalized ?? string.Empty;
    }

    private async Task<IReadOnlyList<ProtoOACtidTraderAccount>> LoadAccountListAsync(
        string accessToken,
        CancellationToken cancellationToken,
        bool fromCache)
    {
        var configuration = _welvoroOptions.Value.CTrader ?? new CTraderApiConfiguration();
        // The discovery client is tied to no trading account (AccountId 0, demo endpoint flag
        // set). Only the host, port and client credentials come from configuration.
        var clientConfiguration = new CTraderConfiguration
        {
            CredentialProfileId = LiveBrokerIds.CTraderAccountDiscoveryProfile,
            ClientId = configuration.ClientId,
            ClientSecret = configuration.ClientSecret,
            AccessToken = accessToken,
            AccountId = 0L,
            IsDemo = true,
            Host = configuration.Host,
            Port = configuration.Port
        };

        // The session is disposed when the method returns, so each call opens and closes its own
        // connection.
        using var session = new ClientSession(
            new CTraderClient(clientConfiguration, (ILogger<CTraderClient>?)null),
            null);
        var response = await session.GetAccountListByAccessTokenAsync(accessToken, cancellationToken);
        // The response is validated only when fromCache is true. Otherwise the account list is
        // returned unchecked.
        if (fromCache)
        {
            ValidateAccountListResponse(response);
        }

        // Copied into a new list, so the result does not depend on the response object after the
        // session is disposed.
        return response.CtidTraderAccount.ToList();
    }
}
