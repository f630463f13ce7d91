/*
 * Registers the notification contracts for reading and updating settings, reading status, sending
 * a test notification and uploading a file. The AspNetCore.Http import supplies IFormFile for the
 * upload body.
 */
using WELVORO.Api.Models;
using Microsoft.AspNetCore.Http;

namespace WELVORO.Api.Services.RestApiCatalogue;

public static partial class PlatformRestApiContracts
{
    private static IEnumerable<RestApiContractDefinition> NotificationContracts()
    {
        yield return Contract<NotificationSettingsDto>("/api/notifications/settings", null, null, null);
        yield return Contract<NotificationSettingsDto>("PUT", "/api/notifications/settings", typeof(NotificationSettingsDto), null, null, null);
        yield return Contract<NotificationStatusDto>("/api/notifications/status", null, null, null);
        yield return Contract<NotificationTestResponse>("POST", "/api/notifications/test", typeof(NotificationTestRequest), null, null, null);
        // Built directly because the body is an IFormFile sent as multipart/form-data. Its
        // responses are made by passing each listed code, including 200, through Response with no
        // body type.
        yield return new RestApiContractDefinition("PUT", "/api/notifications/files", true, false, new RestApiBodyContract(typeof(IFormFile), true, new[] { "multipart/form-data" }, false), null, new[] { 200, 400, 404, 409, 410, 413, 415 }.Select(statusCode => Response(statusCode)).ToArray(), "Upload a notification file.");
    }
}
