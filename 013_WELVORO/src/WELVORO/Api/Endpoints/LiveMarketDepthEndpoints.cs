/*
 * Turns a request to enable market depth on a live session into an HTTP result. EnableAsync
 * rejects a null body, passes the token and request to LiveTradingService, and maps a null reply
 * to 404. Thrown exceptions go through MapEnableFailure in a catch filter, so only the types it
 * maps become responses and any other exception keeps propagating.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Endpoints;

public static class LiveMarketDepthEndpoints
{
    /// <summary>
    /// The handlers below write these same strings as literal error codes.
    /// </summary>
    public const string InvalidRequestErrorCode = "market_depth_invalid_request";
    public const string PermissionDeniedErrorCode = "market_depth_permission_denied";
    public const string SessionNotFoundErrorCode = "session_not_found";

    public static async System.Threading.Tasks.Task<IResult> EnableAsync(string sessionToken,
        LiveMarketDepthRequest? request, LiveTradingService service, System.Threading.CancellationToken ct)
    {
        Microsoft.AspNetCore.Http.IResult result;
        // A null body gets 400 before the service is called.
        if (request == null)
        {
            result = Results.BadRequest(new ErrorResponse
            {
                Error = "The market-depth request body is required.",
                ErrorCode = "market_depth_invalid_request"
            });
            return result;
        }
        try
        {
            LiveMarketDepthResponse liveMarketDepthResponse = await service.SetSessionMarketDepthAsync(sessionToken, request, ct);
            // A null reply is treated as an unknown session: 404 with the token echoed in the
            // message.
            result = ((liveMarketDepthResponse != null) ? Results.Ok(liveMarketDepthResponse) : Results.NotFound(new ErrorResponse
            {
                Error = "Active live session '" + sessionToken + "' was not found.",
                ErrorCode = "session_not_found"
            }));
        }
        catch (Exception exception) when (MapEnableFailure(exception) is { } mapped)
        {
            // When MapEnableFailure returns null, the filter is false, the catch is skipped and
            // the exception continues up the stack unchanged.
            result = mapped;
        }
        return result;
    }

    /// <summary>
    /// Returns the result for a known failure, or null otherwise, testing the specific types first;
    /// for example, a permission-denied exception yields 403, while a plain TimeoutException gets
    /// the shared 400.
    /// </summary>
    internal static IResult? MapEnableFailure(Exception exception)
    {
        LiveMarketDepthNotSupportedException depthNotSupported = exception as LiveMarketDepthNotSupportedException;
        IResult? result;
        if (depthNotSupported == null)
        {
            LiveMarketByOrderNotSupportedException byOrderNotSupported = exception as LiveMarketByOrderNotSupportedException;
            if (byOrderNotSupported == null)
            {
                ArgumentOutOfRangeException outOfRange = exception as ArgumentOutOfRangeException;
                if (outOfRange == null)
                {
                    LiveBrokerMarketDataPermissionDeniedException permissionDenied = exception as LiveBrokerMarketDataPermissionDeniedException;
                    if (permissionDenied == null)
                    {
                        // This branch is reached only after the four specific types fail to match,
                        // so each of them keeps its own code even if it derives from one of these
                        // three.
                        if (exception is InvalidOperationException || exception is NotSupportedException || exception is TimeoutException)
                        {
                            result = Results.BadRequest(new ErrorResponse
                            {
                                Error = exception.Message,
                                ErrorCode = "not_supported_live_advanced_control"
                            });
                        }
                        else
                        {
                            result = null;
                        }
                    }
                    else
                    {
                        // Results.Json pairs the ErrorResponse body with status 403, using default
                        // serializer options and content type.
                        result = Results.Json(new ErrorResponse
                        {
                            Error = permissionDenied.Message,
                            ErrorCode = "market_depth_permission_denied"
                        }, (System.Text.Json.JsonSerializerOptions?)null, null, 403);
                    }
                }
                else
                {
                    // Out-of-range values share the invalid-request code used for a missing body.
                    result = Results.BadRequest(new ErrorResponse
                    {
                        Error = outOfRange.Message,
                        ErrorCode = "market_depth_invalid_request"
                    });
                }
            }
            else
            {
                result = Results.BadRequest(new ErrorResponse
                {
                    Error = byOrderNotSupported.Message,
                    ErrorCode = "market_depth_not_supported"
                });
            }
        }
        else
        {
            result = Results.BadRequest(new ErrorResponse
            {
                Error = depthNotSupported.Message,
                ErrorCode = "market_depth_unavailable"
            });
        }
        return result;
    }
}
