/*
 * Registers two DataLibrary endpoints: a GET that reads a header for a resolved data path, and a
 * POST that validates a download-preview request before asking DataLibraryService for a preview.
 * Each handler runs its checks in order and returns on the first one that fails. It then maps
 * exceptions from the service call to HTTP statuses. The method returns the same app so
 * registrations can be chained.
 */
using System.IO;
using System.Linq;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Api.Services.DataOps;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace WELVORO.Api.Endpoints;

public static partial class DataOpsEndpoints
{
    public static WebApplication MapDataOpsEndpoints(this WebApplication app)
    {
        app.MapGet("/api/data/header", (string path, double? gapMinutes, DataLibraryService service) =>
        {
            // The negated comparison rejects zero, negatives and NaN, since NaN > 0 is false; a
            // missing gapMinutes skips the check and reaches ReadHeader as null.
            if (gapMinutes.HasValue && !(gapMinutes.Value > 0))
            {
                return Error(400, "invalid_gap", "gapMinutes must be greater than zero.");
            }

            var fullPath = service.TryResolveDataPath(path, out var pathError);
            if (fullPath == null)
            {
                return Error(400, "invalid_path", pathError ?? "The requested path is not valid.");
            }
            // A path that names either an existing file or an existing directory passes on to
            // ReadHeader; only when neither exists does the handler return 404.
            if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
            {
                return Error(404, "directory_not_found", "Directory does not exist: " + path + ".");
            }

            try
            {
                var header = service.ReadHeader(fullPath, gapMinutes);
                return Microsoft.AspNetCore.Http.Results.Ok(header);
            }
            catch (System.IO.InvalidDataException ex)
            {
                return Error(422, "unsupported_format", "The file is not a readable RenleTec bar file: " + ex.Message);
            }
            catch (System.IO.IOException ex)
            {
                // Any IOException from ReadHeader is reported as 409 with the exception message
                // appended.
                return Error(409, "locked", "The file is currently in use or locked: " + ex.Message);
            }
        }).WithTags("DataLibrary").WithName("DataOps.GetHeader");

        app.MapPost("/api/data/download-preview", (DataDownloadPreviewRequest request, DataLibraryService service) =>
        {
            if (request == null)
            {
                return Error(400, "preview_failed", "Request body is required.");
            }
            if (!DataLibraryService.IsKnownProvider(request.Provider))
            {
                return Error(400, "preview_failed", "preview_failed: Unknown provider.");
            }
            // All(string.IsNullOrWhiteSpace) is true for an empty list, so an empty list and a
            // list of only blank entries are both rejected, while blank entries mixed with real
            // ones pass.
            if (request.Symbols == null || request.Symbols.All(string.IsNullOrWhiteSpace))
            {
                return Error(400, "preview_failed", "preview_failed: 'symbols' is required and must contain at least one non-empty item.");
            }
            // The 5000 limit counts every entry, blank ones included.
            if (request.Symbols.Count > 5000)
            {
                return Error(400, "preview_failed", "preview_failed: Maximum 5000 symbols per request. Request more in batches.");
            }
            if (!DataLibraryService.TryNormalizeResolution(request.Resolution, out var normalizedResolution))
            {
                return Error(400, "preview_failed", "preview_failed: Invalid resolution.");
            }
            // A default value of either date counts as missing; equal from and to dates pass.
            if (request.FromDate == default || request.ToDate == default || request.ToDate < request.FromDate)
            {
                return Error(400, "preview_failed", "fromDate and toDate are required, and toDate must be greater than or equal to fromDate.");
            }
            // TotalDays keeps fractions, so a span of 18300.5 days is rejected while exactly 18300
            // days passes.
            if ((request.ToDate - request.FromDate).TotalDays > 18300d)
            {
                return Error(400, "preview_failed", "preview_failed: Total request span cannot exceed 50 years (18300 days). Split into smaller date ranges.");
            }

            try
            {
                var preview = service.Preview(request, normalizedResolution);
                return Microsoft.AspNetCore.Http.Results.Ok(preview);
            }
            catch (InvalidDataException)
            {
                // An InvalidDataException from Preview becomes 422 insufficient_data, and an
                // ArgumentException's own message is returned as 400.
                return Error(422, "insufficient_data", "insufficient_data: The selected date range did not return any local data.");
            }
            catch (ArgumentException ex)
            {
                return Error(400, "preview_failed", ex.Message);
            }
        }).WithTags("DataLibrary").WithName("DataOps.DownloadPreview");

        return app;
    }
}
