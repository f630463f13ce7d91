/*
 * Places one broker order. The request is validated and the contract's open orders and position
 * are prepared, then an ownership record and an in-flight link are stored under a client order id,
 * and the payload is posted to the account's order path. A failure before the post is marked not
 * sent. After it, the failure is classed as not sent, rejected or indeterminate, depending on the
 * Signaled flag and the HTTP status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient
{
    private async Task<long> PlaceOrderAsync(
        PositionSnapshot symbol,
        ProtoOATradeSide side,
        long volume,
        string orderType,
        decimal? price,
        decimal? stopPrice,
        string label,
        string comment,
        CancellationToken cancellationToken,
        string timeInForce,
        bool reduceOnly,
        bool immediate,
        Action onSubmitting,
        string requestedClientOrderId)
    {
        // The context carries the callback, order key, ownership record and Signaled flag between
        // the send and the catch block below.
        var context = new ClientContext();
        context.Client = this;
        context.Callback = onSubmitting;

        string resolvedTimeInForce;
        try
        {
            EnsureSupported(symbol);
            ValidateAssetClass(symbol);
            ValidateOrderType(symbol, orderType);
            ValidateOrderType(volume, symbol, orderType);
            resolvedTimeInForce = ResolveOrderTimeInForce(symbol, orderType, timeInForce);
            // These steps run before any id or record exists. An error here leaves nothing stored
            // and is marked not sent; a cancellation propagates unmarked.
            await FlushOrdersAsync(cancellationToken, symbol.Conid);
            await ReducePositionAsync(symbol, side, volume, cancellationToken);
        }
        catch (Exception exception) when (!(exception is OperationCanceledException))
        {
            LiveBrokerExceptionData.MarkSubmissionNotSent(exception);
            throw;
        }

        // A blank requestedClientOrderId falls back to an id built from the label. The same key is
        // used for the ownership record, the positionsByKey cache, the in-flight link and the
        // payload's cOID.
        context.OrderKey = !string.IsNullOrWhiteSpace(requestedClientOrderId)
            ? requestedClientOrderId
            : CreateClientOrderId(label);
        context.Order = new Trading.OrderOwnership(
            1,
            ownershipStore.Scope,
            context.OrderKey,
            symbol.Conid,
            volume,
            (int)side,
            (int)ParseOrderType(orderType),
            label,
            comment,
            resolvedTimeInForce,
            true,
            null,
            symbol.VolumeDigits,
            reduceOnly,
            null,
            null,
            immediate);

        var payload = new Dictionary<string, object>
        {
            ["conid"] = symbol.Conid,
            ["orderType"] = orderType,
            ["side"] = TradeSideToCode(side),
            ["quantity"] = FromProviderPrice(volume, symbol),
            ["tif"] = resolvedTimeInForce,
            ["cOID"] = context.OrderKey
        };
        if (immediate)
        {
            payload[Resources.Messages.Mn()] = true;
        }

        PopulateContractPayload(symbol, payload);
        // When orderType matches the Cu() value, only price is sent, under Dl(). For other types,
        // stopPrice takes Dl() and price takes Dn(). A null value leaves its key out.
        if (string.Equals(orderType, Resources.Messages.Cu(), StringComparison.OrdinalIgnoreCase))
        {
            if (price.HasValue)
            {
                payload[Resources.Messages.Dl()] = price.Value;
            }
        }
        else
        {
            if (stopPrice.HasValue)
            {
                payload[Resources.Messages.Dl()] = stopPrice.Value;
            }
            if (price.HasValue)
            {
                payload[Resources.Messages.Dn()] = price.Value;
            }
        }

        // The record is saved, cached and registered as in flight before the post. reduceOnly
        // chooses which of the two markers the link gets.
        await ownershipStore.SaveAsync(context.Order, cancellationToken);
        positionsByKey[context.OrderKey] = context.Order;
        orderLinkStore.UpsertInFlight(
            context.OrderKey,
            symbol.Conid,
            reduceOnly ? Resources.Messages.ET() : Resources.Messages.hm(),
            null);

        // Signaled starts false and is read in the catch. If it is still false when the send
        // fails, the order is handled as never submitted.
        context.Signaled = false;
        bool apiRejected = false;

        try
        {
            string path = string.Concat(
                Resources.Messages.MO(),
                Uri.EscapeDataString(configuration.AccountCode),
                Resources.Messages.Od());
            var request = new Dictionary<string, object>
            {
                ["orders"] = new object[] { payload }
            };

            using (JsonDocument document = await SendRequestAsync(path, request, cancellationToken, context.Signal))
            {
                ApiResponse response;
                try
                {
                    response = await ParseExecutionAsync(document.RootElement, cancellationToken);
                }
                catch (InteractiveBrokersApiException)
                {
                    // An API exception raised while parsing is remembered, so the catch treats it
                    // as a rejection even without a client-error status.
                    apiRejected = true;
                    throw;
                }

                // A missing order id is an error. An id of zero or below is returned without
                // amending the record.
                if (!response.OrderId.HasValue)
                {
                    throw new InvalidDataException(Resources.Messages.oV());
                }

                if (response.OrderId.Value > 0)
                {
                    await AmendVolumeAsync(context.Order, response.OrderId.Value);
                }

                return response.OrderId.Value;
            }
        }
        catch (Exception exception)
        {
            if (!context.Signaled)
            {
                await context.SubmitPendingOrderAsync();
                LiveBrokerExceptionData.MarkSubmissionNotSent(exception);
                throw;
            }

            // An exception that is already indeterminate passes on without being marked or wrapped
            // again.
            if (exception is LiveBrokerMutationIndeterminateException)
            {
                throw;
            }

            // Only 4xx codes other than 408 count. A 404 yields 404, while a 408 or 503 yields
            // null and, unless rejected, reaches the indeterminate wrap below.
            int? statusCode = exception is InteractiveBrokersApiException apiException &&
                apiException.StatusCode is HttpStatusCode code &&
                (int)code >= 400 && (int)code < 500 &&
                code != HttpStatusCode.RequestTimeout
                    ? (int)code
                    : null;
            bool rejected = apiRejected || LiveBrokerExceptionData.IsSubmissionRejected(exception);

            if (rejected || statusCode.HasValue)
            {
                await context.SubmitPendingOrderAsync();
                // A rejection or refusal status is marked rejected and a not-sent status is marked
                // not sent. Any other 4xx is rethrown unmarked.
                if (rejected || LiveBrokerExceptionData.IsRefusalStatus(statusCode.Value))
                {
                    LiveBrokerExceptionData.MarkSubmissionRejected(exception);
                }
                else if (LiveBrokerExceptionData.IsNotSentStatus(statusCode.Value))
                {
                    LiveBrokerExceptionData.MarkSubmissionNotSent(exception);
                }

                throw;
            }

            // Anything left, such as a 5xx after signaling, becomes an indeterminate exception
            // whose message holds the client order id and the original message.
            throw new LiveBrokerMutationIndeterminateException(string.Concat(
                Resources.Messages.mN(),
                context.OrderKey,
                Resources.Messages.ov(),
                exception.Message,
                Resources.Messages.oW(),
                Resources.Messages.ow()));
        }
    }
}
