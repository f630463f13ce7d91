using System.Net.WebSockets;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient
{
    /// <summary>
    /// Starts the client while holding the unsubscribe gate.
    /// </summary>
    /// <param name="cancellationToken"></param>
    private async Task StartGatedAsync(CancellationToken cancellationToken)
    {
        await unsubscribeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // WaitAsync sits outside the try, so a wait cancelled before the gate is taken never
        // releases it.
        try
        {
            await StartAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            unsubscribeGate.Release();
        }
    }

    /// <summary>
    /// Closes an open socket with a normal closure, waiting at most one second.
    /// </summary>
    /// <param name="socket"></param>
    private static async Task OpenSessionAsync(IWebSocketConnection socket)
    {
        var state = socket.State;
        if (state != WebSocketState.Open && state != WebSocketState.CloseReceived)
            return;

        // The one-second cap stops a peer that never completes the close handshake from stalling
        // the caller.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        try
        {
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, Resources.Messages.lY(), timeout.Token).ConfigureAwait(false);
        }
        catch
        {
            // Best-effort close.
        }
    }

    /// <summary>
    /// Reloads one order from the broker; falls back to the given snapshot when the order is missing or the lookup fails.
    /// </summary>
    /// <param name="orderId"></param>
    /// <param name="fallback"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task<OrderSnapshot> ReplaceProtectionAsync(long orderId, OrderSnapshot fallback, CancellationToken cancellationToken)
    {
        try
        {
            // A null result (order not found) is treated like a failure and yields the snapshot.
            return await FetchOrderRecordAsync(orderId, cancellationToken).ConfigureAwait(false) ?? fallback;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            logger?.LogWarning(ex, Resources.Messages.ly(), fallback.AlpacaOrderId);
            return fallback;
        }
    }

    /// <summary>
    /// Looks up one position; on failure logs it, optionally raises an order error, and reports no result.
    /// </summary>
    /// <param name="positionId"></param>
    /// <param name="symbol"></param>
    /// <param name="cancellationToken"></param>
    /// <param name="raiseError"></param>
    /// <returns></returns>
    private async Task<(bool, Position?)> LookupOrderAsync(long positionId, string symbol, CancellationToken cancellationToken, bool raiseError)
    {
        try
        {
            var position = await FetchOrderAsync(positionId, cancellationToken).ConfigureAwait(false);
            // The flag separates a failed lookup from a successful one, even when the position is
            // null.
            return (true, position);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            logger?.LogWarning(ex, Resources.Messages.lZ(), symbol);
            if (raiseError)
                RaiseOrderError(Resources.Messages.Ll(), string.Concat(Resources.Messages.lz(), symbol, Resources.Messages.MA(), ex.Message));

            return (false, null);
        }
    }

    /// <summary>
    /// Applies the exit legs of a position, unless the exit side does not close the position's direction.
    /// </summary>
    /// <param name="position"></param>
    /// <param name="exitSide"></param>
    /// <param name="protectionOrders"></param>
    /// <param name="volume"></param>
    /// <param name="cancellationToken"></param>
    private async Task SubmitExitLegsAsync(Position position, ProtoOATradeSide exitSide, IReadOnlyList<ProtectionOrder> protectionOrders, decimal volume, CancellationToken cancellationToken)
    {
        bool isSell = exitSide == ProtoOATradeSide.Sell;
        // A short position is closed by a buy and a long one by a sell. An exit on the same side
        // as the position would add to it, so it is logged and skipped.
        if (position.IsShort == isSell)
        {
            logger?.LogWarning(Resources.Messages.Ma(), position.Symbol, position.IsShort ? Resources.Messages.Mb() : Resources.Messages.MB(), exitSide);
            return;
        }

        await ApplyProtectionAsync(position, protectionOrders, volume, cancellationToken).ConfigureAwait(false);
    }
}
