/*
 * Reports the account's value in the configured currency, either from cached per-asset balances or
 * from a fresh REST request. The cached path runs under adjustmentLock and is used only after a
 * fault has been raised and a cached timestamp exists; otherwise the balances in the response are
 * summed.
 */
namespace WELVORO.Binance;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using App.Serialization;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using Resources;

public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource, IDisposable
{
    public async Task<LiveBrokerAccountValues> GetAccountValuesAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(isClosed, this);
        // Market streams must be started before this is called, and a closed client throws
        // ObjectDisposedException before that check.
        if (!marketStreamsStarted) throw new InvalidOperationException(StringTable.ResourceText268());
        string currency = apiConfiguration.AccountCurrency.Trim().ToUpperInvariant();
        lock (adjustmentLock)
        {
            // All three conditions must hold to skip the request; a currency missing from
            // balancesByAsset gives a zero total stamped with the cached time.
            if (isStarted && faultRaised && accountValuesUtc != default)
            {
                decimal cachedTotal = balancesByAsset.TryGetValue(currency, out BinanceBalance balance) ? balance.Total : decimal.Zero;
                return CreateAccountValues(currency, cachedTotal, accountValuesUtc);
            }
        }
        using JsonDocument document = await SendRequestAsync(HttpMethod.Get, StringTable.ResourceText267(), new Dictionary<string, string> { [StringTable.ResourceText270()] = StringTable.ResourceText269() }, true, cancellationToken).ConfigureAwait(false);
        // The timestamp is taken after the response arrives.
        DateTime now = clock();
        JsonElement balances = document.RootElement.GetProperty(StringTable.ResourceText272());
        decimal total = default;
        // Each entry matching the currency, ignoring case, adds two amounts, each zero when
        // absent; for example 5 and 1.5 give 6.5, and no match leaves the total at zero.
        foreach (JsonElement element in balances.EnumerateArray())
            if (string.Equals(JsonElementExtensions.GetStringProperty(element, StringTable.ResourceText232(), StringTable.ResourceText26()), currency, StringComparison.OrdinalIgnoreCase))
                total += JsonElementExtensions.GetDecimalProperty(element, StringTable.ResourceText233(), decimal.Zero) + JsonElementExtensions.GetDecimalProperty(element, StringTable.ResourceText234(), decimal.Zero);
        return CreateAccountValues(currency, total, now);
    }
}
