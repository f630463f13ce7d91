/*
 * Resolves contract metadata through a per-id cache backed by TWS contract-detail requests, and
 * builds recent deal history from stored execution records. RequestContractDetailsAsync returns
 * null for security types outside two accepted values, which GetQuantityContractAsync turns into
 * an error. Deal history first connects and loads account currency and account rows, then reads
 * the stored records, pairing each with a commission looked up by record id.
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

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    public async Task<LiveBrokerQuantityContract> GetQuantityContractAsync(
        long ContractId,
        CancellationToken cancellationToken = default)
    {
        // A null result means an unaccepted security type; it becomes NotSupportedException rather
        // than being returned.
        ContractDetails metadata = await this.RequestContractDetailsAsync(ContractId, cancellationToken).ConfigureAwait(false)
            ?? throw new NotSupportedException($"IB TWS contract {ContractId} has an unsupported security type.");
        return metadata.Quantity;
    }

    public async Task<IReadOnlyList<ProtoOADeal>> GetRecentDealHistoryAsync(
        long accountId,
        long ctid,
        int takeCount = 250,
        CancellationToken cancellationToken = default)
    {
        DealFilter filter = new DealFilter();
        filter.Owner = this;
        filter.AccountId = accountId;
        filter.Ctid = ctid;
        ValidateVolume(filter.AccountId, filter.Ctid, takeCount);
        // Connecting and loading currency and account rows must come before the read below, which
        // only sees records already held in contractsBySymbol.
        await this.ConnectAsync(cancellationToken).ConfigureAwait(false);
        await this.GetAccountCurrencyAsync(cancellationToken).ConfigureAwait(false);
        await this.QueryAccountRowsAsync(cancellationToken, true).ConfigureAwait(false);
        List<ProtoOADeal> deals = [];
        // Records are sorted newest first by execution time and cut to takeCount, so with the
        // default 250 and 300 matches only the 250 most recent become deals.
        foreach (ExecutionRecord record in this.contractsBySymbol.Values
            .Where(filter.Matches)
            .OrderByDescending(DelegateCache.Instance.GetExecutionTime)
            .Take(takeCount))
        {
            // A record with no claimSlots entry still yields a deal, and BuildDeal receives a null
            // commission.
            this.claimSlots.TryGetValue(record.Id, out CommissionRecord? commission);
            deals.Add(this.BuildDeal(record, commission));
        }

        return deals;
    }

    private async Task<ContractDetails?> RequestContractDetailsAsync(
        long contractId,
        CancellationToken cancellationToken)
    {
        CtidFilter filter = new CtidFilter();
        filter.ExpectedHash = contractId;
        // A cached entry is returned only if its type is one of the two accepted values; otherwise
        // the method returns null without sending a new request.
        if (this.contractsById.TryGetValue(filter.ExpectedHash, out ContractDetails? cached))
        {
            string cachedType = cached.SecurityType;
            return cachedType == Resources.Messages.EI() || cachedType == Resources.Messages.aX() ? cached : null;
        }

        IReadOnlyList<object> response = await this.ProcessTwsObjectAsync(
            TwsObject.Of((TwsField.ReqId, filter.ExpectedHash), (TwsField.IncludeExpired, true)),
            cancellationToken).ConfigureAwait(false);
        object[] matches = response.Where(filter.MatchesHash).ToArray();
        // Both zero matches and duplicate matches fail, so the id never maps to an ambiguous
        // response.
        if (matches.Length != 1)
        {
            throw new InvalidDataException($"IB TWS contract details expected one ContractDetails response for {filter.ExpectedHash}; got {matches.Length}.");
        }

        string securityType = ValueReader.ReadText(ValueReader.ReadMember(matches[0], Resources.Messages.iS()), Resources.Messages.HF());
        if (string.IsNullOrWhiteSpace(securityType))
        {
            throw new InvalidDataException(Resources.Messages.QA());
        }

        // Unaccepted types return null before resolving and are not cached, so later calls for the
        // same id request again.
        if (!(securityType == Resources.Messages.aX() || securityType == Resources.Messages.EI()))
        {
            return null;
        }

        ContractDetails metadata = await this.ResolveContractDetailsAsync(matches[0], cancellationToken).ConfigureAwait(false);
        this.contractsById[filter.ExpectedHash] = metadata;
        return metadata;
    }
}
