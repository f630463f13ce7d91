/*
 * Fetches one walk-forward run result by id from WalkForwardService. It returns 200 with the
 * result, or 404 naming the id when the service returns null.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using Microsoft.AspNetCore.Http.HttpResults;

namespace WELVORO.Api.Endpoints;

public static partial class WalkForwardEndpoints
{
    private static async Task<Microsoft.AspNetCore.Http.IResult> GetResultCoreAsync(
        string id,
        WalkForwardService wfService)
    {
        var result = await wfService.GetResultAsync(id);
        return result is not null
            ? Results.Ok(result)
            : Results.NotFound(new ErrorResponse { Error = "Walk-forward run " + id + " not found." });
    }
}
