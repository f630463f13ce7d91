using System.Text.Json;

namespace WELVORO.Api.Endpoints;

public static partial class ManualForwardEndpoints
{
    /// <summary>The failures a bad request causes: bad arguments, a refused state change, unreadable JSON.</summary>
    private static bool IsRequestError(Exception ex) =>
        ex is ArgumentException or InvalidOperationException or JsonException;
}
