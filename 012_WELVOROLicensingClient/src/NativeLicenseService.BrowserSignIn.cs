/*
 * Runs the browser side of a sign-in: it waits on a local HttpListener for the browser to come
 * back, exchanges the returned value for an access token, and uses that token to fetch and store a
 * license envelope. Requests that fail IsAuthorizedRequest get a page and the wait goes on. The
 * storage steps run under refreshGate. Success or failure is recorded through UpdateSignInState,
 * and the browser gets a result page whenever a response is still held. On every exit the method
 * clears its own sign-in registration, handles a cancelled wait, and closes the listener.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using WELVORO.Core.Web;
using WELVORO.Execution;
using LicenseDenialCodes;
using Localization;

namespace WELVORO.Licensing.Client;

public sealed partial class NativeLicenseService
{
    /// <summary>
    /// The method owns cancellationSource and listener: the source is disposed and the listener
    /// closed on every exit path, so callers must not reuse either.
    /// </summary>
    private async Task WaitForBrowserReturnAsync(
        HttpListener listener,
        string callbackUrl,
        string licenseKey,
        string productCode,
        string machineId,
        string signature,
        CancellationTokenSource cancellationSource,
        DateTime startedAtUtc)
    {
        using (cancellationSource)
        {
            // pendingResponse holds a browser response that has not yet been answered, so the
            // catch block can send it an error page. It is set to null again before any other page
            // is written.
            HttpListenerResponse? pendingResponse = null;
            // completed means a page was written to the browser, which makes the finally block
            // wait RetryDelay before closing the listener.
            var completed = false;
            // canceled is set only when an OperationCanceledException ends the method while no
            // browser response is held.
            var canceled = false;
            Task<HttpListenerContext>? contextTask = null;
            try
            {
                try
                {
                    HttpListenerContext context;
                    while (true)
                    {
                        // ??= reuses a GetContextAsync task that is still pending. If cancellation
                        // interrupts WaitAsync, the task stays in contextTask and is handed to
                        // HandleBrowserCallbackAsync instead of a second wait being started.
                        contextTask ??= listener.GetContextAsync();
                        context = await contextTask.WaitAsync(cancellationSource.Token).ConfigureAwait(false);
                        // Cleared once a request arrives, so the next loop pass starts a fresh
                        // wait and the finally block never receives a task that was already used.
                        contextTask = null;
                        if (IsAuthorizedRequest(context.Request, callbackUrl))
                        {
                            break;
                        }

                        try
                        {
                            // Requests that fail the authorization check get the seat-limit page.
                            // Write errors of the listed kinds are swallowed so the loop keeps
                            // listening.
                            await WriteBrowserReturnPageAsync(context.Response, ReturnPageFactory.CreateSeatLimitPage()).ConfigureAwait(false);
                        }
                        catch (Exception pageError) when (pageError is HttpListenerException or IOException or ObjectDisposedException)
                        {
                        }
                    }

                    pendingResponse = context.Response;
                    var codes = context.Request.QueryString.GetValues(StringTable.Text130());
                    var errorValue = context.Request.QueryString[StringTable.Text249()];
                    // Rejects the callback when the error parameter is present or the code
                    // parameter is missing, repeated or blank. GetValues returns null when the
                    // parameter is absent, and a query such as ?x=a&x=b gives Length 2.
                    if (errorValue != null || codes == null || codes.Length != 1 || string.IsNullOrWhiteSpace(codes[0]))
                    {
                        // An exact ordinal match on the error value selects the session-expired
                        // page and message; any other failure gets the renewal page.
                        var rejected = string.Equals(errorValue, StringTable.Text271(), StringComparison.Ordinal);
                        // Cleared before the page is written so the catch block does not answer
                        // the same response a second time.
                        pendingResponse = null;
                        completed = true;
                        await WriteBrowserReturnPageAsync(
                            context.Response,
                            rejected ? ReturnPageFactory.CreateSessionExpiredPage() : ReturnPageFactory.CreateRenewalPage()).ConfigureAwait(false);
                        throw new InvalidOperationException(rejected ? StringTable.Text273() : StringTable.Text272());
                    }

                    // The same client makes the token exchange and, once the Authorization header
                    // is set, the envelope fetch.
                    using var httpClient = CreateHttpClient();
                    using var tokenResponse = await httpClient.PostAsync(
                        StringTable.Text274(),
                        new FormUrlEncodedContent(new Dictionary<string, string>
                        {
                            [StringTable.Text275()] = StringTable.Text276(),
                            [StringTable.Text143()] = licensingConfiguration.OAuthClientId,
                            [StringTable.Text130()] = codes[0],
                            [StringTable.Text145()] = licenseKey,
                            [StringTable.Text277()] = productCode
                        }),
                        cancellationSource.Token).ConfigureAwait(false);

                    if (!tokenResponse.IsSuccessStatusCode)
                    {
                        var failure = await LicenseFailure.FromResponseAsync(tokenResponse, cancellationSource.Token).ConfigureAwait(false);
                        // A body that is not JSON, or a status of 500 or above, is described in
                        // full. For example a 503 is described, while a 400 with a JSON body gets
                        // the fixed message.
                        if (!failure.JsonBody || (int)tokenResponse.StatusCode >= 500)
                        {
                            throw new InvalidOperationException(failure.Describe(StringTable.Text258()));
                        }

                        throw new InvalidOperationException(StringTable.Text278());
                    }

                    var accessToken = await ReadResponseBodyAsync(tokenResponse, cancellationSource.Token).ConfigureAwait(false)
                        ?? throw new InvalidOperationException(StringTable.Text279());

                    // Taking the gate with the token means a cancellation while waiting throws
                    // before any file is written. The finally block releases it only after it was
                    // acquired.
                    await refreshGate.WaitAsync(cancellationSource.Token).ConfigureAwait(false);
                    RefreshLicenseResponse response;
                    try
                    {
                        if (OperatingSystem.IsMacOS())
                        {
                            MacKeychainCredentialProtection.PrepareForSignIn();
                        }

                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(StringTable.Text280(), accessToken);
                        var envelope = await FetchLicenseEnvelopeAsync(httpClient, signature, cancellationSource.Token).ConfigureAwait(false);
                        // The refresh credential, entitlement and installation id are stored
                        // before ProcessInstallationAsync and GetStatusAsync run, so those calls
                        // see the new files.
                        await WriteLicenseFileAsync(envelope.RefreshCredential, cancellationSource.Token).ConfigureAwait(false);
                        await SaveLicenseAsync(envelope.Entitlement, cancellationSource.Token).ConfigureAwait(false);
                        await WriteBytesAsync(GetStatePath(), Encoding.UTF8.GetBytes(envelope.InstallationId), cancellationSource.Token).ConfigureAwait(false);
                        await ProcessInstallationAsync(signature, cancellationSource.Token).ConfigureAwait(false);
                        ReloadNoticeFile();
                        response = new RefreshLicenseResponse
                        {
                            Refreshed = true,
                            Status = StringTable.Text266(),
                            Message = StringTable.Text281(),
                            LicenseStatus = await GetStatusAsync(cancellationSource.Token).ConfigureAwait(false)
                        };
                    }
                    finally
                    {
                        refreshGate.Release();
                    }

                    pendingResponse = null;
                    UpdateSignInState(machineId, StringTable.Text282(), response.Message, response);
                    completed = true;
                    try
                    {
                        await WriteBrowserReturnPageAsync(context.Response, ReturnPageFactory.CreateSignInPage()).ConfigureAwait(false);
                    }
                    catch (Exception pageError) when (pageError is HttpListenerException or IOException or ObjectDisposedException)
                    {
                    }
                }
                catch (Exception error)
                {
                    // Every failure, cancellation included, is recorded as a failed sign-in with a
                    // described error.
                    UpdateSignInState(machineId, StringTable.Text283(), DescribeLicenseError(error), null);
                    if (pendingResponse != null)
                    {
                        completed = true;
                        try
                        {
                            await WriteBrowserReturnPageAsync(pendingResponse, ReturnPageFactory.CreateErrorPage(error)).ConfigureAwait(false);
                        }
                        catch (Exception pageError) when (pageError is HttpListenerException or IOException or ObjectDisposedException)
                        {
                        }
                    }
                    else if (error is OperationCanceledException)
                    {
                        canceled = true;
                    }
                }
            }
            finally
            {
                // The field is cleared only if it still refers to this source, so a newer sign-in
                // that replaced it keeps its registration.
                lock (stateLock)
                {
                    if (ReferenceEquals(signInCancellation, cancellationSource))
                    {
                        signInCancellation = null;
                    }
                }

                if (canceled)
                {
                    BrowserReturnPage page = DateTime.UtcNow < startedAtUtc
                        ? ReturnPageFactory.CreateOfflinePage()
                        : ReturnPageFactory.CreateActivationPage();
                    // The pending context task and a deadline of now plus CacheDuration go to
                    // HandleBrowserCallbackAsync, and its result decides whether a page was
                    // written.
                    completed = await HandleBrowserCallbackAsync(listener, contextTask, callbackUrl, page, DateTime.UtcNow.Add(CacheDuration)).ConfigureAwait(false);
                }

                if (completed)
                {
                    await Task.Delay(RetryDelay).ConfigureAwait(false);
                }

                // Closing here ends any wait still pending on the listener, on success, failure
                // and cancellation alike.
                listener.Close();
            }
        }
    }
}
