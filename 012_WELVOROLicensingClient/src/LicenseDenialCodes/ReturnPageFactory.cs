/*
 * Builds the fixed browser pages shown after a SynoVik licensing round trip, each a
 * BrowserReturnPage with a state, a title, a message and the same service and return-link fields.
 * Every factory but CreateErrorPage returns constant text. CreateErrorPage fills Reason and
 * StatusCode from the exception through the two mapping helpers at the end of the class. Those
 * helpers classify by exception type, and the first matching arm wins.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Core.Web;
using WELVORO.Licensing.Client;

namespace LicenseDenialCodes;

/// <summary>
/// Stateless: each call returns a new page instance, so a caller can set more properties on it
/// without affecting other pages.
/// </summary>
internal static class ReturnPageFactory
{
    /// <summary>
    /// These three constants are shared by every page, so changing one changes all of them at once.
    /// </summary>
    private const string SynoVikService = "SynoVik account";
    private const string SynoVikHome = "SynoVik";
    private const string ReturnToSynoVikHelp = "Return to SynoVik and choose Sign in / renew access on the Licensing page.";

    /// <summary>
    /// Unlike the other pages, this one sets NextStepDetail but leaves NextStep unset.
    /// </summary>
    public static BrowserReturnPage CreateSignInPage() => new(
        BrowserReturnState.Invalid,
        "We couldn't finish",
        "This page doesn't look like valid SynoVik access. You can close this tab.")
    {
        Service = SynoVikService,
        ReturnLink = SynoVikHome,
        NextStepDetail = ReturnToSynoVikHelp,
    };

    public static BrowserReturnPage CreateSessionExpiredPage() => new(
        BrowserReturnState.Invalid,
        "You're signed in",
        "You can close this tab and return to SynoVik.")
    {
        Service = SynoVikService,
        ReturnLink = SynoVikHome,
        NextStep = ReturnToSynoVikHelp,
        NextStepDetail = "Start sign-in again from the Licensing page.",
    };

    public static BrowserReturnPage CreateRenewalPage() => new(
        BrowserReturnState.Failure,
        "This account needs attention",
        "Your access can't be restored right now. You can close this tab.")
    {
        Service = SynoVikService,
        ReturnLink = SynoVikHome,
        NextStep = ReturnToSynoVikHelp,
        NextStepDetail = "Start sign-in again from the Licensing page.",
    };

    /// <summary>
    /// The only page in the Expired state. The interpolated {30} is a literal, so the text always
    /// reads 30 minutes.
    /// </summary>
    public static BrowserReturnPage CreateActivationPage() => new(
        BrowserReturnState.Expired,
        "No account is waiting for authorization",
        $"This page expected a pending SynoVik account on this device, and none was opened for authorization in the last {30} minutes. It may have already been completed, or the sign-in was abandoned.")
    {
        Service = SynoVikService,
        ReturnLink = SynoVikHome,
        NextStep = ReturnToSynoVikHelp,
        NextStepDetail = "Start sign-in again from the Licensing page.",
    };

    public static BrowserReturnPage CreateOfflinePage() => new(
        BrowserReturnState.Invalid,
        "That proof is for a different account",
        "The returned proof doesn't match the account open on this device. You can close this tab.")
    {
        Service = SynoVikService,
        ReturnLink = SynoVikHome,
        NextStep = ReturnToSynoVikHelp,
        NextStepDetail = "Start sign-in again from the Licensing page.",
    };

    /// <summary>
    /// The only page in the InProgress state, and its title and NextStep show the same prompt.
    /// </summary>
    public static BrowserReturnPage CreateSeatLimitPage() => new(
        BrowserReturnState.InProgress,
        "Tap Open browser above",
        "Approve on GitHub. The browser returns automatically.")
    {
        Service = SynoVikService,
        ReturnLink = SynoVikHome,
        NextStep = "Tap Open browser above",
        NextStepDetail = "Start sign-in again from the Licensing page.",
    };

    /// <summary>
    /// Reason and StatusCode come from the same exception. A cancelled or timed-out call gives 504
    /// with the service's own description. LicenseStatusException derives from
    /// CryptographicException, so it lands in the 502 arm and also gets the service-described
    /// reason. IOException and UnauthorizedAccessException give 500 with a fixed device-read
    /// message. Any other exception gives 500 with a generic reason.
    /// </summary>
    public static BrowserReturnPage CreateErrorPage(Exception exception) => new(
        BrowserReturnState.Failure,
        "This account needs attention",
        "Access for your account couldn't be restored from this page. You can close this tab or try the action below.")
    {
        Service = SynoVikService,
        ReturnLink = SynoVikHome,
        Reason = GetErrorReason(exception),
        StatusCode = GetErrorStatusCode(exception),
        NextStep = ReturnToSynoVikHelp,
        NextStepDetail = "Your account settings are at https://www.account-portal.example/account.",
    };

    /// <summary>The HTTP status for a failed round trip: timeout 504, issuer failure 502, local failure 500.</summary>
    internal static int GetErrorStatusCode(Exception exception) => exception switch
    {
        OperationCanceledException => 504,
        IOException or UnauthorizedAccessException => 500,
        HttpRequestException or JsonException or InvalidOperationException or CryptographicException => 502,
        _ => 500,
    };

    /// <summary>The customer-safe reason for a failed round trip.</summary>
    internal static string GetErrorReason(Exception exception) => exception switch
    {
        IOException or UnauthorizedAccessException => "the license data on this device couldn't be read",
        OperationCanceledException or HttpRequestException or JsonException or InvalidOperationException or CryptographicException => NativeLicenseService.DescribeLicenseError(exception),
        _ => "the account couldn't be completed",
    };
}
