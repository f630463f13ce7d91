/*
 * Maps HTTP endpoints under /api/broker/cqg: one accepts credentials, one reports status, and one
 * builds a diagnostics snapshot from the settings provider, credential store, license service and
 * configuration. The credentials and status routes run through HandleAsync, which turns CQG API
 * errors and credential-missing failures into JSON error bodies with a chosen status code, while
 * other exceptions pass through. The diagnostics route does not use HandleAsync and tolerates only
 * a failure while reading license diagnostics.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Licensing.Client;
using Microsoft.Extensions.Configuration;
using System.Text.Json.Serialization;

namespace WELVORO.Api.Endpoints;

public static class CqgEndpoints
{
    /// <summary>
    /// Returns the same builder so calls can be chained, and throws ArgumentNullException when app
    /// is null.
    /// </summary>
    public static IEndpointRouteBuilder MapCqgEndpoints(this IEndpointRouteBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // The request body binds to CqgCredentialsRequest, and the service and the request's
        // cancellation token are injected on each call.
        app.MapPost("/api/broker/cqg/credentials", (
            CqgCredentialsRequest request,
            CqgCredentialService credentialService,
            CancellationToken ct) => HandleAsync(async () =>
        {
            var result = await credentialService.AcceptAsync(request, ct).ConfigureAwait(false);
            // A success response carries ok=true plus the operation, ownership and validation
            // values that AcceptAsync reports.
            return Results.Ok(new { ok = true, operation = result.Operation, credentialOwned = result.CredentialOwned, validated = result.Validated });
        }));

        app.MapGet("/api/broker/cqg/status", (CqgCredentialService credentialService, CancellationToken ct) =>
            HandleAsync(async () => Results.Ok(await credentialService.StatusAsync(ct).ConfigureAwait(false))));

        app.MapGet("/api/broker/cqg/diagnostics", async (
            ICqgSettingsProvider settings,
            CqgCredentialStore store,
            NativeLicenseService license,
            IConfiguration configuration,
            CancellationToken ct) =>
        {
            var resolved = await settings.GetResolvedAsync(ct).ConfigureAwait(false);
            var status = await store.GetStatusAsync(ct).ConfigureAwait(false);
            NativeLicenseDiagnostics? licenseDiag = null;
            // A failure here leaves licenseDiag null, so every license field below is null and
            // state reads "missing" instead of failing the request.
            try { licenseDiag = await license.GetDiagnosticsAsync(ct).ConfigureAwait(false); } catch { }
            // Unlike the call above, this call is not guarded, so an exception here fails the
            // whole request.
            var installationId = await license.GetInstallationIdForDiagnosticsAsync(ct).ConfigureAwait(false);
            // Checked after all awaits, so a cancelled request throws instead of returning a
            // snapshot.
            ct.ThrowIfCancellationRequested();

            // licenseServiceBaseUrl comes from Licensing:ServiceBaseUrl, then
            // WELVORO_LICENSE_SERVICE_BASE_URL, then the built-in default.
            return Results.Ok(new
            {
                platform = new
                {
                    os = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                    architecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
                    osArchitecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString()
                },
                runtime = new
                {
                    framework = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
                    processArchitecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString()
                },
                install = new
                {
                    installationId = installationId,
                    licenseServiceBaseUrl = configuration["Licensing:ServiceBaseUrl"] ?? configuration["WELVORO_LICENSE_SERVICE_BASE_URL"] ?? LicensingDefaults.LicensingAuthorityBaseUrl
                },
                cqg = new
                {
                    restBaseUrl = resolved.RestBaseUrl,
                    generalGatewayWssUrl = resolved.GatewayWssUrl,
                    environment = resolved.Environment,
                    credentialSource = status.Source,
                    hasCqgCredentials = status.Configured,
                    credentialOwned = status.CredentialOwned,
                    validationState = status.ValidationState,
                    lastValidationError = status.LastError
                },
                license = new
                {
                    state = MapLicenseState(licenseDiag?.State),
                    mainStatus = licenseDiag?.MainStatus,
                    subStatus = licenseDiag?.SubStatus,
                    lastVerifyError = licenseDiag?.LastVerifyError,
                    lastVerifyAt = licenseDiag?.LastVerifyAt
                }
            });
        });

        return app;
    }

    /// <summary>
    /// Known errors become JSON responses: a CqgApiException keeps its own status and error code,
    /// and an InvalidOperationException whose message names missing credentials becomes 400
    /// cqg_credentials_missing. Any other exception propagates.
    /// </summary>
    private static async Task<IResult> HandleAsync(Func<Task<IResult>> handler)
    {
        try
        {
            return await handler().ConfigureAwait(false);
        }
        catch (CqgApiException ex)
        {
            return Error(ex.StatusCode, ex.ErrorCode, ex.Message);
        }
        catch (InvalidOperationException ex) when (IsCredentialsMissing(ex))
        {
            return Error(400, "cqg_credentials_missing", ex.Message);
        }
    }

    /// <summary>
    /// Serializes through the source-generated WelvoroJsonSerializerContext metadata, with Ok
    /// always false.
    /// </summary>
    private static IResult Error(int statusCode, string error, string message)
        => Results.Json(new CqgApiErrorResponse { Ok = false, Error = error, Message = message }, jsonTypeInfo: WELVORO.Api.Serialization.WelvoroJsonSerializerContext.Default.CqgApiErrorResponse, statusCode: statusCode);

    /// <summary>
    /// Null and any state other than the three listed map to "missing", and TrialExpired is
    /// reported as "expired".
    /// </summary>
    private static string MapLicenseState(LicenseState? state) => state switch
    {
        LicenseState.Valid => "valid",
        LicenseState.TrialExpired => "expired",
        LicenseState.Invalid => "invalid",
        _ => "missing"
    };

    /// <summary>
    /// A case-insensitive substring test, so a message like "cqg credentials missing for account"
    /// also matches.
    /// </summary>
    private static bool IsCredentialsMissing(Exception ex)
        => ex.Message.Contains("CQG credentials missing", StringComparison.OrdinalIgnoreCase);
}
