using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// Interactive Brokers Client Portal Web API connection boundary for the Broker subsystem.
/// </summary>
public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    public async Task SubscribeSpotsAsync(IEnumerable<long> symbolIds, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await ConnectMarketDataAsync(cancellationToken);

        // Duplicates are fetched and subscribed once. Empty input returns only after market data
        // is connected.
        long[] ids = symbolIds.Distinct().ToArray();
        if (ids.Length == 0)
        {
            return;
        }

        if (ids.Any(DelegateCache.Instance.IsNonPositive))
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.oX(), Resources.Messages.ox());
        }

        // Every contract loads before any subscription is recorded, so one failing lookup leaves
        // spotSubscriptions unchanged.
        foreach (long id in ids)
        {
            await GetContractAsync(id, cancellationToken);
        }

        foreach (long id in ids)
        {
            spotSubscriptions[id] = 0;
        }

        await SubscribePositionsAsync(ids, cancellationToken);
        await ReconnectAsync(cancellationToken);
    }

    private async Task<PositionSnapshot> EnrichContractAsync(PositionSnapshot contract, CancellationToken cancellationToken)
    {
        var state = new ContractFetchState();
        state.Contract4 = contract;

        using JsonDocument document = await SendDocumentRequestAsync(
            HttpMethod.Get,
            $"{Resources.Messages.Os()}{state.Contract4.Conid}",
            null,
            cancellationToken).ConfigureAwait(false);

        JsonElement root = document.RootElement;
        // The response must hold exactly one result. An empty array or several matches is rejected
        // rather than guessed between.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(Resources.Messages.OT(), out JsonElement results)
            || results.ValueKind != JsonValueKind.Array
            || results.GetArrayLength() != 1)
        {
            throw new InteractiveBrokersApiException(Resources.Messages.oY(), default(HttpStatusCode?), null);
        }

        state.Element = results[0];
        if (state.Element.ValueKind != JsonValueKind.Object)
        {
            throw new InteractiveBrokersApiException(Resources.Messages.oy(), default(HttpStatusCode?), null);
        }

        // The conid may come from either of two property names. If it is missing, the value is
        // null, never equals the contract's conid, and so throws.
        long? conid = GetNullableLongProperty(state.Element, new[] { Resources.Messages.DG(), Resources.Messages.Oq() });
        if (conid != state.Contract4.Conid)
        {
            throw new InteractiveBrokersApiException(Resources.Messages.oy(), default(HttpStatusCode?), null);
        }

        if (ExtractSymbol(state.Element) != Resources.Messages.f())
        {
            throw new InteractiveBrokersApiException(Resources.Messages.oy(), default(HttpStatusCode?), null);
        }

        if (!state.Element.TryGetProperty(Resources.Messages.DD(), out JsonElement currency)
            || currency.ValueKind != JsonValueKind.String
            || !string.Equals(currency.GetString(), state.Contract4.Currency, StringComparison.OrdinalIgnoreCase))
        {
            throw new InteractiveBrokersApiException(Resources.Messages.oy(), default(HttpStatusCode?), null);
        }

        // The multiplier may appear under any of three property names. Distinct merges equal
        // values, so 100 under two names counts once, while 100 and 10 disagree and are rejected.
        decimal?[] multipliers = new[] { Resources.Messages.mb(), Resources.Messages.oZ(), Resources.Messages.oz() }
            .Select(state.LookupNullableDecimal)
            .Where(DelegateCache.Instance.CheckDecimalValue)
            .Distinct()
            .ToArray();

        // Exactly one distinct multiplier is accepted, and only if it is positive. A zero or
        // missing value throws.
        if (multipliers.Length != 1 || !(multipliers[0] > decimal.Zero))
        {
            throw new InteractiveBrokersApiException(Resources.Messages.PA(), default(HttpStatusCode?), null);
        }

        state.Fallback = multipliers[0].Value;

        PositionSnapshot updated = state.Contract4 with { ContractMultiplier = state.Fallback };
        // A new conid stores the enriched copy. An existing entry is passed to
        // AdjustForMultiplier, and the stored result is returned.
        return instrumentsByConid.AddOrUpdate(state.Contract4.Conid, updated, state.AdjustForMultiplier);
    }
}
