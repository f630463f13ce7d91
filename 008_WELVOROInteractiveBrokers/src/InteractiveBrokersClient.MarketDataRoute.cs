/*
 * Resolves the market-data route for a symbol and parses order-submission replies. A symbol name
 * is turned into a numeric id, then the market-data connection is opened and the contract's route
 * is used, or one is built from the contract. The execution parser walks nested JSON arrays and
 * objects. It returns the first order id or reply id it finds, or throws a rejection when it finds
 * an error or an unexpected status.
 */
using WELVORO.Core.LiveBroker;
using System.Text.Json;
using Messages = global::Resources.Messages;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Throws InteractiveBrokersApiException when the symbol id lookup yields null, so the id
    /// overload below is only reached with a resolved id.
    /// </summary>
    public async Task<InteractiveBrokersMarketDataRoute> ResolveMarketDataRouteAsync(string symbol, CancellationToken cancellationToken)
    {
        long? symbolId = (await this.GetSymbolIdAsync(symbol, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)) ?? throw new InteractiveBrokersApiException(Messages.oh() + symbol + Messages.cm());
        // GetValueOrDefault cannot fall back to zero here because a null id has already thrown.
        return await this.ResolveMarketDataRouteAsync(symbolId.GetValueOrDefault(), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// The connection must be opened before the contract is fetched. A route stored on the contract
    /// is preferred, and one is built from the contract only when none is stored.
    /// </summary>
    internal async Task<InteractiveBrokersMarketDataRoute> ResolveMarketDataRouteAsync(long symbolId, CancellationToken cancellationToken)
    {
        this.ThrowIfDisposed();
        await this.ConnectMarketDataAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        InteractiveBrokersClient.PositionSnapshot contract = await this.GetContractAsync(symbolId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        return contract.MarketDataRoute ?? InteractiveBrokersClient.BuildMarketDataRoute(contract);
    }

    /// <summary>
    /// Arrays return the first element that yields an order id or a non-blank reply id. A property
    /// holding an array is recursed into. Objects are checked in a fixed order: order id, then
    /// error, then status.
    /// </summary>
    private async Task<InteractiveBrokersClient.ApiResponse> ParseExecutionAsync(JsonElement payload, CancellationToken cancellationToken)
    {
        if (payload.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in payload.EnumerateArray())
            {
                InteractiveBrokersClient.ApiResponse response = await this.ParseExecutionAsync(item, cancellationToken);
                if (response.OrderId.HasValue || !string.IsNullOrWhiteSpace(response.ReplyId))
                {
                    return response;
                }
            }
            // An empty array, or one where no element yields an id, produces the default response
            // instead of an error.
            return default(InteractiveBrokersClient.ApiResponse);
        }
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return default(InteractiveBrokersClient.ApiResponse);
        }
        if (InteractiveBrokersClient.TryGetFirstProperty(payload, out JsonElement nested, new string[] { Messages.fj() }) && nested.ValueKind == JsonValueKind.Array)
        {
            return await this.ParseExecutionAsync(nested, cancellationToken);
        }
        long? orderId = InteractiveBrokersClient.ReadOptionalLong(payload, new string[] { Messages.Fz(), Messages.dz() });
        // An id of zero or below is ignored, so the payload still goes through the error and
        // status checks.
        if (orderId.HasValue && orderId.Value > 0L)
        {
            return new InteractiveBrokersClient.ApiResponse(orderId, null);
        }
        string error = InteractiveBrokersClient.ReadOptionalString(payload, new string[] { Messages.Go(), Messages.GP() });
        if (!string.IsNullOrWhiteSpace(error))
        {
            IReadOnlyList<string> messages = InteractiveBrokersClient.ReadStringList(payload, new string[] { Messages.Gp(), Messages.GQ() });
            IReadOnlyList<string> codes = InteractiveBrokersClient.ReadStringList(payload, new string[] { Messages.Gm(), Messages.oI() });
            string code = InteractiveBrokersClient.ReadOptionalString(payload, new string[] { Messages.Gm() });
            // Codes read as a list win over a single code, and a fixed fallback text is used when
            // both are missing.
            string codeText = codes.Count > 0 ? string.Join(Messages.fM(), codes) : (string.IsNullOrWhiteSpace(code) ? Messages.oi() : code);
            string messageText = messages.Count == 0 ? Messages.oJ() : string.Join(Messages.fN(), messages);
            InteractiveBrokersApiException rejection = new InteractiveBrokersApiException(Messages.oj() + error + Messages.oK() + messageText + Messages.ok() + codeText + Messages.oL());
            // The exception is tagged as a submission rejection before it is thrown.
            LiveBrokerExceptionData.MarkSubmissionRejected(rejection);
            throw rejection;
        }
        string status = InteractiveBrokersClient.ReadOptionalString(payload, new string[] { Messages.cf(), Messages.Gm() });
        // A blank status, or one equal to a single accepted value compared without regard to case,
        // gives the default response. Any other status is thrown as a rejection.
        if (string.IsNullOrWhiteSpace(status) || string.Equals(status, Messages.ol(), StringComparison.OrdinalIgnoreCase))
        {
            return default(InteractiveBrokersClient.ApiResponse);
        }
        InteractiveBrokersApiException statusRejection = new InteractiveBrokersApiException(Messages.oM() + status);
        LiveBrokerExceptionData.MarkSubmissionRejected(statusRejection);
        throw statusRejection;
    }
}
