/*
 * Converts broker account data into the forms other code expects. A contract id resolves to its
 * symbol name through a contract-details request, and the account's equity becomes the balance on
 * a trader record. GetTraderAsync requires GetAccountValuesAsync to supply an equity value and
 * throws rather than report a default balance.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers
{
    public sealed partial class InteractiveBrokersTwsClient :
        ILiveBrokerAccountPositions,
        IInteractiveBrokersClient,
        ILiveBrokerAccountValuesSource,
        ILiveBrokerExecutionFeeSource,
        ILiveBrokerMarketDataContinuitySource,
        IInteractiveBrokersProtectedOrders,
        ILiveBrokerNativeProtectionExecutionSource,
        ILiveBrokerPositionUnrealizedPnlSource,
        ILiveBrokerProtectionResizePolicy,
        ILiveBrokerProtectionOrderSource,
        ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
        ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
        ILiveBrokerOwnedExitOrderProbe,
        ILiveBrokerCapabilityGate,
        ILiveBrokerEquityHistorySource,
        ILiveBrokerPositionProtectionCapabilities,
        ILiveBrokerTradePrintStream,
        IDisposable
    {
        public async Task<string?> GetSymbolNameAsync(long contractId, CancellationToken cancellationToken = default)
        {
            // Ids of zero or below count as no contract, so the method returns null without
            // sending a broker request.
            if (contractId <= 0L)
            {
                return null;
            }
            // Cancellation and any exception from the details request reach the caller unchanged,
            // because nothing here catches them.
            var details = await RequestContractDetailsAsync(contractId, cancellationToken).ConfigureAwait(false);
            return details.Name;
        }

        public async Task<ProtoOATrader> GetTraderAsync(CancellationToken cancellationToken)
        {
            var values = await GetAccountValuesAsync(cancellationToken).ConfigureAwait(false);
            var trader = new ProtoOATrader
            {
                CtidTraderAccountId = AccountId,
                MoneyDigits = 2u
            };
            var equity = values.Equity;
            // A missing equity is an error here, so a trader record never carries a balance that
            // was filled in by default.
            if (!equity.HasValue)
            {
                throw new InvalidDataException(Resources.Messages.QD());
            }
            // The factor 100 goes with the MoneyDigits value of 2 set above, so the converted
            // balance and its digit count agree.
            trader.Balance = ToExactLong(equity.GetValueOrDefault(), 100L);
            return trader;
        }
    }
}
