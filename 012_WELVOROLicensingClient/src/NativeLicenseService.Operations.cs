/*
 * Manages the license client's local files, server address and license operations. The four public
 * operations (activate, refresh, deactivate, heartbeat) each pass a private worker to
 * RunLicenseOperationAsync together with the caller's token. Every storage path is built under the
 * cache directory and needs cacheKey to be set first. The server address is checked before use,
 * and a license envelope is accepted only after its signature and then its payload fields pass
 * checks.
 */
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Engine.Native;
using WELVORO.Execution;
using Localization;

namespace WELVORO.Licensing.Client;

public sealed partial class NativeLicenseService
{
    private Task PersistQueuedAcceptancesAsync(List<LicenseNoticeQueuedAcceptance> acceptances, CancellationToken cancellationToken)
    {
        // An empty queue deletes the queue file instead of writing an empty list, so nothing stale
        // is left behind to be read back later.
        if (acceptances.Count == 0)
        {
            File.Delete(GetQueuePath());
            return Task.CompletedTask;
        }

        return WriteBytesAsync(
            GetQueuePath(),
            JsonSerializer.SerializeToUtf8Bytes(acceptances, LicenseJsonContext.Default.ListLicenseNoticeQueuedAcceptance),
            cancellationToken);
    }

    private static string ClientVersion
    {
        get
        {
            var version = typeof(NativeLicenseService).Assembly.GetName().Version;
            if (version is null)
            {
                return StringTable.Text226();
            }

            return $"{version.Major}{StringTable.Text227()}{version.Minor}{StringTable.Text227()}{version.Build}";
        }
    }

    private string ResolveStoragePath(string fileName)
    {
        // When cacheKey is null this throws InvalidOperationException, so no license or queue path
        // can be resolved until cacheKey has been assigned.
        return Path.Combine(
            GetCacheDirectory(),
            StringTable.Text228(),
            cacheKey ?? throw new InvalidOperationException(StringTable.Text229()),
            fileName);
    }

    private string GetLicensePath2()
    {
        return ResolveStoragePath(StringTable.Text230());
    }

    private string GetQueuePath()
    {
        return ResolveStoragePath(StringTable.Text231());
    }

    public Task<RefreshLicenseResponse> ActivateAsync(ActivateLicenseRequest request, CancellationToken cancellationToken = default)
    {
        return RunLicenseOperationAsync(() => ActivateLicenseAsync(request, cancellationToken), cancellationToken);
    }

    public Task<RefreshLicenseResponse> RefreshAsync(CancellationToken cancellationToken = default)
    {
        return RunLicenseOperationAsync(() => TryRefreshAsync(cancellationToken), cancellationToken);
    }

    public Task<RefreshLicenseResponse> DeactivateAsync(DeactivateLicenseRequest request, CancellationToken cancellationToken = default)
    {
        return RunLicenseOperationAsync(() => DeactivateLicenseAsync(request, cancellationToken), cancellationToken);
    }

    public Task<RefreshLicenseResponse> HeartbeatAsync(CancellationToken cancellationToken = default)
    {
        return RunLicenseOperationAsync(() => SendHeartbeatAsync(cancellationToken), cancellationToken);
    }

    private string? GetServerBaseUrl()
    {
        // A blank ServerUrl returns null, which stands for no configured server. Any other value
        // goes through BuildServerUri and throws if it is rejected.
        if (string.IsNullOrWhiteSpace(licensingConfiguration.ServerUrl))
        {
            return null;
        }

        return new Uri(BuildServerUri(), StringTable.Text232()).AbsoluteUri;
    }

    private Uri BuildServerUri()
    {
        // Trailing slashes are trimmed before the suffix is added, so a configured URL gives the
        // same base with or without a closing slash. A malformed URL, or one carrying user info, a
        // query or a fragment, fails with Text234. A well-formed URL that is not https fails with
        // Text235.
        if (Uri.TryCreate(licensingConfiguration.ServerUrl?.TrimEnd('/') + StringTable.Text233(), UriKind.Absolute, out var serverUri)
            && string.IsNullOrEmpty(serverUri.UserInfo)
            && string.IsNullOrEmpty(serverUri.Query)
            && string.IsNullOrEmpty(serverUri.Fragment))
        {
            if (serverUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidOperationException(StringTable.Text235());
            }

            return serverUri;
        }

        throw new InvalidOperationException(StringTable.Text234());
    }

    private void ApplyLicenseEnvelope(LicenseEnvelopeApiResponse response)
    {
        // The signature is checked before ReadPayload, so no payload field is looked at until the
        // entitlement is verified.
        if (!VerifySignature(response.Entitlement))
        {
            throw new CryptographicException(StringTable.Text236());
        }

        var payload = response.Entitlement.ReadPayload();
        // The payload is rejected when IssuedAtUtc is unset, when it expires at or before issue,
        // or when its lifetime exceeds seven days. For example, expiring seven days and one minute
        // after issue fails. It is also rejected unless the installation and product IDs match
        // exactly (ordinal, case-sensitive).
        if (payload.IssuedAtUtc == default
            || payload.ExpiresAtUtc <= payload.IssuedAtUtc
            || payload.ExpiresAtUtc - payload.IssuedAtUtc > TimeSpan.FromDays(7)
            || !string.Equals(response.InstallationId, payload.InstallationId, StringComparison.Ordinal)
            || !string.Equals(payload.ProductId, licensingConfiguration.ProductId, StringComparison.Ordinal))
        {
            throw new CryptographicException(StringTable.Text237());
        }
    }

    private static void ProbeNativeEngine()
    {
        try
        {
            // The validation result is discarded; the call only checks that the native engine can
            // be loaded and called.
            NativeEngine.ValidateLicense(new NativeLicenseValidationRequest { ValidationTimeUtc = DateTime.UtcNow });
        }
        catch (Exception exception) when (exception is DllNotFoundException
                                              or EntryPointNotFoundException
                                              or BadImageFormatException
                                              or PlatformNotSupportedException
                                              or NativeEngineException)
        {
        }
    }

    public Task<UserTradingSettingsRead> ReadUserTradingSettingsAsync(CancellationToken cancellationToken = default)
    {
        return GetUserTradingSettingsAsync(cancellationToken, null, null);
    }

    private static bool IsNoticeStatusValid(LicenseNoticeStatusApiResponse payload)
    {
        var expectedSha256 = payload.Sha256;
        return !string.IsNullOrWhiteSpace(payload.Version)
            && !string.IsNullOrWhiteSpace(payload.Title)
            && !string.IsNullOrWhiteSpace(payload.AcceptanceStatement)
            && expectedSha256 is { Length: 64 }
            && expectedSha256.All(char.IsAsciiHexDigit)
            && payload.Sections.Count > 0
            && payload.Sections.All(section => !string.IsNullOrWhiteSpace(section.Heading) && !string.IsNullOrWhiteSpace(section.Body));
    }

    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    internal static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(30);

    internal static readonly string[] StorageFileNames =
    [
        StringTable.Text238(),
        StringTable.Text239(),
        StringTable.Text240()
    ];
}
