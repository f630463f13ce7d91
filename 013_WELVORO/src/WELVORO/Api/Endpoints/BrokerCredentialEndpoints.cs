/*
 * Maps the /credentials REST routes and turns each request into a call on the broker credential
 * service or the live settings store, converting their exceptions into HTTP error results. The
 * list and status routes return only status records. PUT, the migrate-if-absent POST and DELETE
 * write through the service and return a write receipt. Bodies are checked by the content-type
 * gate and then deserialized with the source-generated BrokerCredentialApiJsonContext, which also
 * serializes each successful response. Where a handler catches them, argument and JSON problems
 * become 400, revision conflicts become 409 carrying the current revision, and IO,
 * invalid-operation or access failures become 500; other exception types are not caught.
 */
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Api.Services;
using WELVORO.Api.Services.RestApiCatalogue;
using WELVORO.Core.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace WELVORO.Api.Endpoints;

/// <summary>
/// REST endpoints for broker-credential management.
/// </summary>
public static partial class BrokerCredentialEndpoints
{
    /// <summary>
    /// Defensive content-type gate for JSON request bodies.
    /// </summary>
    private static void RequireJson(HttpContext httpContext)
    {
        var contentType = httpContext.Request.ContentType;
        // StartsWith rather than equality lets media-type parameters through, so
        // "application/json; charset=utf-8" passes, while a missing or empty header or a type such
        // as "text/plain" throws with status 415.
        if (string.IsNullOrEmpty(contentType) ||
            !contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
            throw new BadHttpRequestException(
                "A JSON request body with Content-Type application/json is required.",
                StatusCodes.Status415UnsupportedMediaType);
    }

    public static IEndpointRouteBuilder MapBrokerCredentialEndpoints(this IEndpointRouteBuilder app)
    {
        // Takes no route values: it queries both listed providers and returns all their profiles
        // in a single response.
        app.MapGet("/credentials", (IBrokerCredentialService credentials) =>
        {
            // SelectMany calls ListProfiles once per provider and concatenates the sequences,
            // Alpaca profiles first and then Binance; the query is lazy and only runs when ToList
            // is called on the next line.
            var statuses = new[] { BrokerCredentialProviders.Alpaca, BrokerCredentialProviders.Binance }.SelectMany(credentials.ListProfiles);
            var response = new BrokerCredentialsIndexResponse { Brokers = statuses.ToList() };
            return Results.Json(response, BrokerCredentialApiJsonContext.Default.BrokerCredentialsIndexResponse);
        })
        .WithName("ListBrokerCredentials")
        .WithTags("Credentials")
        .WithSummary("List credential status for every registered broker (no secret values)")
        .WithRestContract(true, true)
        .Produces<BrokerCredentialsIndexResponse>(StatusCodes.Status200OK)
        .Produces<BrokerCredentialErrorResponse>(StatusCodes.Status500InternalServerError);

        // The brokerCode and store route segments bind by name to the handler's parameters of the
        // same names.
        app.MapGet("/credentials/{brokerCode}/{store}", GetStatus)
        .WithName("GetBrokerCredentialStatus")
        .WithTags("Credentials")
        .WithSummary("Credential status for one broker store (never returns secret values)")
        .WithRestContract(true, true)
        .Produces<BrokerCredentialStatus>(StatusCodes.Status200OK)
        .Produces<BrokerCredentialErrorResponse>(StatusCodes.Status400BadRequest)
        .Produces<BrokerCredentialErrorResponse>(StatusCodes.Status500InternalServerError);

        // Accepts only describes the body in endpoint metadata; UpdateAsync reads and checks the
        // body itself through RequireJson and ReadFromJsonAsync.
        app.MapPut("/credentials/{brokerCode}/{store}", UpdateAsync)
        .WithName("UpdateBrokerCredential")
        .WithTags("Credentials")
        .WithSummary("Update broker credentials (secret values stay inside the API host)")
        .WithRestContract(false, true)
        .Accepts<BrokerCredentialUpdateRequest>("application/json")
        .Produces<BrokerCredentialWriteReceipt>(StatusCodes.Status200OK)
        .Produces<BrokerCredentialErrorResponse>(StatusCodes.Status400BadRequest)
        .Produces<BrokerCredentialErrorResponse>(StatusCodes.Status409Conflict)
        .Produces(StatusCodes.Status415UnsupportedMediaType)
        .Produces<BrokerCredentialErrorResponse>(StatusCodes.Status500InternalServerError);

        app.MapPost("/credentials/{brokerCode}/{store}/migrate-if-absent", MigrateIfAbsentAsync)
        .WithName("MigrateUnmanagedCredential")
        .WithTags("Credentials")
        .WithSummary("Seed an absent store-generation record from a supplied source credential pair")
        .WithRestContract(false, true)
        .Accepts<BrokerCredentialMigrateRequest>("application/json")
        .Produces<BrokerCredentialWriteReceipt>(StatusCodes.Status200OK)
        .Produces<BrokerCredentialErrorResponse>(StatusCodes.Status400BadRequest)
        .Produces<BrokerCredentialErrorResponse>(StatusCodes.Status409Conflict)
        .Produces(StatusCodes.Status415UnsupportedMediaType)
        .Produces<BrokerCredentialErrorResponse>(StatusCodes.Status500InternalServerError);

        app.MapPost("/credentials/migrate-saved-settings", MigrateSavedSettingsAsync)
        .WithName("MigrateSavedSettingsCredentials")
        .WithTags("Credentials")
        .WithSummary("Seed durable credential stores from the caller's saved Settings source")
        .WithRestContract(true, true)
        .Produces<BrokerCredentialsSavedSettingsMigrationResponse>(StatusCodes.Status200OK)
        .Produces<BrokerCredentialErrorResponse>(StatusCodes.Status500InternalServerError);

        // expectedRevision is not a route segment, so minimal API binding takes it from the query
        // string; because the handler parameter is a non-nullable long, a DELETE without it fails
        // binding before DisableAsync runs.
        app.MapDelete("/credentials/{brokerCode}/{store}", DisableAsync)
        .WithName("DisableBrokerCredential")
        .WithTags("Credentials")
        .WithSummary("Disable saved broker credentials (?expectedRevision= for optimistic concurrency)")
        .WithRestContract(true, true)
        .Produces<BrokerCredentialWriteReceipt>(StatusCodes.Status200OK)
        .Produces<BrokerCredentialErrorResponse>(StatusCodes.Status400BadRequest)
        .Produces<BrokerCredentialErrorResponse>(StatusCodes.Status409Conflict)
        .Produces<BrokerCredentialErrorResponse>(StatusCodes.Status500InternalServerError);

        return app;
    }

    private static async Task<IResult> GetStatus(
        string brokerCode, string store, IBrokerCredentialService credentials)
    {
        try
        {
            // An ArgumentException from the service is answered with 400 and its own message,
            // while IO, invalid-operation and access failures get a fixed message that does not
            // include the exception text.
            var status = credentials.GetStatus(brokerCode, store);
            return Results.Json(status, BrokerCredentialApiJsonContext.Default.BrokerCredentialStatus);
        }
        catch (ArgumentException ex)
        {
            return Error(StatusCodes.Status400BadRequest, "credential-target-invalid", ex.Message);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            return Error(StatusCodes.Status500InternalServerError, "credential-read-failed",
                "A saved credential store exists but could not be read as a current valid revision. Restore the target-specific credential store or save a fresh credential pair for this broker target.");
        }
    }

    private static async Task<IResult> UpdateAsync(
        string brokerCode, string store, HttpContext httpContext, IBrokerCredentialService credentials)
    {
        try
        {
            RequireJson(httpContext);
            // A body that is the JSON literal null deserializes to null and is turned into an
            // ArgumentException, which the 400 filter below answers with the "Request body is
            // empty." message.
            var request = await httpContext.Request.ReadFromJsonAsync(
                BrokerCredentialApiJsonContext.Default.BrokerCredentialUpdateRequest,
                httpContext.RequestAborted)
                ?? throw new ArgumentException("Request body is empty.");

            // Every request field is passed through unchanged, including ExpectedRevision; a
            // BrokerCredentialConflictException from the service is answered below with 409 and
            // its CurrentRevision.
            var receipt = await credentials.UpdateAsync(
                brokerCode, store, request.ApiKey, request.ApiSecret,
                request.ExpectedRevision, httpContext.RequestAborted,
                request.Endpoint, request.IsDemo, request.TransportOrigins);

            return Results.Json(receipt, BrokerCredentialApiJsonContext.Default.BrokerCredentialWriteReceipt);
        }
        catch (BrokerCredentialConflictException ex)
        {
            // This catch comes first so a conflict is reported as 409 before the broader filters
            // below get a chance to match it.
            return Error(StatusCodes.Status409Conflict, "credential-revision-conflict", ex.Message, ex.CurrentRevision);
        }
        catch (Exception ex) when (ex is ArgumentException or System.Text.Json.JsonException or BadHttpRequestException)
        {
            // ArgumentException messages are shown to the caller, but JsonException and
            // BadHttpRequestException get the fixed "body is not valid JSON." text instead of
            // their own message.
            return Error(StatusCodes.Status400BadRequest, "credential-update-invalid",
                "Credential update rejected: " + (ex is ArgumentException ? ex.Message : "body is not valid JSON."));
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            return Error(StatusCodes.Status500InternalServerError, "credential-write-failed",
                "Saved encrypted credentials could not be written as a consistent complete update. Restore ownership or space, then retry with the revision reported by a fresh status read.");
        }
    }

    private static async Task<IResult> MigrateIfAbsentAsync(
        string brokerCode, string store, HttpContext httpContext, BrokerCredentialService credentials)
    {
        try
        {
            RequireJson(httpContext);
            var request = await httpContext.Request.ReadFromJsonAsync(
                BrokerCredentialApiJsonContext.Default.BrokerCredentialMigrateRequest,
                httpContext.RequestAborted) ?? throw new ArgumentException("Request body is empty.");

            // The source pair is chosen by request.Source: host configuration or the caller's
            // saved Settings values; any other source is rejected.
            BrokerCredentialPair pair;
            if (request.Source == BrokerCredentialSources.Configuration)
            {
                // A configuration-sourced request may carry only Source: any key, secret,
                // endpoint, transport list or IsDemo value is rejected, so the service later
                // receives null endpoint, demo and transport arguments in this branch.
                if (request.ApiKey != null || request.ApiSecret != null || request.Endpoint != null ||
                    request.TransportOrigins != null || request.IsDemo.HasValue)
                    throw new ArgumentException("Configuration-sourced credential migration must not carry credential, endpoint, demo or transport fields.");
                // A null from ConfigurationPair means there is nothing to seed from, which is
                // reported as a 400 through the ArgumentException filter.
                pair = credentials.ConfigurationPair(brokerCode, store)
                    ?? throw new ArgumentException("No configured source credential pair exists for this broker target.");
            }
            else if (request.Source == BrokerCredentialSources.SavedSettings)
            {
                // A missing key or secret becomes an empty string rather than null, so the pair is
                // always constructed from two non-null strings.
                pair = new BrokerCredentialPair(request.ApiKey ?? "", request.ApiSecret ?? "");
            }
            else
            {
                // Any Source value other than the two handled above ends here with a 400.
                throw new ArgumentException("Absent credential migration requires source 'savedSettings'.");
            }

            // The request's endpoint, demo flag and transport origins go to the service alongside
            // the chosen pair and its source label.
            var receipt = await credentials.MigrateIfAbsentAsync(
                brokerCode, store, pair, request.Source, httpContext.RequestAborted,
                request.Endpoint, request.IsDemo, request.TransportOrigins);
            return Results.Json(receipt, BrokerCredentialApiJsonContext.Default.BrokerCredentialWriteReceipt);
        }
        catch (BrokerCredentialConflictException ex)
        {
            return Error(StatusCodes.Status409Conflict, "credential-revision-conflict", ex.Message, ex.CurrentRevision);
        }
        catch (Exception ex) when (ex is ArgumentException or System.Text.Json.JsonException or BadHttpRequestException)
        {
            // Same split as the update handler: argument messages are echoed, while parse and
            // bad-request failures get a fixed text.
            return Error(StatusCodes.Status400BadRequest, "credential-migration-invalid",
                "Credential migration rejected: " + (ex is ArgumentException ? ex.Message : "body is not valid JSON."));
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            return Error(StatusCodes.Status500InternalServerError, "credential-migration-failed",
                "Credential migration could not commit or verify the encrypted one-time seed. Restore target ownership or space before retrying; no source material was written to settings.");
        }
    }

    private static async Task<IResult> MigrateSavedSettingsAsync(
        HttpContext httpContext, LiveSettingsStore liveSettings, IBrokerCredentialService credentials)
    {
        try
        {
            // The credential service is handed to the settings store, which performs the migration
            // itself; its result is returned unchanged as MigratedGenerations.
            var migratedGenerations = await liveSettings.MigrateSavedSettingsCredentialsAsync(
                credentials, httpContext.RequestAborted);
            return Results.Json(
                new BrokerCredentialsSavedSettingsMigrationResponse { MigratedGenerations = migratedGenerations },
                BrokerCredentialApiJsonContext.Default.BrokerCredentialsSavedSettingsMigrationResponse);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            return Error(StatusCodes.Status500InternalServerError, "credential-migration-failed",
                "Saved Settings credentials could not be migrated completely into the durable inactive credential stores. Restore ownership or space, then retry the idempotent migration.");
        }
    }

    private static async Task<IResult> DisableAsync(
        string brokerCode, string store, long expectedRevision,
        HttpContext httpContext, IBrokerCredentialService credentials)
    {
        try
        {
            // The revision from the query string is passed to the service together with the
            // request's abort token.
            var receipt = await credentials.DisableAsync(
                brokerCode, store, expectedRevision, httpContext.RequestAborted);
            return Results.Json(receipt, BrokerCredentialApiJsonContext.Default.BrokerCredentialWriteReceipt);
        }
        catch (BrokerCredentialConflictException ex)
        {
            // Conflicts are checked before ArgumentException and the IO filter, so a stale
            // revision gets 409 with the current revision attached.
            return Error(StatusCodes.Status409Conflict, "credential-revision-conflict", ex.Message, ex.CurrentRevision);
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException from the service for this target is answered with 400 and its
            // own message.
            return Error(StatusCodes.Status400BadRequest, "credential-target-invalid", ex.Message);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            return Error(StatusCodes.Status500InternalServerError, "credential-disable-failed",
                "Saved credentials exist but could not be archived/deleted without leaving them readable. Restore ownership or space, then retry DELETE with the revision reported by a fresh status read.");
        }
    }
}
