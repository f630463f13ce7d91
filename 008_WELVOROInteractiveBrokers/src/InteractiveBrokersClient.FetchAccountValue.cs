/*
 * Requests a JSON document with a GET call, checks that its root holds an array of values, and
 * passes that array to ParseAccountValue with the contract's Conid and the configured account
 * code.
 */
using System.Text.Json;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient
    : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, System.IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    private async Task<decimal> FetchAccountValueAsync(PositionSnapshot contract, CancellationToken cancellationToken)
    {
        using JsonDocument document = await SendDocumentRequestAsync(HttpMethod.Get, Resources.Messages.EE(), null, cancellationToken).ConfigureAwait(false);
        JsonElement root = document.RootElement;
        // A root that is not an object, lacks the property, or holds a non-array there throws
        // InvalidDataException, so ParseAccountValue only receives an array.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(Resources.Messages.fj(), out JsonElement values)
            || values.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException(Resources.Messages.NY());
        }

        return ParseAccountValue(values, contract.Conid, configuration.AccountCode);
    }
}
