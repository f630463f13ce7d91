/*
 * Fixes the Broker Relay routes, Swagger tag and error codes as compile-time constants that the
 * relay endpoints can share.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Endpoints;

/// <summary>The customer-release REST contract of the local Broker Relay: its routes, tag and error codes.</summary>
public static class RelayCustomerReleaseApiContractV1
{
    public const string SwaggerTag = "Broker Relay";
    public const string RelayMonitorEndpointPath = "/api/relay/monitor";
    public const string RelaySettingsPathSuffix = "/settings";
    public const string LocalRelayHostPath = "/api/relay/local-host";
    /// <summary>
    /// Built from LocalRelayHostPath, so start is /api/relay/local-host/start and stop is
    /// /api/relay/local-host/stop; changing the base path moves both.
    /// </summary>
    public const string LocalRelayHostStartPath = LocalRelayHostPath + "/start";
    public const string LocalRelayHostStopPath = LocalRelayHostPath + "/stop";

    public static class ErrorCodes
    {
        /// <summary>
        /// Qualified with Models because a bare ErrorCodes here would resolve to this nested class
        /// itself.
        /// </summary>
        public const string RelayMonitorUnavailable = Models.ErrorCodes.RelayMonitorUnavailable;
        public const string LocalRelayConnectRejected = Models.ErrorCodes.LocalRelayConnectRejected;
        public const string LocalRelayHostStartFailed = Models.ErrorCodes.LocalRelayHostStartFailed;
        public const string RelaySettingsUpdateFailed = Models.ErrorCodes.RelaySettingsUpdateFailed;
    }
}
