/*
 * Turns a validation message into a 400 error answer for workspace charts.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Endpoints;

public static partial class WorkspaceChartsEndpoints
{
    private static IResult Invalid(string message) => Results.BadRequest(new ErrorResponse { Error = message });
}
