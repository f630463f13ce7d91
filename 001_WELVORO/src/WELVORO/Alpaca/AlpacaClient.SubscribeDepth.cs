/*
 * Adds an order-book depth subscription for a symbol after validating the depth and checking
 * readiness. Changes are serialized through a semaphore: the new depth is appended to the symbol's
 * list, then the client refreshes and starts. If either step fails, the list is restored, the
 * client is stopped and the exception is rethrown.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using WELVORO.Engine.Native;
using Google.Protobuf;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : IDisposable, ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
  ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerMinuteBarStream,
  ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate,
  ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource,
  ILiveBrokerProtectionOrderSource,
  ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
  ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
  ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
  public async Task SubscribeDepthAsync(long symbolId, int depth, CancellationToken cancellationToken)
  {
    // Valid depths are 1 to 100 inclusive; 0 or 101 throws before any state changes.
    if (depth < 1 || depth > 100) {
      throw new ArgumentOutOfRangeException(Resources.Messages.DepthParamName(), Resources.Messages.DepthOutOfRange());
    }
    EnsureReady();
    GetPositionSymbol(symbolId);
    // If cancellation hits while waiting, the exception leaves before the try, so the gate is
    // never released for a wait that never entered it.
    await unsubscribeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
    try {
      int[] previous = depthSubscriptions.GetValueOrDefault(symbolId) ?? Array.Empty<int>();
      // Appends without deduplication: with [5] stored, subscribing 5 again gives [5, 5].
      depthSubscriptions[symbolId] = [.. previous, depth];
      try {
        await RefreshAsync(cancellationToken).ConfigureAwait(false);
        await StartAsync(cancellationToken).ConfigureAwait(false);
      } catch (Exception) {
        // On a failed refresh or start the map returns to its earlier state: a symbol that had no
        // depths loses its key instead of keeping an empty array.
        if (previous.Length != 0) {
          depthSubscriptions[symbolId] = previous;
        } else {
          depthSubscriptions.TryRemove(symbolId, out _);
        }
        // Stops before rethrowing, so a failed start does not leave the client half-running.
        await StopAsync().ConfigureAwait(false);
        throw;
      }
    } finally {
      unsubscribeGate.Release();
    }
  }
}
