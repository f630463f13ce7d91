/*
 * Looks up a symbol's pair name by id and reports the account balance as a ProtoOATrader. The
 * balance path holds subscribeLock while it refreshes account data, then reads the wallet total
 * for the account currency and turns it into a whole number at eight money digits.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using WELVORO.Core.LiveBroker;
using Google.Protobuf;
using Microsoft.Extensions.Logging;

#pragma warning disable CS0612

namespace WELVORO.Binance;

public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource
{
    public async Task<string?> ResolveSymbolNameAsync(long symbolId, CancellationToken ct = default)
    {
        // Symbols are loaded first so symbolsById is filled; an unknown id gives null.
        await GetSymbolsAsync(ct).ConfigureAwait(false);
        return symbolsById.TryGetValue(symbolId, out var sym) ? sym.Pair : null;
    }

    public async Task<ProtoOATrader?> GetAccountInfoAsync(CancellationToken ct = default)
    {
        // Returns null before market streams start, without taking the lock.
        if (!marketStreamsStarted)
            return null;

        await subscribeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            EnsureReady();
            await RefreshAccountAsync(ct, false).ConfigureAwait(false);
            EnsureReady();

            var balance = await GetAccountCurrencyAsync(ct).ConfigureAwait(false);
            // Stays zero when no wallet exists for the account currency.
            decimal balanceValue = 0m;
            if (balancesByAsset.TryGetValue(balance, out var wallet))
                balanceValue = wallet.Total;

            // Scaled to match MoneyDigits of 8, so 12.5 becomes 1250000000; the cast drops any
            // further digits.
            long cents = (long)(balanceValue * 100_000_000m);
            return new ProtoOATrader
            {
                CtidTraderAccountId = AccountId,
                MoneyDigits         = 8,
                Balance             = cents
            };
        }
        finally
        {
            subscribeLock.Release();
        }
    }
}
