using WELVORO.Api.Models;
using WELVORO.Api.Services;

namespace WELVORO.Api.Endpoints;

public static partial class ManualForwardV2Endpoints
{
    /// <summary>
    /// The answer a known failure gets: a refused request is a 400 with its error code, a bad
    /// argument a 400; any other failure is not mapped (null).
    /// </summary>
    internal static IResult? MapFailure(Exception exception) => exception switch
    {
        ManualForwardRequestException refused => Results.BadRequest(new ErrorResponse { Error = refused.Message, ErrorCode = refused.ErrorCode }),
        ArgumentException invalid => Results.BadRequest(new ErrorResponse { Error = invalid.Message, ErrorCode = ManualForwardErrorCode.InvalidArgument }),
        _ => null
    };

    private static IResult NotFound(string sandboxId) =>
        Results.NotFound(new ErrorResponse { Error = "No manual-forward session with id '" + sandboxId + "'.", ErrorCode = ManualForwardErrorCode.SessionNotFound });
}
