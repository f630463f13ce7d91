/*
 * Reads the account balance and streams historical bars for this client. GetTraderAsync connects,
 * fetches the account document by escaped account code, and converts its balance into integer
 * units with two money digits. GetTrendbarsAsync connects to market data, resolves and normalizes
 * the contract, may swap the history source, then relays every bar from StreamTrendbars.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Models;
using ResourceLookup = Resources;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient
{
    public async Task<ProtoOATrader> GetTraderAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        await ConnectAsync(cancellationToken);

        using JsonDocument document = await SendDocumentRequestAsync(
            HttpMethod.Get,
            ResourceLookup.Messages.NA() + Uri.EscapeDataString(configuration.AccountCode) + ResourceLookup.Messages.Na(),
            null,
            cancellationToken);

        // The balance may sit under any of several property names; GetOptionalDecimal returns null
        // when none yields a value.
        decimal? balance = GetOptionalDecimal(
            document.RootElement,
            new[]
            {
                ResourceLookup.Messages.NB(),
                ResourceLookup.Messages.Nb(),
                ResourceLookup.Messages.NC(),
                ResourceLookup.Messages.Nc()
            });

        // A missing balance is an error, never treated as zero.
        if (!balance.HasValue)
        {
            throw new InvalidDataException(
                ResourceLookup.Messages.ND() + configuration.AccountCode + ResourceLookup.Messages.nl());
        }

        // MoneyDigits and the 2 passed to ToRelativePriceUnits must stay equal, or readers will
        // scale the balance wrongly.
        return new ProtoOATrader
        {
            CtidTraderAccountId = AccountId,
            MoneyDigits = 2u,
            Balance = ToRelativePriceUnits(balance.Value, 2)
        };
    }

    public async IAsyncEnumerable<ProtoOATrendbar> GetTrendbarsAsync(
        long symbolId,
        ProtoOATrendbarPeriod period,
        long fromTimestamp,
        long toTimestamp,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await ConnectMarketDataAsync(cancellationToken);

        // The raw contract decides the asset-class test below; only the normalized copy is
        // streamed.
        PositionSnapshot contract = await GetContractAsync(symbolId, cancellationToken);
        PositionSnapshot symbol = await NormalizeContractAsync(contract, cancellationToken);

        // Only equity contracts at M1 through H4 switch source; other periods or asset classes
        // keep the normalized source.
        bool useAlternateHistorySource = contract.AssetClass == AssetClass.Equity
            && period is ProtoOATrendbarPeriod.M1
                or ProtoOATrendbarPeriod.M5
                or ProtoOATrendbarPeriod.M15
                or ProtoOATrendbarPeriod.M30
                or ProtoOATrendbarPeriod.H1
                or ProtoOATrendbarPeriod.H4;

        if (useAlternateHistorySource)
        {
            symbol = symbol with { HistorySource = ResourceLookup.Messages.Q() };
        }

        // The token also flows from WithCancellation through EnumeratorCancellation.
        await foreach (ProtoOATrendbar bar in StreamTrendbars(symbol, period, fromTimestamp, toTimestamp, cancellationToken))
        {
            yield return bar;
        }
    }
}
