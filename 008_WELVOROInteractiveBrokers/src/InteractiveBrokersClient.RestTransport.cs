/*
 * Sends REST requests through SendRawRequestAsync and parses the response body into a
 * JsonDocument. A 401 gets one retry after token validation, and any failure left after that
 * throws InteractiveBrokersApiException.
 */
using System.Net;
using System.Text.Json;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient
{
    /// <summary>
    /// Default settings: auth retry on, gatewayAuthenticated off, no pre-send callback.
    /// </summary>
    private async Task<JsonDocument> SendDocumentRequestAsync(
        HttpMethod method,
        string requestUri,
        object? payload,
        CancellationToken cancellationToken)
        => await SendOptionsRequestAsync(
                method,
                requestUri,
                payload,
                cancellationToken,
                retryAuthentication: true,
                gatewayAuthenticated: false,
                beforeSend: null);

    private async Task<JsonDocument> SendOptionsRequestAsync(
        HttpMethod method,
        string requestUri,
        object? payload,
        CancellationToken cancellationToken,
        bool retryAuthentication,
        bool gatewayAuthenticated,
        Func<CancellationToken, Task>? beforeSend)
    {
        (HttpStatusCode StatusCode, bool IsSuccessStatusCode, string Payload) result =
            await SendRawRequestAsync(method, requestUri, payload, cancellationToken, gatewayAuthenticated, beforeSend);

        // ValidateTokenAsync runs only when all earlier checks hold, and never for the brokerage
        // authentication endpoint itself.
        if (!result.IsSuccessStatusCode
            && result.StatusCode == HttpStatusCode.Unauthorized
            && retryAuthentication
            && !string.Equals(requestUri, InteractiveBrokersEndpoints.BrokerageAuthentication, StringComparison.OrdinalIgnoreCase)
            && await ValidateTokenAsync(requestUri, cancellationToken))
        {
            // Resends with the same arguments, so beforeSend runs again; there is no second retry.
            result = await SendRawRequestAsync(method, requestUri, payload, cancellationToken, gatewayAuthenticated, beforeSend);
        }

        // The exception carries the final status code, e.g. 401 again after the retry.
        if (!result.IsSuccessStatusCode)
            throw new InteractiveBrokersApiException(
                "IBKR_HTTP " + requestUri + " failed: status=" + (int)result.StatusCode + ".",
                result.StatusCode,
                null);

        // An empty or whitespace body becomes a JSON null document instead of a parse error.
        if (string.IsNullOrWhiteSpace(result.Payload))
            return JsonDocument.Parse("null");

        return JsonDocument.Parse(result.Payload);
    }
}
