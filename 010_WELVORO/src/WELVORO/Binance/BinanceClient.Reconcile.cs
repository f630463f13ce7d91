/*
 * Reconciliation and reconnection for the Binance client, both serialized on subscribeLock.
 * ReconcileAsync refreshes the account, then fetches an order list. It keeps only symbols quoted
 * in the configured account currency, adding their parsed orders and their positive base-asset
 * balances as positions. For each symbol it reports, it resets the processedExecutionIds entry to
 * 0. ReconnectAsync takes subscribeLock and then adjustmentLock2, clears the fault flag, restarts
 * market data and reconnects the WebSocket.
 */
#pragma warning disable CS8625, CS8602, CS8603

using WELVORO.Core.Diagnostics;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;
using App.Serialization;
using OpenAPI.Net;
using Resources;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace WELVORO.Binance;

/// <summary>
/// Binance Spot API機能を提供するクラスです。
/// </summary>
public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource
{
    public async Task<ProtoOAReconcileRes> ReconcileAsync(CancellationToken cancellationToken = default)
    {
        // When market streams have not started, an empty response is returned without taking the
        // lock or calling the API.
        if (!this.marketStreamsStarted)
        {
            return new ProtoOAReconcileRes();
        }

        // Shares this semaphore with ReconnectAsync, so a reconcile never overlaps a restart.
        await this.subscribeLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            this.EnsureReady();
            this.ValidateCredentials();
            // Runs before the position loop, which reads positionsBySymbol and
            // averagePriceBySymbolId.
            await this.RefreshAccountAsync(cancellationToken, false).ConfigureAwait(false);
            using JsonDocument document = await this.SendRequestAsync(HttpMethod.Get, StringTable.ResourceText360(), null, true, cancellationToken).ConfigureAwait(false);
            // Readiness is checked again because state may have changed during the preceding
            // awaits.
            this.EnsureReady();
            var response = new ProtoOAReconcileRes();
            // Normalized so the comparison with QuoteAsset is exact; for example " usdt" becomes
            // "USDT".
            string quoteAsset = this.apiConfiguration.AccountCurrency.Trim().ToUpperInvariant();
            JsonElement orders = document.RootElement;

            foreach (JsonElement element in orders.EnumerateArray())
            {
                // An unknown symbol aborts the whole reconcile with an exception instead of being
                // skipped.
                if (!this.symbolsByName.TryGetValue(JsonElementExtensions.GetStringProperty(element, StringTable.ResourceText54(), StringTable.ResourceText26()), out BinanceSymbol symbol))
                {
                    throw new BinanceApiException(StringTable.ResourceText55(), 0, 0, null, false);
                }

                if (symbol.QuoteAsset != quoteAsset)
                {
                    continue;
                }

                ProtoOAOrder order = this.ParseOrder(element, symbol);
                // Several orders on one symbol simply overwrite the same entry with 0.
                this.processedExecutionIds[order.TradeData.SymbolId] = 0;
                response.Order.Add(order);
            }

            foreach (BinanceSymbol symbol in this.symbolsById.Values.Where(symbol => symbol.QuoteAsset == quoteAsset))
            {
                decimal balanceQuantity;

                lock (this.adjustmentLock)
                {
                    // Read under adjustmentLock; a missing asset yields 0m.
                    balanceQuantity = this.positionsBySymbol.GetValueOrDefault(symbol.BaseAsset);
                }

                // Zero or negative balances produce no position.
                if (balanceQuantity <= 0m)
                {
                    continue;
                }

                this.processedExecutionIds[symbol.SymbolId] = 0;
                // The average price falls back to 0 when none is recorded for the symbol.
                response.Position.Add(this.BuildPosition(symbol, balanceQuantity, this.averagePriceBySymbolId.GetValueOrDefault(symbol.SymbolId), 0));
            }

            return response;
        }
        finally
        {
            this.subscribeLock.Release();
        }
    }

    public async Task ReconnectAsync(CancellationToken cancellationToken)
    {
        await this.subscribeLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // Taken after subscribeLock, matching the nesting released in reverse order below.
            await this.adjustmentLock2.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                if (this.marketStreamsStarted)
                {
                    // The fault flag is cleared only when streams had already started.
                    this.faultRaised = false;
                }

                await this.RestartMarketDataAsync(cancellationToken).ConfigureAwait(false);

                // The WebSocket is reconnected only if streams are started after the restart.
                if (this.marketStreamsStarted)
                {
                    await this.ConnectWebSocketAsync(cancellationToken, true).ConfigureAwait(false);
                }
            }
            finally
            {
                this.adjustmentLock2.Release();
            }
        }
        finally
        {
            this.subscribeLock.Release();
        }
    }
}
