using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WELVORO.Core.Configuration;
using WELVORO.Core.Web;
using WELVORO.Execution;
using LicenseDenialCodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace WELVORO.Licensing.Client;

/// <summary>
/// The service's state and the members that its other parts share. Every stored file lies under
/// the cache directory, and every server call goes to the configured licensing server URL.
/// </summary>
public sealed partial class NativeLicenseService
{
    private readonly LicensingConfiguration licensingConfiguration;
    private readonly ILogger<NativeLicenseService> logger;
    private readonly string instanceName;
    /// <summary>
    /// Serializes licence operations: activation, refresh, deactivation and settings calls.
    /// </summary>
    private readonly SemaphoreSlim refreshGate = new(1, 1);
    private readonly object noticeLock = new();
    private readonly object stateLock = new();
    /// <summary>
    /// Hashes of the notices accepted on this device, guarded by noticeLock.
    /// </summary>
    private readonly HashSet<string> caseInsensitiveKeys = new(StringComparer.OrdinalIgnoreCase);
    private Action? riskNoticeStateChanged;
    private LicenseNoticeSummaryApi? latestNotice;
    private bool noticeLoaded;
    private string? acceptedHash;
    private string? cacheKey;
    private bool cacheKeyValid;
    private CancellationTokenSource? signInCancellation;
    private BrowserLicenseSignInResponse? signInState;

    /// <summary>
    /// The instance name picks the application link on the browser pages; the API and the manager
    /// both build the service from the application's configuration.
    /// </summary>
    public NativeLicenseService(IOptions<WelvoroConfiguration> options, ILogger<NativeLicenseService> logger, string instanceName = "customer")
    {
        ArgumentNullException.ThrowIfNull(options);
        this.licensingConfiguration = options.Value.Licensing ?? new LicensingConfiguration();
        this.logger = logger;
        this.instanceName = instanceName;
    }

    public async Task<NativeLicenseDiagnostics> GetDiagnosticsAsync(CancellationToken cancellationToken)
    {
        NativeLicenseStatusResponse status = await GetStatusAsync(cancellationToken).ConfigureAwait(false);
        LicenseState state = !status.Enabled || !status.Activated
            ? LicenseState.Missing
            : status.Valid
                ? LicenseState.Valid
                : status.ExpiresAtUtc <= DateTime.UtcNow ? LicenseState.TrialExpired : LicenseState.Invalid;
        return new NativeLicenseDiagnostics
        {
            State = state,
            MainStatus = status.Status,
            SubStatus = status.IntegrityStatus,
            LastVerifyError = status.Error,
            LastVerifyAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// The customer-safe reason for a failed licence round trip.
    /// </summary>
    internal static string DescribeLicenseError(Exception exception) => exception switch
    {
        LicenseStatusException => exception.Message,
        OperationCanceledException => "the license service did not answer in time",
        HttpRequestException => "the license service couldn't be reached",
        JsonException => "the license service sent an answer that couldn't be read",
        CryptographicException => "the license service's answer couldn't be verified",
        InvalidOperationException => exception.Message,
        _ => "the account couldn't be completed",
    };

    /// <summary>
    /// The cached denial that GetStatusAsync reports until the server answers otherwise.
    /// </summary>
    private string GetStoragePath()
    {
        return Path.Combine(GetCacheDirectory(), "license-denial.json");
    }

    private string? TryGetAccountUrl()
    {
        try
        {
            return GetServerBaseUrl();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Uploads the queued notice acceptances; true when none is left waiting.
    /// </summary>
    private async Task<bool> TryFlushAcceptancesAsync(CancellationToken cancellationToken)
    {
        await TryAcceptQueuedNoticesAsync(cancellationToken).ConfigureAwait(false);
        return cacheKey == null || CountQueuedAcceptances() == 0;
    }

    /// <summary>
    /// Reports the current status without renewing it; a renewal goes through RefreshAsync.
    /// </summary>
    private async Task<RefreshLicenseResponse> SendHeartbeatAsync(CancellationToken cancellationToken)
    {
        NativeLicenseStatusResponse status = await GetStatusAsync(cancellationToken).ConfigureAwait(false);
        return new RefreshLicenseResponse
        {
            Refreshed = false,
            Status = status.Status,
            Message = status.Error,
            LicenseStatus = status
        };
    }

    /// <summary>
    /// Loads the stored notice snapshot for the current licence, unless a notice is already known.
    /// Without a licence there is no snapshot to load.
    /// </summary>
    private void ReloadNoticeFile()
    {
        LicenseNoticeStatusApiResponse? snapshot = null;
        try
        {
            string path = GetLicensePath2();
            if (File.Exists(path))
                snapshot = JsonSerializer.Deserialize(File.ReadAllBytes(path), LicenseJsonContext.Default.LicenseNoticeStatusApiResponse);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            logger.LogDebug(ex, "licensing: no stored notice snapshot could be loaded.");
        }

        if (snapshot == null || !IsNoticeStatusValid(snapshot))
            return;

        ApplyNoticeSummary(new LicenseNoticeSummaryApi
        {
            Version = snapshot.Version,
            Sha256 = snapshot.Sha256,
            Enforcement = snapshot.Enforcement,
            CurrentAccepted = File.Exists(GetCachePath(snapshot.Sha256))
        }, true);
    }

    /// <summary>
    /// A browser return belongs to this sign-in only when its state parameter is the one sent.
    /// </summary>
    private static bool IsAuthorizedRequest(HttpListenerRequest request, string expectedState)
    {
        string? state = request.QueryString["state"];
        return state != null
            && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(state), Encoding.UTF8.GetBytes(expectedState));
    }

    private async Task WriteBrowserReturnPageAsync(HttpListenerResponse response, BrowserReturnPage page)
    {
        byte[] body = Encoding.UTF8.GetBytes(page.Render(instanceName));
        response.StatusCode = page.StatusCode;
        response.ContentType = BrowserReturnPage.ContentType;
        foreach (var (name, value) in BrowserReturnPage.SecurityHeaders)
            response.Headers[name] = value;
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body).ConfigureAwait(false);
        response.Close();
    }

    private void UpdateSignInState(string flowId, string status, string? message, RefreshLicenseResponse? result)
    {
        lock (stateLock)
        {
            signInState = new BrowserLicenseSignInResponse
            {
                FlowId = flowId,
                Status = status,
                Message = message,
                AccountUrl = TryGetAccountUrl(),
                Result = result
            };
        }
    }
}
