/*
 * Sends a serialized payload to a given path as a PatchOrderRequest and turns the reply into an
 * OrderSnapshot. It takes the same steps as DispatchPayloadAsync, but with no beforeSend callback
 * and with its own messages.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient
{
    private async Task<OrderSnapshot> SendPayloadAsync(string path, IReadOnlyDictionary<string, object?> payload, CancellationToken cancellationToken, ProtectionMode? mode = null)
    {
        var request = new PatchOrderRequest();
        request.Path = path;
        request.Body = SerializePayload(payload);
        // The tuple holds the start ticks that both EnsureAccountRunning calls use, plus the
        // pending response.
        var (startTicks, pending) = BeginRequestWithGeneration(request.BuildRequest, Resources.Messages.LF(), Resources.Messages.Lf(), cancellationToken, mode, null);
        var response = await pending.ConfigureAwait(false);

        if (IsTimeoutOrServerError(response.StatusCode))
        {
            EnsureAccountRunning(startTicks, Resources.Messages.Lf());
            // The status is cast to int, so a 503 shows up as the digits 503 between the two
            // resource strings.
            string message = $"{Resources.Messages.LG()}{(int)response.StatusCode}{Resources.Messages.js()}";
            LogFailure(Resources.Messages.LF(), message, null);
            throw new AlpacaApiException(message, response.StatusCode, true);
        }

        if (!response.IsSuccess)
        {
            var exception = BuildApiException(response.Payload, response.StatusCode);
            // A failed status marks the exception as rejected or as not sent, with rejected taking
            // precedence, or leaves it unmarked.
            if (LiveBrokerExceptionData.IsRefusalStatus((int)response.StatusCode))
                LiveBrokerExceptionData.MarkSubmissionRejected(exception);
            else if (LiveBrokerExceptionData.IsNotSentStatus((int)response.StatusCode))
                LiveBrokerExceptionData.MarkSubmissionNotSent(exception);
            RaiseOrderError(Resources.Messages.Lg(), exception.Message);
            throw exception;
        }

        OrderSnapshot order;
        try
        {
            // Any failure in this block, including the null-order exception, is logged and wrapped
            // again with the LH message.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(response.Payload) ? Resources.Messages.Cb() : response.Payload);
            order = ParseOrder(document.RootElement, null, null, true)
                ?? throw new AlpacaApiException(Resources.Messages.kk(), default(HttpStatusCode?), null);
        }
        catch (Exception exception)
        {
            LogFailure(Resources.Messages.LF(), Resources.Messages.LH(), exception);
            throw new AlpacaApiException(Resources.Messages.LH(), exception, true);
        }

        // Runs only after an order has been parsed, so rejected statuses and unreadable bodies
        // never reach this account check.
        EnsureAccountRunning(startTicks, Resources.Messages.Lf());
        return order;
    }
}
