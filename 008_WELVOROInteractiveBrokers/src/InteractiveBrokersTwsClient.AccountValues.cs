/*
 * Builds a snapshot of account values by asking the broker session for account summary rows and
 * keeping only those that belong to this account, indexed by tag. From that index it picks one
 * currency and reads equity, balance and open PnL. A second, best-effort request then supplies day
 * PnL and may replace open PnL. The method connects before either request and stores the chosen
 * currency in the client's accountCurrency field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient
    : ILiveBrokerAccountPositions,
      IInteractiveBrokersClient,
      IDisposable,
      ILiveBrokerAccountValuesSource,
      ILiveBrokerEquityHistorySource,
      ILiveBrokerExecutionFeeSource,
      ILiveBrokerMarketDataContinuitySource,
      ILiveBrokerPositionUnrealizedPnlSource,
      IInteractiveBrokersProtectedOrders,
      ILiveBrokerPositionProtectionCapabilities,
      ILiveBrokerNativeProtectionExecutionSource,
      ILiveBrokerProtectionOrderSource,
      ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
      ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
      ILiveBrokerOwnedExitOrderProbe,
      ILiveBrokerProtectionResizePolicy,
      ILiveBrokerCapabilityGate,
      ILiveBrokerTradePrintStream
{
    public async Task<LiveBrokerAccountValues?> GetAccountValuesAsync(CancellationToken cancellationToken = default)
    {
        var summary = new AccountSummaryState();
        summary.Owner = this;
        // Both session requests below rely on the connection being established first.
        await ConnectAsync(cancellationToken).ConfigureAwait(false);
        var rows = await session.RequestAsync(
                Resources.Messages.Kd(),
                DelegateCache.Instance.CreateRowValues,
                Resources.Messages.ig(),
                Resources.Messages.iH(),
                cancellationToken,
                Resources.Messages.KG(),
                false,
                null,
                60,
                null,
                true)
            .ConfigureAwait(false);
        // Groups rows by their third text field with ordinal, case-sensitive comparison. Only the
        // first row of each group is kept, so a repeated tag never overrides an earlier row.
        summary.SummaryByTag = rows
            .Where(summary.IsOwnAccountRow)
            .GroupBy(DelegateCache.Instance.GetRowThirdText, StringComparer.Ordinal)
            .ToDictionary(
                DelegateCache.Instance.GetGroupKey,
                DelegateCache.Instance.GetFirstResult,
                StringComparer.Ordinal);

        // Returns null when the tag is absent. Otherwise it returns the requested column as an
        // invariant string.
        string SummaryField(string tag, int index) =>
            summary.SummaryByTag.GetValueOrDefault(tag) is { } row
                ? ValueReader.ToInvariantString(row[index])
                : null;

        // Four candidate currency fields are read, two from column 3 and two from column 4.
        // Invalid codes are dropped and duplicates merged, so four fields giving the same code
        // count as one currency.
        var currencies = new[]
            {
                SummaryField(Resources.Messages.HG(), 3),
                SummaryField(Resources.Messages.pt(), 3),
                SummaryField(Resources.Messages.pU(), 4),
                SummaryField(Resources.Messages.pu(), 4)
            }
            .Where(DelegateCache.Instance.IsValidCurrencyCode)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // No valid currency and several distinct currencies each fail with a different message.
        if (currencies.Length == 0)
            throw new InvalidDataException(Resources.Messages.pV());
        if (currencies.Length != 1)
            throw new InvalidDataException(Resources.Messages.pv());

        var currency = currencies[0];
        accountCurrency = currency;
        var equity = summary.ReadValue(Resources.Messages.pU());
        var balance = summary.ReadValue(Resources.Messages.pu());
        // Only a snapshot with neither value is rejected; a single missing value is returned as
        // null.
        if (!equity.HasValue && !balance.HasValue)
            throw new InvalidDataException(
                Resources.Messages.pW() + AccountCode + Resources.Messages.cm());

        decimal? dayPnl = null;
        // Open PnL from the summary is the fallback if the PnL request fails or gives no open
        // value.
        var openPnl = summary.ReadValue(Resources.Messages.pw());
        try
        {
            var pnlRows = await session.RequestAsync(
                    Resources.Messages.KD(),
                    summary.BuildRequest,
                    Resources.Messages.ij(),
                    Resources.Messages.ij(),
                    cancellationToken,
                    Resources.Messages.KJ(),
                    false,
                    null,
                    5,
                    null,
                    true)
                .ConfigureAwait(false);
            // Only the first row is used. If column 2 parses to null, the summary open PnL is
            // kept.
            if (pnlRows.Count > 0)
            {
                dayPnl = ParseOptionalDecimal(pnlRows[0][1]);
                openPnl = ParseOptionalDecimal(pnlRows[0][2]) ?? openPnl;
            }
        }
        catch (Exception ex) when (ex is InteractiveBrokersApiException or TimeoutException)
        {
            logger?.LogDebug(ex, Resources.Messages.pX());
        }

        // AsOfUtc records when this object was built, not a timestamp supplied by the broker.
        return new LiveBrokerAccountValues
        {
            Currency = currency,
            BalanceKind = Resources.Messages.T(),
            Balance = balance,
            Equity = equity,
            DayPnl = dayPnl,
            OpenPnl = openPnl,
            AsOfUtc = DateTime.UtcNow,
            Source = Resources.Messages.px()
        };
    }


}
