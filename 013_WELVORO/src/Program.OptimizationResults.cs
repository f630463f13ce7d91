/*
 * Serves a stored optimization run over HTTP in three ways: its summary, one page of its
 * candidates, and the completed store as a file download. Each handler first asks the job history
 * catalog whether the run's artifacts may be read; if not, it returns the result that
 * Program.ToArtifactAccessResult builds from the error. The summary and page handlers then ask the
 * optimization service whether the run still has a job. While that job exists, a missing artifact
 * is reported as 409 Conflict; once it is gone, it is reported as 404 Not Found. Serializer
 * exceptions become 400, 404 or 409 responses.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Microsoft.AspNetCore.Http;

public partial class Program
{
	private sealed partial class ChartBarsEndpoint
	{
		internal async Task<IResult> GetOptimizationResultAsync(
			JobHistoryCatalogService jobHistoryCatalog,
			string runId,
			OptimizationResultSerializer serializer,
			OptimizationService optimizationService)
		{
			var access = await jobHistoryCatalog.CheckOptimizationArtifactAccessAsync(runId);
			if (!access.Allowed)
			{
				return Program.ToArtifactAccessResult(access.Error);
			}

			// A live job may not have written its summary yet, so a missing summary is a conflict
			// here rather than not found.
			if (optimizationService.GetJob(runId) != null)
			{
				var activeSummary = await serializer.LoadOptimizationRunSummaryAsync(runId);
				if (activeSummary == null)
				{
					return Results.Conflict(new ErrorResponse { Error = Localization.Messages.Egd() + runId + Localization.Messages.eEl() });
				}

				return Results.Ok(activeSummary);
			}

			var storedSummary = await serializer.LoadOptimizationRunSummaryAsync(runId);
			if (storedSummary == null)
			{
				return Results.NotFound(new ErrorResponse { Error = Localization.Messages.Egd() + runId + Localization.Messages.DuM() });
			}

			return Results.Ok(storedSummary);
		}

		internal async Task<IResult> GetOptimizationCandidatesPageAsync(
			int? page,
			int? pageSize,
			JobHistoryCatalogService jobHistoryCatalog,
			string runId,
			OptimizationResultSerializer serializer,
			OptimizationService optimizationService)
		{
			// A missing page falls back to 0 and a missing page size to 100. Range checks are left
			// to the serializer, and its ArgumentOutOfRangeException becomes the 400 below.
			int currentPage = page.GetValueOrDefault();
			int currentPageSize = pageSize.GetValueOrDefault(100);
			try
			{
				var access = await jobHistoryCatalog.CheckOptimizationArtifactAccessAsync(runId);
				if (!access.Allowed)
				{
					return Program.ToArtifactAccessResult(access.Error);
				}

				if (optimizationService.GetJob(runId) == null)
				{
					var storedPage = await serializer.LoadOptimizationCandidatePageAsync(runId, currentPage, currentPageSize);
					if (storedPage == null)
					{
						return Results.NotFound(new ErrorResponse { Error = Localization.Messages.Egd() + runId + Localization.Messages.DuM() });
					}

					return Results.Ok(storedPage);
				}

				var activePage = await serializer.LoadOptimizationCandidatePageAsync(runId, currentPage, currentPageSize);
				if (activePage == null)
				{
					return Results.Conflict(new ErrorResponse { Error = Localization.Messages.Egd() + runId + Localization.Messages.eEM() });
				}

				return Results.Ok(activePage);
			}
			catch (ArgumentOutOfRangeException ex)
			{
				return Results.BadRequest(new ErrorResponse { Error = ex.Message });
			}
			catch (InvalidDataException ex)
			{
				return Results.Conflict(new ErrorResponse { Error = ex.Message });
			}
		}

		internal async Task<IResult> DownloadOptimizationResultFileAsync(
			JobHistoryCatalogService jobHistoryCatalog,
			string runId,
			OptimizationResultSerializer serializer,
			CancellationToken requestCancellation)
		{
			try
			{
				var access = await jobHistoryCatalog.CheckOptimizationArtifactAccessAsync(runId);
				if (!access.Allowed)
				{
					return Program.ToArtifactAccessResult(access.Error);
				}

				// The stream is not disposed here because Results.File takes it and writes it to
				// the response. The request's cancellation token is passed to the open.
				var stream = await serializer.OpenCompletedStoreTransferAsync(runId, requestCancellation);
				return Results.File(stream, Localization.Messages.ELq(), runId + Localization.Messages.eEm());
			}
			catch (FileNotFoundException ex)
			{
				return Results.NotFound(new ErrorResponse { Error = ex.Message });
			}
			catch (InvalidDataException ex)
			{
				return Results.Conflict(new ErrorResponse { Error = ex.Message });
			}
		}
	}
}
