/*
 * Finds orders for one contract by querying the TWS object endpoint once per symbol key,
 * re-filtering each returned row against the contract and merging the results. It also forces a
 * reconnect by resetting the session, connecting again and waiting on the pump task, in that
 * order. Account currency is read from the cached field, with a fallback to the account values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient
    : IInteractiveBrokersClient,
        ILiveBrokerAccountValuesSource,
        ILiveBrokerEquityHistorySource,
        ILiveBrokerExecutionFeeSource,
        ILiveBrokerMarketDataContinuitySource,
        ILiveBrokerPositionUnrealizedPnlSource,
        ILiveBrokerAccountPositions,
        ILiveBrokerTradePrintStream,
        IInteractiveBrokersProtectedOrders,
        ILiveBrokerPositionProtectionCapabilities,
        ILiveBrokerNativeProtectionExecutionSource,
        ILiveBrokerProtectionOrderSource,
        ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
        ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
        ILiveBrokerOwnedExitOrderProbe,
        ILiveBrokerProtectionResizePolicy,
        ILiveBrokerCapabilityGate,
        IDisposable
{
    private async Task<IReadOnlyList<object>> QueryOrdersAsync(ContractDescriptor contract, CancellationToken cancellationToken)
    {
        var matches = new List<object>();
        // The query runs twice, once for each resource key used as the symbol field name, and
        // matches from both runs go into one list.
        foreach (var key in new[] { global::Resources.Messages.Hf(), global::Resources.Messages.Hg() })
        {
            IReadOnlyList<object> rows;
            try
            {
                rows = await ProcessTwsObjectAsync(
                    TwsObject.Of(new (string, object)[]
                    {
                        (key, contract.Symbol),
                        (global::Resources.Messages.HF(), global::Resources.Messages.eL()),
                        (global::Resources.Messages.HH(), contract.Exchange),
                    }),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (InteractiveBrokersApiException ex) when (ex.Message.StartsWith(global::Resources.Messages.ps(), StringComparison.Ordinal))
            {
                continue;
            }

            foreach (var row in rows)
            {
                var contractRow = ValueReader.ReadMember(row, global::Resources.Messages.iS());
                // Each row's nested contract is checked again: symbol and exchange are compared
                // ignoring case, and the type field must equal its fixed value exactly.
                if (string.Equals(ValueReader.ReadText(contractRow, key), contract.Symbol, StringComparison.OrdinalIgnoreCase)
                    && ValueReader.ReadText(contractRow, global::Resources.Messages.HF()) == global::Resources.Messages.eL()
                    && string.Equals(ValueReader.ReadText(contractRow, global::Resources.Messages.HH()), contract.Exchange, StringComparison.OrdinalIgnoreCase))
                {
                    matches.Add(row);
                }
            }
        }

        // The same row can match under both keys, so DistinctBy keeps the first row for each
        // GetRowConid value.
        return matches.DistinctBy(DelegateCache.Instance.GetRowConid).ToArray();
    }

    public async Task ForceReconnectAsync(CancellationToken cancellationToken = default)
    {
        await session.ResetAsync(cancellationToken).ConfigureAwait(false);
        await ConnectAsync(cancellationToken).ConfigureAwait(false);
        // Awaits whatever task pumpTask holds after ConnectAsync, so the call returns only when
        // that task completes or the token cancels.
        await pumpTask.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> GetAccountCurrencyAsync(CancellationToken cancellationToken)
    {
        var currency = accountCurrency;
        // A null cache triggers an account-values fetch, but the fetched currency is not written
        // back here. A null Currency throws InvalidDataException.
        if (currency == null)
        {
            currency = (await GetAccountValuesAsync(cancellationToken).ConfigureAwait(false)).Currency
                ?? throw new InvalidDataException(global::Resources.Messages.pT());
        }
        return currency;
    }
}
