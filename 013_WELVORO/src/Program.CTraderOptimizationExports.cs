/*
 * Serves stored cTrader optimization results and their exports as HTTP results.
 * GetOptimizationResult asks the optimization service first and falls back to the result
 * serializer. The three artifact endpoints share one flow. Each first checks access through the
 * job history catalog and only then asks the export service for data. A KeyNotFoundException
 * becomes a 404, and any other exception becomes a problem response carrying the exception
 * message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Microsoft.AspNetCore.Http;

public partial class Program
{
    private sealed partial class ChartBarsEndpoint
    {
        /// <summary>
        /// If both sources have the id, the service's result wins, because the stored copy is
        /// loaded only when the service returns null.
        /// </summary>
        internal async Task<IResult> GetOptimizationResult(PortfolioCTraderOptimizationService service, string id, PortfolioCTraderOptimizationResultSerializer serializer)
        {
            var result = await service.GetResultAsync(id);
            if (result != null)
            {
                return Results.Ok(result);
            }

            var stored = await serializer.LoadResultAsync(id);
            if (stored != null)
            {
                return Results.Ok(stored);
            }

            // Reached only when neither source finds the id; the id is placed between two
            // localized message pieces.
            return Results.NotFound(new ErrorResponse { Error = Localization.Messages.aYU() + id + Localization.Messages.DUP() });
        }

        internal async Task<IResult> DownloadOptimizationCsv(JobHistoryCatalogService catalogService, string artifactName, OptimizationExportService exportService)
        {
            try
            {
                // The access check runs before any export work, so a denied artifact never reaches
                // the export service.
                var access = await catalogService.CheckOptimizationArtifactAccessAsync(artifactName);
                if (!access.Allowed)
                {
                    // The denial status and body are decided by Program.ToArtifactAccessResult
                    // from the returned error.
                    return Program.ToArtifactAccessResult(access.Error);
                }

                var csv = await exportService.ExportToCsvAsync(artifactName);
                // The download name wraps artifactName in message pieces; the suffix differs from
                // the one the sensitivity CSV uses.
                return Results.File(csv, Localization.Messages.DtL(), Localization.Messages.eeK() + artifactName + Localization.Messages.eek());
            }
            catch (KeyNotFoundException)
            {
                // This catch must come before the general one, or C# rejects it as unreachable; it
                // covers a missing artifact raised by either awaited call.
                return Results.NotFound(new ErrorResponse { Error = Localization.Messages.Egd() + artifactName + Localization.Messages.EgE() });
            }
            catch (Exception ex)
            {
                // Results.Problem defaults to status 500.
                return Results.Problem(Localization.Messages.eeL() + ex.Message);
            }
        }

        internal async Task<IResult> GetParameterSensitivity(JobHistoryCatalogService catalogService, string artifactName, OptimizationExportService exportService)
        {
            try
            {
                var access = await catalogService.CheckOptimizationArtifactAccessAsync(artifactName);
                if (!access.Allowed)
                {
                    return Program.ToArtifactAccessResult(access.Error);
                }

                var points = await exportService.GetParameterSensitivityAsync(artifactName);
                // The points go back as the response body unchanged, so an empty set yields 200,
                // not 404.
                return Results.Ok(points);
            }
            catch (KeyNotFoundException)
            {
                return Results.NotFound(new ErrorResponse { Error = Localization.Messages.Egd() + artifactName + Localization.Messages.EgE() });
            }
            catch (Exception ex)
            {
                return Results.Problem(Localization.Messages.eel() + ex.Message);
            }
        }

        internal async Task<IResult> DownloadSensitivityCsv(JobHistoryCatalogService catalogService, string artifactName, OptimizationExportService exportService)
        {
            try
            {
                var access = await catalogService.CheckOptimizationArtifactAccessAsync(artifactName);
                if (!access.Allowed)
                {
                    return Program.ToArtifactAccessResult(access.Error);
                }

                // Follows the same path as the optimization CSV but calls the sensitivity export
                // and uses its own file-name suffix.
                var csv = await exportService.ExportSensitivityToCsvAsync(artifactName);
                return Results.File(csv, Localization.Messages.DtL(), Localization.Messages.eeK() + artifactName + Localization.Messages.eeH());
            }
            catch (KeyNotFoundException)
            {
                return Results.NotFound(new ErrorResponse { Error = Localization.Messages.Egd() + artifactName + Localization.Messages.EgE() });
            }
            catch (Exception ex)
            {
                // Each endpoint prefixes its problem message differently, which tells apart which
                // export failed.
                return Results.Problem(Localization.Messages.eeM() + ex.Message);
            }
        }
    }
}
