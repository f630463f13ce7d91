/*
 * Obtains a license envelope for a license key and records which installation id the server
 * accepted it for. It also waits for an authorized browser callback on a local listener.
 * FetchLicenseEnvelopeAsync reads a cached list of installations and picks an id to activate with,
 * trying a few alternatives if activation fails. It checks the envelope against the id that was
 * sent and writes the updated list back. HandleBrowserCallbackAsync answers each incoming request
 * with a page until one passes the state check or the deadline passes.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Engine.Native.Contracts;
using WELVORO.Core.Web;
using LicenseDenialCodes;
using Localization;

namespace WELVORO.Licensing.Client;

public sealed partial class NativeLicenseService
{
    private async Task<LicenseEnvelopeApiResponse> FetchLicenseEnvelopeAsync(HttpClient client, string licenseKey, CancellationToken cancellationToken)
    {
        var context = new ActivationContext();
        // The cached installation list lives in the cache directory and is shared across runs; a
        // missing file means an empty list.
        var installationsPath = Path.Combine(GetCacheDirectory(), StringTable.Text268());

        List<LicenseIdentity> installations;
        if (!File.Exists(installationsPath))
        {
            installations = new List<LicenseIdentity>();
        }
        else
        {
            var bytes = await File.ReadAllBytesAsync(installationsPath, cancellationToken).ConfigureAwait(false);
            // A file that deserializes to null is treated as an empty list rather than failing.
            installations = JsonSerializer.Deserialize(bytes, LicenseJsonContext.Default.ListBrowserLicenseInstallation) ?? new List<LicenseIdentity>();
        }

        context.Authority = BuildServerUri().AbsoluteUri;
        var matching = installations.Where(context.MatchesAuthority).ToList();

        string? legacyInstallationId = null;
        // The older state file is read only when the list is completely empty, not when it merely
        // lacks entries for this server.
        if (installations.Count == 0 && File.Exists(GetStatePath()))
        {
            legacyInstallationId = (await File.ReadAllTextAsync(GetStatePath(), cancellationToken).ConfigureAwait(false)).Trim();
        }

        // Preference order: the first cached id for this server, then the legacy id, then a fresh
        // GUID.
        context.InstallationId = matching.FirstOrDefault()?.InstallationId
            ?? legacyInstallationId
            ?? Guid.NewGuid().ToString(StringTable.Text142());

        LicenseEnvelopeApiResponse? envelope;
        (envelope, context.LicenseId) = await ActivateAsync(client, context.InstallationId, licenseKey, cancellationToken).ConfigureAwait(false);

        if (envelope == null)
        {
            // Recording the legacy id keeps it in the list that is written back at the end.
            if (legacyInstallationId != null)
            {
                installations.Add(new LicenseIdentity(context.Authority, null, legacyInstallationId));
            }

            // At most four cached ids are retried, with those matching the license id first, and a
            // new GUID is appended last, so there are up to five more activation attempts.
            var candidates = matching
                .Where(context.MatchesOtherInstallation)
                .OrderByDescending(context.MatchesLicenseId)
                .Take(4)
                .Select(installation => installation.InstallationId);

            foreach (var candidate in candidates.Append(Guid.NewGuid().ToString(StringTable.Text142())))
            {
                context.InstallationId = candidate;
                (envelope, _) = await ActivateAsync(client, context.InstallationId, licenseKey, cancellationToken).ConfigureAwait(false);
                if (envelope != null)
                {
                    break;
                }
            }
        }

        if (envelope == null)
        {
            throw new InvalidOperationException(StringTable.Text269());
        }

        ApplyLicenseEnvelope(envelope);

        // The server must return the exact installation id that was sent; otherwise the envelope
        // is rejected.
        if (!string.Equals(envelope.InstallationId, context.InstallationId, StringComparison.Ordinal))
        {
            throw new CryptographicException(StringTable.Text270());
        }

        context.ExpectedLicenseId = envelope.Entitlement.ReadPayload().LicenseId;
        // Removing older entries for this server and id and inserting at index 0 makes the next
        // run's FirstOrDefault pick this id first.
        installations.RemoveAll(context.MatchesAuthorityAndInstallation);
        installations.Insert(0, new LicenseIdentity(context.Authority, context.ExpectedLicenseId, context.InstallationId));

        await WriteBytesAsync(installationsPath, JsonSerializer.SerializeToUtf8Bytes(installations, LicenseJsonContext.Default.ListBrowserLicenseInstallation), cancellationToken).ConfigureAwait(false);
        return envelope;
    }

    private async Task<bool> HandleBrowserCallbackAsync(HttpListener listener, Task<HttpListenerContext>? contextTask, string expectedState, BrowserReturnPage returnPage, DateTime deadline)
    {
        var remaining = deadline - DateTime.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            return false;
        }

        // One token covers all loop iterations. For example, a deadline 30 seconds away cancels
        // the wait after 30 seconds in total, however many requests arrive.
        using var timeout = new CancellationTokenSource(remaining);

        while (true)
        {
            HttpListenerContext context;
            try
            {
                // A pending context task passed in by the caller is awaited before a new request
                // is started.
                contextTask ??= listener.GetContextAsync();
                context = await contextTask.WaitAsync(timeout.Token).ConfigureAwait(false);
                contextTask = null;
            }
            catch (Exception ex) when (ex is OperationCanceledException or HttpListenerException or ObjectDisposedException)
            {
                return false;
            }

            var authorized = IsAuthorizedRequest(context.Request, expectedState);

            // Requests that fail the state check get the seat-limit page and the loop keeps
            // waiting. Errors while writing the page are ignored so a closed browser connection
            // does not end the wait.
            try { await WriteBrowserReturnPageAsync(context.Response, authorized ? returnPage : ReturnPageFactory.CreateSeatLimitPage()).ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException) { }

            if (authorized)
            {
                return true;
            }
        }
    }
}
