/*
 * Sends a serialized payload as a BodyContext request and turns the reply into an OrderSnapshot.
 * Timeout or server-error statuses, other failed statuses and unreadable bodies each end in an
 * exception. Only the timeout path and the success path call EnsureAccountRunning with the
 * request's start ticks.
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
    private async Task<OrderSnapshot> DispatchPayloadAsync(IReadOnlyDictionary<string, object?> payload, CancellationToken cancellationToken, ProtectionMode? mode = null, Action? beforeSend = null)
    {
        var request = new BodyContext();
        request.Body = SerializePayload(payload);
        // Returns the start ticks together with the still-running response task; the optional mode
        // and beforeSend values are passed straight through.
        var (startTicks, pending) = BeginRequestWithGeneration(request.BuildRequest, Resources.Messages.Lh(), Resources.Messages.LI(), cancellationToken, mode, beforeSend);
        var response = await pending.ConfigureAwait(false);

        if (IsTimeoutOrServerError(response.StatusCode))
        {
            EnsureAccountRunning(startTicks, Resources.Messages.LI());
            string message = $"{Resources.Messages.Li()}{(int)response.StatusCode}{Resources.Messages.LJ()}" + Resources.Messages.Lj();
            LogFailure(Resources.Messages.Lh(), message, null);
            throw new AlpacaApiException(message, response.StatusCode, true);
        }

        if (!response.IsSuccess)
        {
            var exception = BuildApiException(response.Payload, response.StatusCode);
            // Refusal is tested before not-sent, so a status that matches both is marked only as
            // rejected. The error is raised before the exception is thrown.
            if (LiveBrokerExceptionData.IsRefusalStatus((int)response.StatusCode))
                LiveBrokerExceptionData.MarkSubmissionRejected(exception);
            else if (LiveBrokerExceptionData.IsNotSentStatus((int)response.StatusCode))
                LiveBrokerExceptionData.MarkSubmissionNotSent(exception);
            RaiseOrderError(Resources.Messages.LK(), exception.Message);
            throw exception;
        }

        OrderSnapshot order;
        try
        {
            // A blank body is replaced with a fixed resource string so Parse never gets empty
            // input. A null ParseOrder result throws inside the try, so the catch below logs it
            // and wraps it again.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(response.Payload) ? Resources.Messages.Cb() : response.Payload);
            order = ParseOrder(document.RootElement, null, null, true)
                ?? throw new AlpacaApiException(Resources.Messages.kk(), default(HttpStatusCode?), null);
        }
        catch (Exception exception)
        {
            LogFailure(Resources.Messages.Lh(), Resources.Messages.Lk(), exception);
            throw new AlpacaApiException(Resources.Messages.Lk(), exception, true);
        }

        EnsureAccountRunning(startTicks, Resources.Messages.LI());
        return order;
    }
}
