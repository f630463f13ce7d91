/*
 * Stops remote live sessions within a time limit, registers trading venues for a refresh, and
 * keeps a position's spot price subscriptions in line with the symbols it needs. The subscription
 * sync runs under a per-position gate, so concurrent calls for the same position are serialized
 * while they compare and update its tracked symbol set.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.CTrader;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Backtesting;
using OpenAPI.Net;
using global::Microsoft.Extensions.Caching.Memory;
using global::Microsoft.Extensions.Configuration;
using ProtoOACreateOrderReq = OpenAPI.Net.ProtoOANewOrderReq;
using ProtoOACreateOrderRes = OpenAPI.Net.ProtoOAExecutionEvent;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private static async Task<bool> StopAsync(RemoteWorkerClient client, string sessionId, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(client, nameof(client));
        if (string.IsNullOrWhiteSpace(sessionId)) throw new ArgumentException(PlatformErrors.SessionIdIsRequired, nameof(sessionId));
        if (timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout), timeout, PlatformErrors.TimeoutMustBeGreaterThanZero);
        // Two limits apply: the token asks the client to cancel, and WaitAsync stops the wait
        // after the same timeout even if the client ignores the token, throwing TimeoutException.
        using var cts = new CancellationTokenSource(timeout);
        return await client.StopLiveSessionAsync(sessionId, cts.Token).WaitAsync(timeout, CancellationToken.None).ConfigureAwait(false);
    }

    private async Task RegisterVenueAsync(string venueId)
    {
        var normalizedVenueId = TradingVenueIds.Normalize(venueId);
        // An id that is blank once normalized is ignored without error.
        if (string.IsNullOrWhiteSpace(normalizedVenueId))
        {
            return;
        }

        // The indexer overwrites any existing entry, so registering a venue twice leaves a single
        // pending mark.
        pendingCommands[normalizedVenueId] = 1;
        await RefreshVenueAsync(normalizedVenueId, null, null, false).ConfigureAwait(false);
    }

    private async Task SyncPositionSpotSubscriptionsAsync(IEnumerable<long> sourceSymbolIds, PositionKey position, CancellationToken cancellationToken)
    {
        // Non-positive ids from the caller are dropped here, before the account flags' symbols are
        // merged in under the gate.
        var wantedIds = sourceSymbolIds.Where(id => id > 0).ToHashSet();
        await position.PositionSpotSubscriptionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            wantedIds.UnionWith(position.accountFlags.Values.Select(entry => entry.Item1));
            // This is a snapshot, so the loops below can change PositionSpotSymbolIds while they
            // enumerate it.
            var existingIds = position.PositionSpotSymbolIds.ToHashSet();

            // Example: if wanted is {5,7} and existing is {7,9}, this loop subscribes 5 and the
            // next loop unsubscribes 9.
            foreach (var symbolId in wantedIds.Except(existingIds).Order())
            {
                var handle = await brokerGateway.UpdateSpotSubscriptionAsync(new BrokerSessionKey
                {
                    SessionId = PositionSpotSessionId,
                    ConnectionKey = position.Key,
                    SymbolId = symbolId,
                    Symbol = symbolId.ToString(CultureInfo.InvariantCulture),
                    Client = position.BrokerClient,
                    IsSharedConnection = true
                }, cancellationToken).ConfigureAwait(false);

                // Only active handles are recorded, so the next sync tries inactive symbols again.
                if (handle.IsActive)
                {
                    position.PositionSpotSymbolIds.Add(symbolId);
                }
            }

            foreach (var symbolId in existingIds.Where(id => !wantedIds.Contains(id)))
            {
                try
                {
                    await brokerGateway.UpdateSpotSubscriptionAsync(new BrokerSessionKey
                    {
                        SessionId = PositionSpotSessionId,
                        ConnectionKey = position.Key,
                        SymbolId = symbolId,
                        Symbol = symbolId.ToString(CultureInfo.InvariantCulture),
                        Client = position.BrokerClient,
                        IsSharedConnection = true
                    }, cancellationToken, true).ConfigureAwait(false);
                }
                finally
                {
                    // The symbol stops being tracked even if unsubscribing throws, and the
                    // exception still propagates.
                    position.PositionSpotSymbolIds.Remove(symbolId);
                }
            }
        }
        finally
        {
            position.PositionSpotSubscriptionGate.Release();
        }
    }
}
