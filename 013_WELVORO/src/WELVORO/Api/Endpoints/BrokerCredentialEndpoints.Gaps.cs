using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using Microsoft.AspNetCore.Http;

namespace WELVORO.Api.Endpoints;

public static partial class BrokerCredentialEndpoints
{
    /// <summary>A uniform JSON error answer; a revision conflict also reports the stored revision.</summary>
    private static IResult Error(int statusCode, string errorCode, string message, long? currentRevision = null)
        => Results.Json(
            new BrokerCredentialErrorResponse { Error = message, ErrorCode = errorCode, CurrentRevision = currentRevision },
            BrokerCredentialApiJsonContext.Default.BrokerCredentialErrorResponse,
            statusCode: statusCode);
}
