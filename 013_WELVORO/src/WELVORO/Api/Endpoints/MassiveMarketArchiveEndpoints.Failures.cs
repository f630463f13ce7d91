/*
 * Sorts argument, invalid-operation and I/O exceptions as expected failures, and turns a failure
 * into a 400 whose error is the exception message.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Endpoints;

public static partial class MassiveMarketArchiveEndpoints
{
    private static bool IsExpectedFailure(Exception exception) =>
        exception is ArgumentException or InvalidOperationException or IOException;

    private static IResult Failure(Exception exception) =>
        Results.BadRequest(new ErrorResponse { Error = exception.Message });
}
