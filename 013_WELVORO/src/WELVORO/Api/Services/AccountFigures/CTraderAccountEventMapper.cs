/*
 * Turns a cTrader OA deal into a CTraderDealRecord, or null when the deal is unusable. MapDeal
 * checks ids, timestamp, volume and fill status. When a close-position detail is present, it
 * validates that detail, scales its money fields by the detail's money digits and builds a
 * CTraderClosingDetail. It then adds a localized side label and the UTC execution time.
 */
using Localization;
using System;

namespace WELVORO.Api.Services.AccountFigures;

/// <summary>
/// Pure mapping helpers that convert cTrader protocol messages into platform-neutral account figure
/// records.
/// </summary>
public static partial class CTraderAccountEventMapper
{
    /// <summary>
    /// Maps an OA deal. Returns null for deals with missing identifiers, timestamp or volume, for deals
    /// that are not <c>Filled</c> / <c>PartiallyFilled</c>, and for deals whose close-position detail
    /// lacks valid money digits, balance or balance version.
    /// </summary>
    public static CTraderDealRecord? MapDeal(ProtoOADeal deal)
    {
        // Any non-positive id, timestamp or filled volume rejects the deal; SymbolId is not
        // checked.
        if (deal is null || deal.DealId <= 0 || deal.PositionId <= 0 || deal.ExecutionTimestamp <= 0 || deal.FilledVolume <= 0)
        {
            return null;
        }

        ProtoOADealStatus status = deal.DealStatus;
        if (status is not (ProtoOADealStatus.Filled or ProtoOADealStatus.PartiallyFilled))
        {
            return null;
        }

        CTraderClosingDetail? closing = null;
        ProtoOAClosePositionDetail detail = deal.ClosePositionDetail;
        if (detail != null)
        {
            // A bad close detail rejects the whole deal, not just the detail, so no closing deal
            // is returned without a balance and a positive balance version.
            if (!detail.HasMoneyDigits || detail.MoneyDigits > 18 || !detail.HasBalance || !detail.HasBalanceVersion || detail.BalanceVersion <= 0)
            {
                return null;
            }

            uint moneyDigits = detail.MoneyDigits;
            long closedVolume = detail.ClosedVolume;
            decimal entryPrice = (decimal)detail.EntryPrice;
            decimal grossProfit = ScaleProtoMoney(detail.GrossProfit, moneyDigits);
            decimal commission = ScaleProtoMoney(detail.Commission, moneyDigits);
            decimal swap = ScaleProtoMoney(detail.Swap, moneyDigits);
            // An absent conversion fee counts as zero rather than being scaled.
            decimal conversionFee = (detail.HasPnlConversionFee ? ScaleProtoMoney(detail.PnlConversionFee, moneyDigits) : decimal.Zero);
            decimal closingBalance = ScaleProtoMoney(detail.Balance, moneyDigits);
            long balanceVersion = detail.BalanceVersion;
            decimal? quoteToDepositConversionRate;
            // Written as !(rate > 0), so a NaN rate becomes null, as a missing or non-positive
            // rate does.
            if (!detail.HasQuoteToDepositConversionRate || !(detail.QuoteToDepositConversionRate > 0.0))
            {
                quoteToDepositConversionRate = null;
            }
            else
            {
                quoteToDepositConversionRate = (decimal)detail.QuoteToDepositConversionRate;
            }
            closing = new CTraderClosingDetail(closedVolume, entryPrice, grossProfit, commission, swap, conversionFee, closingBalance, balanceVersion, quoteToDepositConversionRate);
        }

        long dealId = deal.DealId;
        long positionId = deal.PositionId;
        long symbolId = deal.SymbolId;
        // Any side other than Sell gets the buy label.
        string text = ((deal.TradeSide == ProtoOATradeSide.Sell) ? Messages.SellSideLabel() : Messages.BuySideLabel());
        long filledVolume = deal.FilledVolume;
        decimal executionPrice = (decimal)deal.ExecutionPrice;
        // The timestamp is in Unix milliseconds, so 1500 becomes 1.5 seconds after the epoch,
        // taken as a UTC DateTime.
        DateTimeOffset dateTimeOffset = DateTimeOffset.FromUnixTimeMilliseconds(deal.ExecutionTimestamp);
        // Symbol is left null; only the numeric SymbolId is carried.
        return new CTraderDealRecord(dealId, positionId, symbolId, null, text, filledVolume, executionPrice, dateTimeOffset.UtcDateTime, closing);
    }
}
